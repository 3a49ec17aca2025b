using System.IO.Compression;
using System.Security.Cryptography;
using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ServiceMiseAJour
{
    /// <summary>Fichier, dans le dossier du jeu, qui dit quelle version est installée.</summary>
    public const string FichierVersion = "version.txt";

    private readonly ClientSupabase _client;
    private readonly string _dossierJeu;

    public ServiceMiseAJour(ClientSupabase client, Configuration config)
    {
        _client = client;
        _dossierJeu = config.DossierJeuComplet;
    }

    public string DossierJeu => _dossierJeu;

    /// <summary>
    /// Tout l'historique des versions, de la plus récente à la plus ancienne.
    /// On trie côté client pour ne pas dépendre d'un index dans le SQL.
    /// </summary>
    public async Task<List<VersionJeu>> VersionsAsync() =>
        (await _client.LireAsync<List<VersionJeu>>("rest/v1/versions?select=*"))
            .OrderByDescending(v => v.NumeroLu)
            .ToList();

    /// <summary>
    /// La dernière version <i>publiée</i>, classée en version sémantique et non par date.
    /// <c>publiee_le</c> seul n'est pas fiable : une publication faite à la main peut porter
    /// une date antérieure sans que la version soit ancienne pour autant.
    /// </summary>
    public async Task<VersionJeu?> DerniereVersionAsync()
    {
        // The order parameter does not decide the winner, MaxBy does. An empty list returns null.
        var toutes = await _client.LireAsync<List<VersionJeu>>("rest/v1/versions?select=*&order=publiee_le.desc");
        return toutes.MaxBy(v => v.NumeroLu);
    }

    /// <summary>Ce qui est actuellement installé, ou null si rien.</summary>
    public NumeroVersion? VersionInstallee()
    {
        var fichier = Path.Combine(_dossierJeu, FichierVersion);
        if (!File.Exists(fichier)) return null;
        // An unreadable version file counts as nothing installed, which forces an update.
        return NumeroVersion.TryParse(File.ReadAllText(fichier), out var v) ? v : null;
    }

    public bool MiseAJourNecessaire(VersionJeu derniere)
    {
        var installee = VersionInstallee();
        return installee is null || derniere.NumeroLu > installee;
    }

    /// <summary>Télécharge l'archive dans le dossier temporaire. Retourne son chemin.</summary>
    public async Task<string> TelechargerAsync(
        VersionJeu version, IProgress<double>? progression = null, CancellationToken annulation = default)
    {
        // One file per version number. File.Create overwrites a leftover from an earlier attempt.
        var destination = Path.Combine(Path.GetTempPath(), "comete-" + version.Numero + ".zip");
        using var requete = _client.Requete(
            HttpMethod.Get, "storage/v1/object/authenticated/jeu/" + version.Fichier);
        using var reponse = await _client.EnvoyerSansLireAsync(requete, annulation);

        // The fraction reported is bytes received over the expected size: 40960 of 81920 gives
        // 0.5.
        var total = reponse.Content.Headers.ContentLength ?? version.Taille;
        await using var source = await reponse.Content.ReadAsStreamAsync(annulation);
        await using var fichier = File.Create(destination);

        // 81920 bytes stays below the large object heap threshold of 85000 bytes.
        var tampon = new byte[81920];
        long recu = 0;
        int lu;
        while ((lu = await source.ReadAsync(tampon, annulation)) > 0)
        {
            await fichier.WriteAsync(tampon.AsMemory(0, lu), annulation);
            recu += lu;
            progression?.Report((double)recu / total);
        }
        return destination;
    }

    /// <summary>Empreinte SHA-256 d'un fichier, en hexa minuscule.</summary>
    public static async Task<string> EmpreinteAsync(string chemin)
    {
        await using var flux = File.OpenRead(chemin);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(flux));
    }

    /// <summary>
    /// Vérifie l'archive puis remplace le dossier du jeu.
    /// Extraction dans un dossier voisin d'abord : un échec en cours de route ne laisse pas
    /// le jeu dans un état bancal.
    /// </summary>
    public async Task InstallerAsync(VersionJeu version, string archive)
    {
        var empreinte = await EmpreinteAsync(archive);
        // The comparison is ordinal and case-sensitive, so the stored hash must be lowercase hex
        // of at least 12 characters. On mismatch the archive and the installed game are left
        // untouched.
        if (empreinte != version.Sha256)
            throw new InvalidDataException(
                $"Archive corrompue : empreinte {empreinte[..12]}… attendue {version.Sha256[..12]}…");

        // A sibling folder keeps the final Directory.Move on the same volume, because a
        // cross-volume move throws. Leftovers from a failed earlier attempt are removed first.
        var temporaire = _dossierJeu + ".nouveau";
        if (Directory.Exists(temporaire)) Directory.Delete(temporaire, recursive: true);

        ZipFile.ExtractToDirectory(archive, temporaire);
        // The version file is written only after a full extraction, so a partial folder never
        // looks installed.
        await File.WriteAllTextAsync(Path.Combine(temporaire, FichierVersion), version.Numero);

        // The old folder is moved aside before it is deleted: a locked file makes the move fail as
        // a whole and leaves the installed game untouched. Between the two moves, no game is
        // installed and InstallationComplete returns false.
        var ancien = _dossierJeu + ".ancien";
        if (Directory.Exists(ancien)) Directory.Delete(ancien, recursive: true);
        if (Directory.Exists(_dossierJeu)) Directory.Move(_dossierJeu, ancien);
        Directory.Move(temporaire, _dossierJeu);
        // The archive is removed only once the new folder is in place.
        File.Delete(archive);
        if (Directory.Exists(ancien)) Directory.Delete(ancien, recursive: true);
    }

    /// <summary>Le jeu est-il prêt à l'emploi ?</summary>
    public bool InstallationComplete() =>
        File.Exists(Path.Combine(_dossierJeu, "Comete.dll")) &&
        File.Exists(Path.Combine(_dossierJeu, "Comete.runtimeconfig.json")) &&
        VersionInstallee() is not null;

    public void Desinstaller()
    {
        if (Directory.Exists(_dossierJeu)) Directory.Delete(_dossierJeu, recursive: true);
    }
}
