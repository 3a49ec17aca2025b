/*
 * Shows the signed-in pilot's profile and lets them rename themselves, upload a new avatar or sign
 * out. ChargerAsync fetches the profile into the shared Contexte and then fills the controls
 * through AfficherProfilAsync. The rename and avatar handlers run their work inside _ctx.Essayer,
 * put the profile returned by the service back into _ctx.Profil, and then call SignalerChangement.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Launcher.Modeles;
using Launcher.Services;

namespace Launcher.Abouti.Pages;

// Le profil du pilote : identité, avatar, session.
public partial class PageProfil : UserControl, IPage
{
    /// <summary>
    /// Chains to the main constructor, using the context returned by Contexte.PourApercu().
    /// </summary>
    public PageProfil() : this(Contexte.PourApercu()) { }

    public PageProfil(Contexte ctx)
    {
        _ctx = ctx;
        InitializeComponent();
    }

    public string Titre => "Pilote";
    public string SousTitre => "Votre identité de pilote.";

    private readonly Contexte _ctx;

    public async Task ChargerAsync()
    {
        // The result is stored on the shared context because EnregistrerPseudo_Click compares the
        // typed name against _ctx.Profil.
        _ctx.Profil = await _ctx.Profils.MonProfilAsync();
        // With no session, the email field is shown empty.
        await AfficherProfilAsync(_ctx.Profil, _ctx.Auth.Session?.User.Email ?? "");
    }

    public async Task AfficherProfilAsync(Profil profil, string email)
    {
        TextePseudo.Text = profil.Pseudo.ToUpperInvariant();
        SaisiePseudo.Text = profil.Pseudo;
        TexteEmail.Text = email;
        TexteMembre.Text = "Pilote depuis le " + Format.Date(profil.CreeLe);
        // Pseudo must be non-empty, because the one-character range throws on an empty string.
        Initiale.Text = profil.Pseudo[..1].ToUpperInvariant();

        // Whether the session is remembered depends only on the session file existing on disk.
        bool memorise = File.Exists(ServiceAuth.FichierSession);
        TexteSession.Text = memorise
            ? "Mémorisée sur ce poste : le launcher vous reconnecte tout seul au démarrage. Se déconnecter l'oublie."
            : "Non mémorisée : il faudra vous reconnecter au prochain démarrage.";

        Avatar.Source = await Contexte.ChargerImageAsync(profil.AvatarUrl);
    }

    // --- pseudo ---------------------------------------------------------------------------------

    private async void EnregistrerPseudo_Click(object? sender, RoutedEventArgs e)
    {
        await _ctx.Essayer(async () =>
        {
            string pseudo = SaisiePseudo.Text?.Trim() ?? "";
            // An unchanged name ends the handler silently, with no request and no message.
            if (pseudo == _ctx.Profil?.Pseudo) return;

            if (!EcranConnexion.PseudoValide.IsMatch(pseudo))
            {
                _ctx.Informer("Pseudo : 3 à 20 caractères, lettres, chiffres, « - » ou « _ ».", Ton.Erreur);
                return;
            }

            _ctx.Profil = await _ctx.Profils.ChangerPseudoAsync(pseudo);
            _ctx.Informer($"Vous vous appelez désormais {pseudo}.", Ton.Succes);
            _ctx.SignalerChangement();
        });
    }

    // --- avatar ---------------------------------------------------------------------------------

    private async void ChangerAvatar_Click(object? sender, RoutedEventArgs e)
    {
        await _ctx.Essayer(async () =>
        {
            // Without a window storage provider, the click does nothing.
            if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } fournisseur) return;

            var options = new FilePickerOpenOptions
            {
                Title = "Choisir votre avatar",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Images")
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"],
                    },
                ],
            };
            var choix = await fournisseur.OpenFilePickerAsync(options);
            // A cancelled dialog returns an empty list, and a file with no local path gives null;
            // both cases stop here.
            string? chemin = choix.Count > 0 ? choix[0].TryGetLocalPath() : null;
            if (chemin is null) return;

            // The limit is 1024 × 1024 bytes, so a file of exactly 1,048,576 bytes passes and one
            // of 1,048,577 is refused.
            if (new FileInfo(chemin).Length > TailleMaxAvatar)
            {
                _ctx.Informer("Image trop lourde : 1 Mo au plus. Réduisez-la, puis réessayez.", Ton.Erreur);
                return;
            }

            // The button stays disabled during the upload, and the finally block re-enables it
            // even if EnvoyerAvatarAsync throws.
            BoutonAvatar.IsEnabled = false;
            try
            {
                _ctx.Profil = await _ctx.Profils.EnvoyerAvatarAsync(chemin);
                _ctx.Informer("Nouvel avatar enregistré.", Ton.Succes);
                _ctx.SignalerChangement();
            }
            finally
            {
                BoutonAvatar.IsEnabled = true;
            }
        });
    }

    // --- session --------------------------------------------------------------------------------

    private const long TailleMaxAvatar = 1_048_576;

    /// <summary>
    /// Signing out is handled entirely by the context.
    /// </summary>
    private void Deconnecter_Click(object? sender, RoutedEventArgs e) => _ctx.Deconnecter();
}
