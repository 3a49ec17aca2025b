/*
 * Maps a technical category key to a French display label and an accent color; an unknown key
 * keeps the raw key as its label.
 */
namespace Launcher.Abouti;

// Libellé et couleur d'accent d'une actualité, selon sa catégorie technique.
public static class Categories
{
    public static string Libelle(string categorie) => categorie switch
    {
        "annonce"      => "Annonce",
        "mise_a_jour"  => "Mise à jour",
        "evenement"    => "Événement",
        "maintenance"  => "Maintenance",
        _              => categorie,
    };

    /// <summary>
    /// "annonce" has no case here, so announcements share the Glace default with unknown keys.
    /// </summary>
    public static Avalonia.Media.Color Couleur(string categorie) => categorie switch
    {
        "mise_a_jour"  => Palette.Turquoise,
        "evenement"    => Palette.Or,
        "maintenance"  => Avalonia.Media.Color.Parse("#ff7a6a"),
        _              => Palette.Glace,
    };
}
