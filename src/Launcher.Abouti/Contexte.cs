using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Launcher.Modeles;
using Launcher.Services;

namespace Launcher.Abouti;

/// <summary>
/// L'état de l'interface qui doit rester intact quand on change de page : le
/// joueur connecté, les services, et la tâche en cours. Une page qu'on
/// quitte est détruite ; rien de ce qui est ici ne dépend d'une page.
/// </summary>
public sealed class Contexte
{
    public Configuration Config { get; }
    public ClientSupabase Client { get; }
    public ServiceAuth Auth { get; }
    public ServiceProfil Profils { get; }
    public ServiceActualites Actualites { get; }
    public ServiceMiseAJour MiseAJour { get; }
    public ServiceJeu Jeu { get; }
    public ServiceScores Scores { get; }

    /// <summary>Le joueur connecté, s'il a pu être retrouvé.</summary>
    public Profil? Profil { get; set; }

    /// <summary>Vrai pendant un téléchargement ou une installation.</summary>
    public bool InstallationEnCours { get; private set; }

    /// <summary>Demande de confirmation posée au fenêtre : le cœur ne connaît pas Avalonia.</summary>
    public Func<Question, Task<bool>> Demander { get; set; } = _ => Task.FromResult(true);

    /// <summary>Contexte jetable qui pointe vers rien : ces services ne servent qu'à dessiner.</summary>
    public static Contexte PourApercu() => new(new Configuration
    {
        SupabaseUrl = "http://localhost/",
        CleAnon = "apercu",
    });

    public Contexte(Configuration config)
    {
        Config = config;
        // Client is built first because every service below except Jeu takes it, and Profils also
        // needs Auth.
        Client = new ClientSupabase(config);
        Auth = new ServiceAuth(Client);
        Profils = new ServiceProfil(Client, Auth);
        Actualites = new ServiceActualites(Client);
        MiseAJour = new ServiceMiseAJour(Client, config);
        Jeu = new ServiceJeu(config);
        Scores = new ServiceScores(Client);
    }

    /// <summary>Message d'état à afficher à l'utilisateur.</summary>
    public event Action<string, Ton>? MessageAffiche;

    /// <summary>
    /// Une tâche de fond s'annonce, progresse ou se termine. Un avancement
    /// nul veut dire « on ne sait pas estimer » : la barre reste alors pleine
    /// et ce n'est pas un pourcentage.
    /// </summary>
    public event Action<string?, double?>? TacheChangee;

    /// <summary>Le joueur ou son état a changé : se reconstruire depuis la source.</summary>
    public event Action? EtatChange;

    /// <summary>Demande de changer d'onglet, avec le nom de la page voulue.</summary>
    public event Action<string>? NavigationDemandee;

    /// <summary>Le joueur a cliqué sur déconnexion : on revient à l'écran d'entrée.</summary>
    public event Action? Deconnecte;

    public void Informer(string texte, Ton ton = Ton.Info) =>
        MessageAffiche?.Invoke(texte, ton);

    public void SignalerChangement() => EtatChange?.Invoke();

    public void AllerA(string page) => NavigationDemandee?.Invoke(page);

    public void Deconnecter()
    {
        // The session is cleared before the handlers run, so they already see a signed-out state.
        Auth.Deconnecter();
        Profil = null;
        Deconnecte?.Invoke();
    }

    /// <summary>
    /// Exécute un appel au serveur en traduisant ses pannes en message lisible,
    /// et en renouvelant la session au passage si elle a expiré. Retourne
    /// faux au lieu de remonter l'exception : un échec réseau ne doit pas
    /// faire tomber le lanceur.
    /// </summary>
    public async Task<bool> Essayer(Func<Task> action)
    {
        try
        {
            // If the renewal throws, the action is not run and its error is reported like any
            // other.
            await GarderSessionAsync();
            await action();
            return true;
        }
        catch (ErreurApi e)
        {
            // With code 0 the server's message is shown alone; any other code is shown before it.
            Informer(e.Code == 0
                ? e.MessageServeur
                : $"Refusé par le serveur ({e.Code}) : {e.MessageServeur}", Ton.Erreur);
            return false;
        }
        catch (HttpRequestException e)
        {
            Informer("Serveur injoignable : " + e.Message, Ton.Erreur);
            return false;
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports a timeout as TaskCanceledException.
            Informer("Le serveur met trop de temps à répondre. Réessayez dans un instant.", Ton.Erreur);
            return false;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or InvalidOperationException
                               or ArgumentException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
                               or System.Text.Json.JsonException)
        {
            // Only the listed exception types become messages; any other type still propagates to
            // the caller.
            Informer(e.Message, Ton.Erreur);
            return false;
        }
    }

