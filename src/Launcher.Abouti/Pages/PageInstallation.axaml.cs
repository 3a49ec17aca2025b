/*
 * Shows the game's state on this machine and lets the user install a listed version, repair,
 * uninstall, open the game folder and change two preferences. ChargerAsync reads the version list,
 * the installed number and completeness from _ctx.MiseAJour and passes them to
 * AfficherInstallation, which fills the labels, status dot, buttons and version list. It also
 * stores the list in _versions for the repair handler. The install, repair and uninstall handlers
 * each run inside _ctx.Essayer. While _ctx.InstallationEnCours is set, the verify and uninstall
 * buttons and the version list are disabled.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Launcher.Abouti.Controles;
using Launcher.Modeles;
using Launcher.Services;

namespace Launcher.Abouti.Pages;

// L'onglet Installation : ce qui se trouve sur ce poste.
//  - la version installée, et la vérification des fichiers ;
//  - la liste de toutes les versions, pour installer la plus récente ou revenir en
//    arrière ;
//  - désinstaller ;
//  - nos préférences : animations de fond et session mémorisée.
public partial class PageInstallation : UserControl, IPage
{
    private readonly Contexte _ctx;
    public PageInstallation() : this(Contexte.PourApercu()) { }

    public PageInstallation(Contexte ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        Logo.Source = Textures.Logo(128);
    }

    public string Titre => "Installation";
    public string SousTitre => "Le jeu sur ce poste : version, vérification, préférences.";

    public async Task ChargerAsync()
    {
        var versions = await _ctx.MiseAJour.VersionsAsync();
        var installee = _ctx.MiseAJour.VersionInstallee();
        var complete = _ctx.MiseAJour.InstallationComplete();
        AfficherInstallation(versions, installee, complete);
    }

    /// <summary>
    /// Holds the list last shown. Until AfficherInstallation has run it is empty, so a repair click
    /// then does nothing once completeness fails.
    /// </summary>
    private List<VersionJeu> _versions = new();

    public void AfficherInstallation(List<VersionJeu> versions, NumeroVersion? installee, bool complete)
    {
        _versions = versions;
        var occupe = _ctx.InstallationEnCours;

        TexteVersion.Text = installee is null ? "NON INSTALLÉ" : $"COMÈTE {installee}";
        TexteDossier.Text = _ctx.MiseAJour.DossierJeu;

        // Pas de vert (« tout va bien ») tant qu'il manque des fichiers.
        (PointEtat.Fill, TexteEtat.Text) = occupe
            ? (Palette.Pinceau(Palette.Or), "INSTALLATION EN COURS…")
            : installee is null
                ? (Palette.Pinceau(Palette.Gris), "RIEN À VÉRIFIER : INSTALLEZ UNE VERSION CI-DESSOUS")
                : complete
                    ? (Palette.Pinceau(Palette.Turquoise), "INSTALLATION COMPLÈTE")
                    : (Palette.Pinceau(Palette.Braise), "INSTALLATION INCOMPLÈTE : DES FICHIERS MANQUENT");

        BoutonVerifier.IsEnabled = installee is not null && !occupe;
        BoutonDesinstaller.IsEnabled = installee is not null && !occupe;
        // Depends only on the folder existing, so it stays enabled during an install or after a
        // partial uninstall.
        BoutonOuvrir.IsEnabled = Directory.Exists(_ctx.MiseAJour.DossierJeu);

        // Each row records whether it matches the installed number and whether it is at index 0 of
        // the list as received.
        ListeVersions.ItemsSource = versions
            .Select((v, i) => new LigneVersion(v, v.NumeroLu.Equals(installee), i == 0)).ToList();
        ListeVersions.IsEnabled = !occupe;

        CaseAnimations.IsChecked = FondEspace.AnimationsActivees;
        CaseSeSouvenir.IsChecked = File.Exists(ServiceAuth.FichierSession);
    }

    // ------- versions -------

    private async void InstallerVersion_Click(object? sender, RoutedEventArgs e)
    {
        await _ctx.Essayer(async () =>
        {
            // The row comes from the clicked button's DataContext, so a button without a
            // LigneVersion context is ignored. Installation starts only after the confirmation
            // returns true.
            if (sender is Button { DataContext: LigneVersion ligne }
                && await _ctx.ConfirmerInstallationAsync(ligne.Source))
            {
                await _ctx.InstallerAsync(ligne.Source);
            }
        });
    }

    private async void Verifier_Click(object? sender, RoutedEventArgs e)
    {
        await _ctx.Essayer(async () =>
        {
            // Completeness is checked again at click time rather than trusting the state shown on
            // screen.
            if (_ctx.MiseAJour.InstallationComplete())
            {
                _ctx.Informer("Tout est en place : l'installation est complète.", Ton.Succes);
                return;
            }

            var installee = _ctx.MiseAJour.VersionInstallee();
            // Prefers the installed version. If it is not in _versions, the first entry is used
            // instead, and with an empty list the method returns silently.
            var aReinstaller = _versions.FirstOrDefault(v => v.NumeroLu.Equals(installee)) ?? _versions.FirstOrDefault();
            if (aReinstaller is null) return;

            if (await _ctx.Demander(new Question(
                    "Installation incomplète",
                    $"Des fichiers du jeu manquent. Réinstaller Comète {aReinstaller.Numero} ({Format.Taille(aReinstaller.Taille)}) ?",
                    "Réparer")))
            {
                await _ctx.InstallerAsync(aReinstaller);
            }
        });
    }

    private async void Desinstaller_Click(object? sender, RoutedEventArgs e)
    {
        await _ctx.Essayer(async () =>
        {
            if (!await _ctx.Demander(new Question(
                    "Désinstaller Comète ?",
                    $"Le dossier {_ctx.MiseAJour.DossierJeu} sera supprimé. Vos scores, eux, restent sur le serveur.",
                    "Désinstaller", Danger: true)))
            {
                return;
            }

            // SignalerChangement comes after the success notice, and only when the user confirmed.
            _ctx.MiseAJour.Desinstaller();
            _ctx.Informer("Comète est désinstallé.", Ton.Succes);
            _ctx.SignalerChangement();
        });
    }

    private async void OuvrirDossier_Click(object? sender, RoutedEventArgs e)
    {
        // If the control has no top-level window, nothing is opened.
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher is not null)
            await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(_ctx.MiseAJour.DossierJeu));
    }

    // ------- préférences -------

    private void Animations_Click(object? sender, RoutedEventArgs e)
        => FondEspace.AnimationsActivees = CaseAnimations.IsChecked == true;

    private void SeSouvenir_Click(object? sender, RoutedEventArgs e)
    {
        // Checking the box calls SeSouvenir on the auth instance, while unchecking calls the
        // static OublierSession. On display, the box reflects whether ServiceAuth.FichierSession
        // exists.
        if (CaseSeSouvenir.IsChecked == true)
            _ctx.Auth.SeSouvenir();
        else
            ServiceAuth.OublierSession();
    }
}
