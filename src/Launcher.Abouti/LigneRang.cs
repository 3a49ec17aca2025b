using Avalonia.Media;
using Launcher.Modeles;

namespace Launcher.Abouti;

// Une ligne du classement prête pour la vue : place, pseudo, score, nombre de parties — et les
// couleurs propres aux trois meilleurs, pour que la vue reste simple.
public sealed record LigneRang(int Rang, string Pseudo, int Score, int Parties, bool EstMoi)
{
    // Depuis une ligne du serveur. Le serveur ne sait pas qui regarde : c'est la vue qui le dit.
    public static List<LigneRang> Depuis(IEnumerable<LigneClassement> lignes, string? monPseudo) =>
        lignes.Select((l, i) => new LigneRang(i + 1, l.Pseudo, l.MeilleurScore, l.Parties, l.Pseudo == monPseudo)).ToList();

    /// <summary>
    /// Rank is the 1-based position in the sequence passed to Depuis; nothing here sorts.
    /// </summary>
    public string RangTexte    => Format.Rang(Rang);
    public string ScoreTexte   => Format.Nombre(Score);
    /// <summary>
    /// Pluriel adds « s » only above 1, so zero reads « 0 partie ».
    /// </summary>
    public string PartiesTexte => Format.Pluriel(Parties, "partie");

    /// <summary>
    /// The suffix is upper-cased along with the name: « (VOUS) ».
    /// </summary>
    public string PseudoAffiche => (EstMoi ? Pseudo + " (vous)" : Pseudo).ToUpperInvariant();

    // La couleur du rang : or, glace et orange pour le podium, texte doux pour les autres.
    public IBrush PinceauRang   => Palette.Pinceau(Rang switch { 1 => Palette.Or, 2 => Palette.Glace, 3 => Palette.Orange, _ => Palette.TexteDoux }, 1);

    // Le joueur voit sa propre ligne en turquoise.
    public IBrush Fond => EstMoi ? Palette.Pinceau(Palette.Turquoise, 0.13) : Brushes.Transparent;
    public IBrush Bord => EstMoi ? Palette.Pinceau(Palette.Turquoise, 0.65) : Brushes.Transparent;
}
