using Launcher.Modeles;

namespace Launcher.Abouti;

// Une ligne de l'historique des versions affichée dans la vue.
//
// Le modèle expose des dates et un booléen « installée », mais la vue s'exprime en texte composé
// (« Publiée le … · 51 Mo ») et en libellés de boutons. Composer dans le XAML rendait la
// fiche illisible : tout est donc préparé en texte simple.
public sealed record LigneVersion(VersionJeu Source, bool EstInstallee, bool EstLaDerniere)
{
    public string Numero      => Source.Numero;
    /// <summary>
    /// Size via Format.Taille: under 1 Mo it shows in Ko, never below « 1 Ko ».
    /// </summary>
    public string Details     => "Publiée le " + Format.Date(Source.PublieeLe) + " · " + Format.Taille(Source.Taille);
    /// <summary>
    /// Null, empty or blank notes get the placeholder, so Notes is never empty.
    /// </summary>
    public string Notes       => string.IsNullOrWhiteSpace(Source.Notes) ? "Pas de notes pour cette version." : Source.Notes;
    public bool   Obligatoire => Source.Obligatoire;

    // Seule une version non installée peut être installée.
    public bool PeutInstaller => !EstInstallee;
}