    private async Task GarderSessionAsync()
    {
        var session = Auth.Session;
        if (session is null || !session.EstExpiree) return;

        await Auth.RafraichirAsync(session.RefreshToken);
        // The renewed session is written back only when one was already stored, so a session that
        // was never saved stays unsaved.
        if (File.Exists(ServiceAuth.FichierSession)) Auth.SeSouvenir();
    }

    /// <summary>Demande confirmation avant de télécharger une version du jeu.</summary>
    public Task<bool> ConfirmerInstallationAsync(VersionJeu version)
    {
        bool miseAJour = MiseAJour.VersionInstallee() is not null;
        string message = $"Téléchargement : {Format.Taille(version.Taille)}.";
        if (version.Obligatoire)
            message += " Cette version est obligatoire pour continuer à jouer.";

        return Demander(new Question(
            miseAJour ? $"Passer à Comète {version.Numero} ?" : $"Installer Comète {version.Numero} ?",
            message,
            miseAJour ? "Installer cette version" : "Installer",
            "Plus tard",
            Danger: false,
            Encadre: string.IsNullOrWhiteSpace(version.Notes) ? null : version.Notes,
            // Ce titre reste affiché pendant le téléchargement : on n'a donc pas
            // le droit de gronder l'utilisateur d'avoir une version ancienne ou
            // un jeu bloqué, ça empirerait le délai. Une annonce neutre suffit.
            TitreEncadre: "NOUVEAUTÉS"));
    }

    /// <summary>
    /// Télécharge puis installe une version du jeu, et dit à l'interface tout
    /// ce qui se passe au passage. Remonte les erreurs en message plutôt qu'en
    /// exception : un échec réseau ne doit pas faire tomber le lanceur.
    /// </summary>
    public async Task InstallerAsync(VersionJeu version)
    {
        // A second call while an install is running returns at once without doing anything. The
        // flag is set before the try so that the finally always clears it.
        if (InstallationEnCours) return;
        InstallationEnCours = true;

        try
        {
            // Essayer turns failures into a message and returns false, so the finally below runs
            // on success and on failure alike.
            await Essayer(async () =>
            {
                string libelle = $"Téléchargement de Comète {version.Numero}";
                // Progress<T> posts each report to the synchronization context captured here, so
                // handlers run on the thread that started the install.
                var progression = new Progress<double>(avancement => TacheChangee?.Invoke(libelle, avancement));

                TacheChangee?.Invoke(libelle, 0);
                string archive = await MiseAJour.TelechargerAsync(version, progression);

                // A null progress value means the length cannot be estimated; the bar then stays
                // full and it is not a percentage.
                TacheChangee?.Invoke($"Vérification et installation de Comète {version.Numero}", null);
                // Task.Run keeps the install work off the calling thread.
                await Task.Run(() => MiseAJour.InstallerAsync(version, archive));
                Informer($"Comète {version.Numero} est installé.", Ton.Succes);
            });
        }
        finally
        {
            InstallationEnCours = false;
            // A null label and null progress announce that the background task is over.
            TacheChangee?.Invoke(null, null);
            // Pages rebuild from the source, so they see the newly installed version or the
            // unchanged state after a failure.
            SignalerChangement();
        }
    }

    /// <summary>
    /// Charge une image depuis son URL. Absente ou injoignable, renvoie rien :
    /// un visuel manquant ne doit pas faire échouer l'affichage.
    /// </summary>
    public static async Task<Bitmap?> ChargerImageAsync(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            // Le fichier peut changer sans que son URL, elle, bouge : on lui
            // ajoute une marque qui change à chaque lecture.
            char separateur = url.Contains('?') ? '&' : '?';
            var octets = await Telechargeur.GetByteArrayAsync($"{url}{separateur}v={DateTime.UtcNow.Ticks}");
            return new Bitmap(new MemoryStream(octets));
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// One shared client serves every image load. After 15 seconds the request is cancelled, and
    /// the catch above turns that into null.
    /// </summary>
    private static readonly HttpClient Telechargeur = new() { Timeout = TimeSpan.FromSeconds(15) };
}

/// <summary>Un message d'état à afficher à l'utilisateur.</summary>
public sealed record Notification(string Texte, IBrush Couleur);
