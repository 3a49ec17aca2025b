namespace Launcher.Abouti;

// Petites mises en forme partagées entre les écrans (nombres, tailles, dates). Deviner ce format
// entre deux écrans donnerait des chiffres différents d'une page à l'autre.
public static class Format
{
    // Nombre entier avec séparateur de milliers : « 3 », « 1 234 ».
    public static string Nombre(int n) => n.ToString("N0");

    // Taille d'un fichier à télécharger : « 847 Ko », « 3,4 Mo ».
    public static string Taille(long octets) => octets switch
    {
        < 1024L * 1024          => $"{Math.Max(1, octets / 1024)} Ko",
        _                       => $"{octets / (1024.0 * 1024.0):0.0} Mo",
    };

    // Date courte : « 12 mars 2026 ».
    public static string Date(DateTimeOffset date) => date.ToLocalTime().ToString("d MMM yyyy");

    // Date relative : « à l'instant », « il y a 2 h », puis la date courte au-delà d'une semaine.
    public static string DateRelative(DateTimeOffset date)
    {
        // A date in the future gives a negative gap, which falls into the first arm and reads « à
        // l'instant ».
        var ecart = DateTimeOffset.Now - date;
        // Arms are tried in order, so each only sees gaps past the previous bound. Counts are
        // truncated: 90 minutes gives « il y a 1 h », 6.9 days « il y a 6 jours ».
        return ecart switch
        {
            _ when ecart < TimeSpan.FromMinutes(1) => "à l'instant",
            _ when ecart < TimeSpan.FromHours(1)   => $"il y a {(int)ecart.TotalMinutes} min",
            _ when ecart < TimeSpan.FromDays(1)    => $"il y a {(int)ecart.TotalHours} h",
            _ when ecart < TimeSpan.FromDays(2)    => "hier",
            _ when ecart < TimeSpan.FromDays(7)    => $"il y a {(int)ecart.TotalDays} jours",
            _                                      => Date(date),
        };
    }

    // Accord d'un mot avec un nombre : « 3 parties », « 1 partie ».
    public static string Pluriel(int n, string mot) => Nombre(n) + " " + mot + (n > 1 ? "s" : "");

    // Rang d'un joueur : « 1er » pour le premier, « 2e », « 3e »… pour les autres.
    public static string Rang(int rang) => rang == 1 ? "1er" : rang + "e";
}
