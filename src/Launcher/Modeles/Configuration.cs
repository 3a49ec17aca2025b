using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Modeles;

/// <summary>
/// Configuration du lanceur, lue depuis config.json à côté de l'exécutable.
/// </summary>
public sealed class Configuration
{
    /// <summary>URL du projet Supabase, sans slash final.</summary>
    public string SupabaseUrl { get; set; } = "";

    /// <summary>Clé anon (publishable) du projet Supabase.</summary>
    public string CleAnon { get; set; } = "";

    /// <summary>Dossier d'installation de Comète.</summary>
    public string DossierJeu { get; set; } = "~/Comete";

    /// <summary>Charge la configuration depuis le fichier JSON à côté de l'exécutable.</summary>
    public static Configuration Charger(string fichier = "config.json")
    {
        // Resolved against the executable's folder, not the working directory, so launching from
        // elsewhere still finds the file.
        var chemin = Path.Combine(AppContext.BaseDirectory, fichier);
        if (!File.Exists(chemin))
            throw new FileNotFoundException($"Fichier de configuration introuvable : {chemin}");

        // Property names match case-sensitively; absent keys keep the defaults above, so
        // DossierJeu falls back to ~/Comete.
        var conf = JsonSerializer.Deserialize<Configuration>(File.ReadAllText(chemin))
            ?? throw new InvalidDataException("config.json est vide.");

        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(conf.SupabaseUrl) || string.IsNullOrWhiteSpace(conf.CleAnon))
            throw new InvalidDataException("config.json doit renseigner SupabaseUrl et CleAnon.");

        return conf;
    }

    /// <summary>Résout DossierJeu en développant le ~ vers le dossier de l'utilisateur.</summary>
    public string DossierJeuComplet =>
        DossierJeu.StartsWith('~')
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                           DossierJeu.TrimStart('~', '/', '\\'))
            : DossierJeu;
}
