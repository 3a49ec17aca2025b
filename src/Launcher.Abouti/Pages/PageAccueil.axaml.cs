/*
 * Home page of the launcher. It loads the latest version, the news and the leaderboard, then
 * chooses one main action from the latest version, the installed version and the completeness
 * flag. The button, banners and click handlers all work from that action. AfficherVersions stores
 * _derniere, _installee and _action, and AfficherBouton and both click handlers read them, so
 * AfficherVersions has to run before the buttons behave sensibly. Playing minimizes the window,
 * waits for the game, restores the window and then saves the score.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Launcher.Modeles;

namespace Launcher.Abouti.Pages
{
    public partial class PageAccueil : UserControl, IPage
    {
        private readonly Contexte _ctx;
        private VersionJeu? _derniere;
        private NumeroVersion? _installee;
        private ActionPrincipale _action;

        public PageAccueil() : this(Contexte.PourApercu()) { }

        public PageAccueil(Contexte ctx)
        {
            _ctx = ctx;
            InitializeComponent();
        }

        public string Titre => "Accueil";
        /// <summary>
        /// With no profile the subtitle is an empty string rather than a greeting.
        /// </summary>
        public string SousTitre => _ctx.Profil is { } p ? $"Bon retour parmi les pilotes, {p.Pseudo}." : "";

        /// <summary>Charge les versions, les actualités et le classement.</summary>
        public async Task ChargerAsync()
        {
            // The three calls start without being awaited, so the requests run at the same time.
            // If any one fails, WhenAll throws and nothing below is displayed.
            var derniere = _ctx.MiseAJour.DerniereVersionAsync();
            var actualites = _ctx.Actualites.DernieresAsync(3);
            var classement = _ctx.Scores.ClassementAsync(100);

            await Task.WhenAll(derniere, actualites, classement);
            AfficherVersions(await derniere, _ctx.MiseAJour.VersionInstallee(), _ctx.MiseAJour.InstallationComplete());
            AfficherActualites(await actualites);
            AfficherClassement(await classement);
        }

        /// <summary>Met à jour la zone d'action et les bandeaux de version.</summary>
        public void AfficherVersions(VersionJeu? derniere, NumeroVersion? installee, bool complete)
        {
            _derniere = derniere;
            _installee = installee;

            TexteInstallee.Text = installee is null ? "NON INSTALLÉ" : $"INSTALLÉE : {installee}";
            // When there is no latest version, concatenating null leaves just "DISPONIBLE : " with
            // nothing after it.
            TexteDisponible.Text = "DISPONIBLE : " + derniere?.Numero;

            // The badge tests plain inequality between the numbers, while the action chain below
            // tests for a strictly greater latest number.
            bool miseAJour = derniere is not null && !derniere.NumeroLu.Equals(installee);
            PastilleDisponible.IsVisible = miseAJour;

            CarteNotes.IsVisible = derniere is not null && !string.IsNullOrWhiteSpace(derniere.Notes);
            TitreNotes.Text = "NOUVEAUTÉS DE LA VERSION " + derniere?.Numero;
            TexteNotes.Text = derniere?.Notes;

            // The order of the tests matters. With a latest version but nothing installed the
            // action is Installer. With latest 1.2 and installed 1.1 it is MettreAJour even if
            // files are missing. Equal numbers give Reparer when the install is incomplete and
            // Jouer otherwise. No published version but an installed one still gives Jouer.
            _action = derniere is null && installee is null ? ActionPrincipale.Aucune
                    : derniere is null ? ActionPrincipale.Jouer
                    : installee is null ? ActionPrincipale.Installer
                    : derniere.NumeroLu > installee ? ActionPrincipale.MettreAJour
                    : !complete ? ActionPrincipale.Reparer
                    : ActionPrincipale.Jouer;

            AfficherBouton();
        }

        private void AfficherBouton()
        {
            // The `_derniere!` in Installer and MettreAJour holds because the chain above picks
            // those actions only when a latest version exists.
            var (libelle, etat, detail) = _action switch
            {
                ActionPrincipale.Installer => (
                    "INSTALLER", "COMÈTE N'EST PAS ENCORE INSTALLÉ",
                    $"Version {_derniere!.Numero} · {Format.Taille(_derniere.Taille)} à télécharger."),
                ActionPrincipale.MettreAJour => (
                    "METTRE À JOUR", "LA VERSION " + _derniere!.Numero + " EST DISPONIBLE",
                    _derniere.Obligatoire
                        ? "Cette mise à jour est obligatoire pour jouer."
                        : $"Vous avez la {_installee}. {Format.Taille(_derniere.Taille)} à télécharger."),
                ActionPrincipale.Reparer => (
                    "RÉPARER", "INSTALLATION INCOMPLÈTE",
                    "Des fichiers du jeu manquent : réinstallez-le pour jouer."),
                ActionPrincipale.Jouer => (
                    "JOUER", "PRÊT À DÉCOLLER",
                    $"Comète {_installee} est installé et à jour."),
                _ => ("INDISPONIBLE", "AUCUNE VERSION PUBLIÉE", "Revenez un peu plus tard."),
            };

            // While an installation is running, the label is overridden and the button stays
            // disabled whatever the action.
            TexteBouton.Text = _ctx.InstallationEnCours ? "INSTALLATION…" : libelle;
            TexteEtat.Text = etat;
            DetailEtat.Text = detail;
            BoutonPrincipal.IsEnabled = _action != ActionPrincipale.Aucune && !_ctx.InstallationEnCours;

            // « Jouer quand même » seulement lors d'une mise à jour NON obligatoire.
            BoutonJouerQuandMeme.IsVisible = _action == ActionPrincipale.MettreAJour && !_derniere!.Obligatoire;
            // The label is set even when the button is hidden, so it stays current if the button
            // becomes visible.
            BoutonJouerQuandMeme.Content = $"JOUER QUAND MÊME À LA {_installee}";
        }

        /// <summary>
        /// Each call replaces the whole list with freshly built cards.
        /// </summary>
        public void AfficherActualites(List<Actualite> actualites)
            => ListeActualites.ItemsSource = actualites.Select(a => new CarteActualite(a)).ToList();

        public void AfficherClassement(List<LigneClassement> classement)
        {
            // The player's pseudo is null when there is no profile.
            var top = LigneRang.Depuis(classement, _ctx.Profil?.Pseudo);
            // Only five rows are listed, but the player card below searches the full ranking, so a
            // player ranked lower still sees a rank.
            ListeTop.ItemsSource = top.Take(5).ToList();
            ClassementVide.IsVisible = top.Count == 0;

            // Carte du joueur : son meilleur score et son rang — ou des tirets tant qu'il n'a rien.
            var moi = top.FirstOrDefault(l => l.EstMoi);
            TexteMeilleur.Text = moi is null ? "—" : moi.ScoreTexte;
            TexteRang.Text = moi is null ? "—" : Format.Rang(moi.Rang);
        }

        // ------------------------------------------------------------------ actions

        private async void BoutonPrincipal_Click(object? sender, RoutedEventArgs e)
            => await _ctx.Essayer(async () =>
            {
                // Only Jouer launches the game directly. Installer, MettreAJour and Reparer all go
                // through the installation confirmation below.
                if (_action == ActionPrincipale.Jouer)
                {
                    await JouerAsync();
                    return;
                }

                if (_derniere is not null && await _ctx.ConfirmerInstallationAsync(_derniere))
                {
                    // The button is disabled and relabelled before the install starts, so it
                    // cannot be clicked a second time meanwhile.
                    BoutonPrincipal.IsEnabled = false;
                    TexteBouton.Text = "INSTALLATION…";
                    await _ctx.InstallerAsync(_derniere);
                }
            });

        /// <summary>
        /// Launches the installed version and skips the offered update.
        /// </summary>
        private async void JouerQuandMeme_Click(object? sender, RoutedEventArgs e)
            => await _ctx.Essayer(JouerAsync);

        /// <summary>Lance le jeu, l'attend, enregistre le score. Le lanceur passe en icône
        /// de barre des tâches pendant ce temps, comme une vraie application.</summary>
        private async Task JouerAsync()
        {
            // If the page is not hosted in a Window, the minimize and restore steps are skipped.
            var fenetre = TopLevel.GetTopLevel(this) as Window;

            BoutonPrincipal.IsEnabled = false;
            TexteBouton.Text = "EN VOL…";
            if (fenetre is not null) fenetre.WindowState = WindowState.Minimized;

            ResultatPartie? resultat;
            // The finally block restores the window and rebuilds the button from _action even when
            // the launch throws, which replaces "EN VOL…".
            try { resultat = await _ctx.Jeu.LancerAsync(); }
            finally
            {
                if (fenetre is not null)
                {
                    fenetre.WindowState = WindowState.Normal;
                    fenetre.Activate();
                }

                AfficherBouton();
            }

            // A null result means there is no score to record.
            if (resultat is null) return;

            await _ctx.Scores.EnregistrerAsync(resultat);
            _ctx.Informer("Partie terminée : " + Format.Nombre(resultat.Score) + " points. Score enregistré.", Ton.Succes);
            _ctx.SignalerChangement();
        }

        private void VoirPage_Click(object? sender, RoutedEventArgs e)
        {
            // The target page name comes from the button's Tag. A sender without a string Tag is
            // ignored.
            if (sender is Button { Tag: string nom })
                _ctx.AllerA(nom);
        }

        private enum ActionPrincipale
        {
            Aucune,
            Installer,
            MettreAJour,
            Reparer,
            Jouer,
        }
    }
}
