/*
 * A combined login and sign-up screen. A tab toggles the mode, and the input is checked locally
 * before the matching auth call on the shared context runs. On success the remember-me choice is
 * applied, the password is cleared and the Connecte handlers are awaited. API and network failures
 * become French messages in TexteErreur. ChargerAsync fills an optional news card, and
 * Reinitialiser restores the idle state after a session.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Launcher.Services;

namespace Launcher.Abouti.Pages;

public partial class EcranConnexion : UserControl
{
    // 3 à 20 caractères : lettres, chiffres, « - » ou « _ ».
    public static readonly Regex PseudoValide = new(@"^[A-Za-z0-9_-]{3,20}$");

    private readonly Contexte _ctx;

    // Appelé quand un pilote se connecte ou crée son compte.
    public event Func<Task>? Connecte;

    // Sans paramètre, l'écran utilise un contexte d'aperçu — il reste
    // affichable dans l'outil de prévisualisation.
    public EcranConnexion() : this(Contexte.PourApercu()) { }

    public EcranConnexion(Contexte ctx)
    {
        _ctx = ctx;
        InitializeComponent();
    }

    /// <summary>
    /// An unchecked or null toggle state counts as login mode.
    /// </summary>
    private bool EnInscription => OngletInscription.IsChecked == true;

    // L'écran s'affiche avant qu'internet soit confirmé : le serveur peut
    // ne pas répondre, et l'écran doit rester servable — on saute l'actu.
    public async Task ChargerAsync()
    {
        try
        {
            // Only the latest item is requested, and an empty result leaves the card hidden.
            var actu = (await _ctx.Actualites.DernieresAsync(1)).FirstOrDefault();
            if (actu != null)
            {
                TitreUne.Text  = actu.Titre;
                ResumeUne.Text = actu.Resume;
                CarteUne.IsVisible = true;
            }
        }
        catch (Exception ex)
            when (ex is ErreurApi or HttpRequestException or TaskCanceledException)
        {
            // Pas bloquant.
        }
    }

    // Revient à l'état de départ — appelé au retour d'une session.
    public void Reinitialiser()
    {
        // The email and pseudo fields keep their text, so only the password has to be typed again.
        SaisieMotDePasse.Text = "";
        TexteErreur.IsVisible = false;
        BoutonValider.IsEnabled = true;
        AfficherMode();
    }

    private void Mode_Click(object? sender, RoutedEventArgs e) => AfficherMode();

    private void AfficherMode()
    {
        SaisiePseudo.IsVisible = EnInscription;
        AfficherModeBouton();
        TexteErreur.IsVisible = false;
    }

    private async void Valider_Click(object? sender, RoutedEventArgs e)
    {
        var email      = SaisieEmail.Text?.Trim() ?? "";
        var motDePasse = SaisieMotDePasse.Text ?? "";
        var pseudo     = SaisiePseudo.Text?.Trim() ?? "";

        // Checks run in order, so an empty email or password is reported before a bad pseudo, and
        // the pseudo is checked only in sign-up mode. For example, "ab" gives the pseudo message
        // when signing up but passes when logging in.
        string? probleme = email.Length == 0 || motDePasse.Length == 0
            ? "Renseignez votre courriel et votre mot de passe."
            : EnInscription && !PseudoValide.IsMatch(pseudo)
                ? "Pseudo : 3 à 20 caractères, lettres, chiffres, « - » ou « _ »."
                : null;
        if (probleme != null)
        {
            AfficherErreur(probleme);
            return;
        }

        // The button stays disabled while the call is awaited, which blocks a second submit. The
        // finally block re-enables it and restores the mode label on every outcome.
        BoutonValider.IsEnabled = false;
        BoutonValider.Content   = EnInscription ? "CRÉATION…" : "CONNEXION…";
        TexteErreur.IsVisible   = false;

        try
        {
            if (EnInscription) await _ctx.Auth.InscrireAsync(email, motDePasse, pseudo);
            else               await _ctx.Auth.ConnecterAsync(email, motDePasse);

            // The remember choice is applied only after the auth call succeeds. When the box is
            // unchecked, the static OublierSession is called instead.
            if (CaseSeSouvenir.IsChecked == true) _ctx.Auth.SeSouvenir();
            else ServiceAuth.OublierSession();

            SaisieMotDePasse.Text = "";
            // With no subscribers, a success only clears the password and resets the button.
            if (Connecte != null) await Connecte();
        }
        catch (ErreurApi ex)
        {
            AfficherErreur(Traduire(ex));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AfficherErreur("Serveur injoignable. Vérifiez votre connexion, puis réessayez.");
        }
        finally
        {
            BoutonValider.IsEnabled = true;
            AfficherModeBouton();
        }
    }

    private void AfficherModeBouton() =>
        BoutonValider.Content = EnInscription ? "CRÉER MON PILOTE" : "DÉCOLLER";

    private void AfficherErreur(string texte)
    {
        TexteErreur.Text = texte;
        TexteErreur.IsVisible = true;
    }

    // Le serveur parle anglais, le pilote parle français.
    private static string Traduire(ErreurApi erreur) => erreur.MessageServeur switch
    {
        "Invalid login credentials" => "Courriel ou mot de passe incorrect.",
        "User already registered"   => "Un compte existe déjà avec ce courriel.",
        "Email not confirmed"       => "Ce courriel n'a pas encore été confirmé.",
        var m when m.StartsWith("Password should be") => "Mot de passe trop court : 6 caractères au moins.",
        var m when m.Contains("valid email", StringComparison.OrdinalIgnoreCase) =>
            "Cette adresse de courriel n'est pas valide.",
        _ when erreur.Code == (int)HttpStatusCode.TooManyRequests =>
            "Trop de tentatives. Patientez une minute.",

        _ => $"Refusé par le serveur ({erreur.Code}) : {erreur.MessageServeur}",
    };
}
