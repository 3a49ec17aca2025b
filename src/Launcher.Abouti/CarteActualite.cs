using Avalonia.Media;
using Launcher.Modeles;

namespace Launcher.Abouti;

// Une actualité telle qu'affichée dans la grille : titre serré en script, résumé, date relative et
// catégorie colorée. Tout est préparé ici pour que la grille se dessine sans conversion C#.
public sealed record CarteActualite(Actualite Source)
{
    public string    Titre           => Source.Titre;
    public string    Resume          => Source.Resume;
    public string    Contenu         => Source.Contenu;
    public bool      Epinglee        => Source.Epinglee;
    /// <summary>
    /// Recomputed on every read against the current clock.
    /// </summary>
    public string    Date            => Format.DateRelative(Source.PublieeLe);
    public string    Categorie       => Categories.Libelle(Source.Categorie).ToUpperInvariant();
    public IBrush    CouleurCategorie => Palette.Pinceau(Categories.Couleur(Source.Categorie), 1);
    /// <summary>
    /// Same colour as CouleurCategorie; only the second argument to Palette.Pinceau differs, 0.15
    /// instead of 1.
    /// </summary>
    public IBrush    FondCategorie    => Palette.Pinceau(Categories.Couleur(Source.Categorie), 0.15);
}
