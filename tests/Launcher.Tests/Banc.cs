using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Launcher.Abouti;
using Launcher.Modeles;
using Launcher.Services;
using Microsoft.AspNetCore.Builder;

[assembly: AvaloniaTestApplication(typeof(Launcher.Tests.Banc))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests;

/// <summary>
/// Banc d'essai : le stand-in Supabase démarré sur la boucle locale, un dossier de jeu
/// temporaire, et le Contexte que le launcher construit lui-même.
/// </summary>
public sealed class Banc : IAsyncDisposable
{
    public const string CleAnon = "cle-anon-locale";

    private readonly WebApplication _serveur;
    private readonly List<Window> _fenetres = [];

    public string Url { get; }
    public string DossierJeu { get; } = Path.Combine(Path.GetTempPath(), "comete-tests", Guid.NewGuid().ToString("N"));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().WithInterFont().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    // Les fichiers que le launcher écrit chez l'utilisateur (session.json, ~/Comete) vont dans un
    // dossier temporaire, jamais dans le vrai dossier personnel.
    [ModuleInitializer]
    internal static void Isoler()
    {
        var maison = Path.Combine(Path.GetTempPath(), "comete-tests", "maison");
        Directory.CreateDirectory(Path.Combine(maison, ".config"));
        Environment.SetEnvironmentVariable("HOME", maison);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(maison, ".config"));
        // Comme Program.Main : les textes suivent la culture française.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("fr-FR");
    }

    private Banc(WebApplication serveur)
    {
        _serveur = serveur;
        Url = serveur.Urls.First();
    }

    /// <summary>Démarre le stand-in sur ses données livrées, ou sur celles que <paramref name="donnees"/> modifie.</summary>
    public static async Task<Banc> DemarrerAsync(Action<JsonObject>? donnees = null, params string[] reglages)
    {
        ServiceAuth.OublierSession();
        List<string> args = ["--urls", "http://127.0.0.1:0", .. reglages];
        if (donnees is not null)
        {
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "donnees.json")))!.AsObject();
            donnees(json);
            var fichier = Path.GetTempFileName();
            File.WriteAllText(fichier, json.ToJsonString());
            args.AddRange(["--Donnees", fichier]);
        }
        var serveur = Supabase.Serveur.Construire([.. args]);
        await serveur.StartAsync();
        return new Banc(serveur);
    }

    public Configuration Config => new() { SupabaseUrl = Url, CleAnon = CleAnon, DossierJeu = DossierJeu };

    /// <summary>Un Contexte au nom d'un pilote tout juste inscrit, son profil chargé.</summary>
    public async Task<Contexte> PiloteAsync()
    {
        var ctx = new Contexte(Config);
        await ctx.Auth.InscrireAsync("pilote@comete.fr", "motdepasse", "Testeur");
        ctx.Profil = await ctx.Profils.MonProfilAsync();
        return ctx;
    }

    /// <summary>La fenêtre du launcher, ouverte sur un config.json qui pointe vers ce banc.</summary>
    public FenetrePrincipale Fenetre()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.json"),
            new JsonObject { ["SupabaseUrl"] = Url, ["CleAnon"] = CleAnon, ["DossierJeu"] = DossierJeu }.ToJsonString());
        var fenetre = new FenetrePrincipale();
        fenetre.Show();
        _fenetres.Add(fenetre);
        return fenetre;
    }

    public static async Task Attendre(Func<bool> condition, int secondes = 15)
    {
        for (var fin = DateTime.UtcNow.AddSeconds(secondes); !condition(); await Task.Delay(25))
            if (DateTime.UtcNow > fin) throw new TimeoutException("La condition attendue n'est jamais arrivée.");
    }

    // Les contrôles nommés d'un écran inclus (EcranConnexion, la page affichée) ont leur propre portée de noms.
    public static T Controle<T>(Control racine, string nom) where T : Control =>
        racine.FindControl<T>(nom) ?? racine.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.Name == nom)
        ?? throw new InvalidOperationException(nom + " introuvable");

    public static void Cliquer(Control bouton) => bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public async ValueTask DisposeAsync()
    {
        _fenetres.ForEach(f => f.Close());
        await _serveur.StopAsync();
        await _serveur.DisposeAsync();
        ServiceAuth.OublierSession();
        if (Directory.Exists(DossierJeu)) Directory.Delete(DossierJeu, recursive: true);
    }
}
