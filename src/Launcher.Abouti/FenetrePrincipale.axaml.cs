/*
 * Runs the launcher's only window, which switches between a login panel and the connected launcher
 * screen by toggling their visibility. The constructor connects the shared context's events and
 * its question callback to handlers here, builds the section pages, and defers startup until the
 * window opens. Startup shows the server status and refreshes it every minute, loads the login
 * screen, tries to resume a previous session, then connects the live announcement feed. A question
 * waits on a pending completion source that the Yes and No buttons or the Escape key resolve.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Launcher.Abouti.Controles;
using Launcher.Abouti.Pages;
using Launcher.Modeles;
using Launcher.Services;

namespace Launcher.Abouti;

/// <summary>
/// La seule fenêtre du launcher.
/// Elle a deux visages : un écran de connexion, puis le launcher une fois connecté.
/// </summary>
public partial class FenetrePrincipale : Window
{
    private readonly Contexte _ctx;
    private readonly EcranConnexion _connexion;
    private readonly Dictionary<string, IPage> _pages;
    private readonly ObservableCollection<Notification> _messages = [];
    private readonly DispatcherTimer _horlogeStatut;
    private ServiceTempsReel? _tempsReel;
    /// <summary>
    /// The question currently waiting for an answer, or null when none is open; completing it
    /// resumes whoever awaited DemanderAsync.
    /// </summary>
    private TaskCompletionSource<bool>? _reponse;
    private IPage? _pageAffichee;
    /// <summary>
    /// Goes up by one for each announcement, so a hide timer can tell whether a newer announcement
    /// has replaced its own.
    /// </summary>
    private int _numeroAnnonce;

    public FenetrePrincipale()
    {
        InitializeComponent();

        Icon = Textures.Icone();
        Logo.Source = Textures.Logo(128);

        // The login screen and every page get this one context, so the handlers subscribed below
        // react to actions taken from any of them.
        _ctx = new Contexte(Configuration.Charger("config.json"));
        _ctx.MessageAffiche += AfficherMessage;
        _ctx.TacheChangee += AfficherTache;
        _ctx.EtatChange += async () => await RafraichirAsync();
        _ctx.NavigationDemandee += async page => await NaviguerAsync(page);
        _ctx.Deconnecte += AfficherConnexion;
        // This is assigned rather than subscribed, so only one handler answers questions, and it
        // returns the user's choice as a Task<bool>.
        _ctx.Demander = DemanderAsync;

        _connexion = new EcranConnexion(_ctx);
        _connexion.Connecte += OuvrirSessionAsync;
        CadreConnexion.Content = _connexion;

        // NaviguerAsync looks sections up by these keys and checks the RadioButton whose Tag
        // equals the key.
        _pages = new Dictionary<string, IPage>
        {
            ["accueil"] = new PageAccueil(_ctx),
            ["actualites"] = new PageActualites(_ctx),
            ["classement"] = new PageClassement(_ctx),
            ["profil"] = new PageProfil(_ctx),
            ["installation"] = new PageInstallation(_ctx),
        };

        PileMessages.ItemsSource = _messages;

        // The timer is not started here; DemarrerAsync starts it after the first status refresh
        // has finished.
        _horlogeStatut = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
            async (_, _) => await RafraichirStatutAsync());

        Opened += async (_, _) => await DemarrerAsync();
        Closing += async (_, _) =>
        {
            if (_tempsReel is not null)
                await _tempsReel.DisposeAsync();
        };

        KeyDown += Touche;
    }

    // ------------------------------------------------------------------ démarrage

    private async Task DemarrerAsync()
    {
        AfficherVersionJeu();
        await RafraichirStatutAsync();
        _horlogeStatut.Start();

        await _connexion.ChargerAsync();

        var reprise = false;
        // reprise is set inside the delegate, so it stays false unless the resume call finishes
        // and returns true.
        await _ctx.Essayer(async () => reprise = await _ctx.Auth.ReprendreSessionAsync());
        if (reprise)
            await OuvrirSessionAsync();

        // The live feed starts whether or not the session was resumed, so announcements also reach
        // the login screen.
        await DemarrerTempsReelAsync();
    }

    private async Task OuvrirSessionAsync()
    {
        // The profile must load before the screen switches; if Essayer reports a failure, the
        // login panel stays visible.
        if (!await _ctx.Essayer(async () => _ctx.Profil = await _ctx.Profils.MonProfilAsync()))
            return;

        CadreConnexion.IsVisible = false;
        EcranLauncher.IsVisible = true;
        // This is called after the visibility switch because it hides the version text whenever
        // the login panel is hidden.
        AfficherVersionJeu();

        await AfficherAvatarAsync();
        await NaviguerAsync("accueil");
    }

    private void AfficherConnexion()
    {
        EcranLauncher.IsVisible = false;
        CadreConnexion.IsVisible = true;
        AfficherVersionJeu();
        Contenu.Content = null;
        // Clearing the current page means the next session starts fresh from the home page in
        // OuvrirSessionAsync.
        _pageAffichee = null;
        _connexion.Reinitialiser();
    }

    private void Deconnecter_Click(object? sender, RoutedEventArgs e) => _ctx.Deconnecter();

    private async void Avatar_Click(object? sender, RoutedEventArgs e)
        => await NaviguerAsync("profil");

    private async Task AfficherAvatarAsync()
    {
        var pseudo = _ctx.Profil?.Pseudo ?? "?";
        // This takes the first character, upper-cased, such as "abc" becoming "A", and uses "?"
        // when no profile is loaded.
        InitialeAvatar.Text = pseudo[..1].ToUpperInvariant();
        ImageAvatar.Source = await Contexte.ChargerImageAsync(_ctx.Profil?.AvatarUrl);
    }

    // ----------------------------------------------------------------- navigation

    private async void Naviguer_Click(object? sender, RoutedEventArgs e)
    {
        // Only a RadioButton whose Tag is a string triggers navigation; any other sender is
        // ignored.
        if (sender is RadioButton { Tag: string page })
            await NaviguerAsync(page);
    }

    /// <summary>Affiche une section du launcher.</summary>
    public async Task NaviguerAsync(string nom)
    {
        // An unknown name leaves the current page and the button states unchanged.
        if (!_pages.TryGetValue(nom, out var page))
            return;

        // Every button is resynced so that navigation from code, such as the avatar click to
        // "profil", checks the right button and clears the others.
        foreach (var bouton in Navigation.Children.OfType<RadioButton>())
            bouton.IsChecked = (string?)bouton.Tag == nom;

        _pageAffichee = page;
        Contenu.Content = page;
        TitrePage.Text = page.Titre.ToUpperInvariant();
        SousTitrePage.Text = page.SousTitre.ToUpperInvariant();

        // The page is shown first and loads its data afterwards; Essayer receives any failure from
        // that load.
        await _ctx.Essayer(page.ChargerAsync);
    }

    private async Task RafraichirAsync()
    {
        AfficherVersionJeu();

        // On the login screen, only the version text needs refreshing.
        if (!EcranLauncher.IsVisible)
            return;

        await AfficherAvatarAsync();

        if (_pageAffichee is not null)
        {
            // Only the subtitle is read again here; the title stays as NaviguerAsync set it.
            SousTitrePage.Text = _pageAffichee.SousTitre.ToUpperInvariant();
            await _ctx.Essayer(_pageAffichee.ChargerAsync);
        }
    }

    /// <summary>
    /// Version réellement posée sur la machine.
    /// Vide tant qu'aucun jeu n'est installé.
    /// </summary>
    private void AfficherVersionJeu()
    {
        var version = _ctx.MiseAJour.VersionInstallee();
        TexteVersionJeu.Text = version is null ? "" : $"Comète v{version}";
        // The version is visible only on the login panel, even when a version is known.
        TexteVersionJeu.IsVisible = CadreConnexion.IsVisible;
    }

    // --------------------------------------------------------------- serveur

    private async Task RafraichirStatutAsync()
    {
        try
        {
            var statut = await _ctx.Actualites.StatutAsync();
            // The dot is turquoise when online, gold when Etat is "maintenance", and ember in
            // every other case.
            PointStatut.Fill = Palette.Pinceau(statut.EstEnLigne ? Palette.Turquoise
                : statut.Etat == "maintenance" ? Palette.Or : Palette.Braise);
            // Online shows the label and the player count formatted by Format.Pluriel; offline
            // adds " — message" only when the message is not blank.
            TexteStatut.Text = (statut.EstEnLigne
                ? $"{statut.Libelle} · {Format.Pluriel(statut.JoueursEnLigne, "joueur")}"
                : string.IsNullOrWhiteSpace(statut.Message) ? statut.Libelle : $"{statut.Libelle} — {statut.Message}").ToUpperInvariant();
            ToolTip.SetTip(PastilleStatut, $"État relevé {Format.DateRelative(statut.MisAJourLe)}");
        }
        catch (Exception ex) when (ex is ErreurApi or HttpRequestException or TaskCanceledException)
        {
            // Only API, HTTP and cancellation errors are caught here; the status then reads as
            // unreachable until the next tick of the timer.
            PointStatut.Fill = Palette.Pinceau(Palette.Braise);
            TexteStatut.Text = "SERVEUR INJOIGNABLE";
        }
    }

    private async Task DemarrerTempsReelAsync()
    {
        try
        {
            _tempsReel = new ServiceTempsReel(_ctx.Config, null, "annonces");
            // Each announcement is passed to the UI thread with Post before it touches any
            // control.
            _tempsReel.AnnonceRecue += message =>
                Dispatcher.UIThread.Post(() => AfficherAnnonce(message));
            await _tempsReel.DemarrerAsync();
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or OperationCanceledException)
        {
            // A connection failure is only traced; the launcher keeps working without
            // announcements.
            Trace.WriteLine($"Temps réel indisponible : {ex.Message}");
        }
    }

    private void AfficherAnnonce(string message)
    {
        TexteAnnonce.Text = message;
        BandeauAnnonce.IsVisible = true;

        // For example, announcement 1 arrives at 0 s and announcement 2 at 10 s; at 15 s the first
        // timer sees 1 ≠ 2 and leaves the banner open, and the second timer hides it at 25 s.
        var numero = ++_numeroAnnonce;
        DispatcherTimer.RunOnce(() =>
        {
            // On ne ferme que si aucune annonce plus récente n'est tombée entre-temps.
            if (numero == _numeroAnnonce)
                BandeauAnnonce.IsVisible = false;
        }, TimeSpan.FromSeconds(15));
    }

    private void FermerAnnonce_Click(object? sender, RoutedEventArgs e)
        => BandeauAnnonce.IsVisible = false;

    // ------------------------------------------------------------ retours

    private void AfficherMessage(string texte, Ton ton)
    {
        var couleur = ton switch
        {
            Ton.Succes => Palette.Turquoise,
            Ton.Erreur => Palette.Braise,
            _ => Palette.TexteDoux,
        };

        var message = new Notification(texte, Palette.Pinceau(couleur));
        _messages.Add(message);
        // The message is removed by reference after 9 s for an error and 5 s for any other tone.
        DispatcherTimer.RunOnce(() => _messages.Remove(message),
            TimeSpan.FromSeconds(ton == Ton.Erreur ? 9 : 5));
    }

    private void AfficherTache(string? texte, double? avancement)
    {
        // A null text hides the whole bar; avancement runs from 0 to 1, so 0.42 gives a bar value
        // of 42 and a text of about 42% depending on the culture, while null makes the bar
        // indeterminate.
        BarreTache.IsVisible = texte is not null;
        TexteTache.Text = texte;
        ProgressionTache.IsIndeterminate = avancement is null;
        ProgressionTache.Value = (avancement ?? 0) * 100;
        PourcentTache.Text = avancement is null ? "" : $"{avancement:P0}";
    }

    private Task<bool> DemanderAsync(Question question)
    {
        TitreQuestion.Text = question.Titre.ToUpperInvariant();
        TexteQuestion.Text = question.Texte;

        CadreEncadre.IsVisible = question.Encadre is not null;
        TitreEncadre.Text = question.TitreEncadre?.ToUpperInvariant();
        TexteEncadre.Text = question.Encadre;

        BoutonOui.Content = question.Oui.ToUpperInvariant();
        BoutonNon.Content = question.Non.ToUpperInvariant();
        // Exactly one of the two classes is set, depending on Danger.
        BoutonOui.Classes.Set("principal", !question.Danger);
        BoutonOui.Classes.Set("danger", question.Danger);

        Voile.IsVisible = true;

        // Une nouvelle question écarte l'ancienne.
        _reponse?.TrySetResult(false);
        // The window shows only one question at a time, so the newest caller holds the only
        // completion source the buttons can resolve.
        _reponse = new TaskCompletionSource<bool>();
        return _reponse.Task;
    }

    private void Repondre(bool oui)
    {
        Voile.IsVisible = false;
        _reponse?.TrySetResult(oui);
        // Clearing the field after answering makes a second click or Escape do nothing.
        _reponse = null;
    }

    private void Oui_Click(object? sender, RoutedEventArgs e) => Repondre(true);
    private void Non_Click(object? sender, RoutedEventArgs e) => Repondre(false);

    /// <summary>Échap décline ; rien n'est réellement confirmé par accident.</summary>
    private void Touche(object? sender, KeyEventArgs e)
    {
        // Escape answers No only while the overlay is shown, and outside a question it is ignored.
        if (e.Key == Key.Escape && Voile.IsVisible)
            Repondre(false);
    }
}
