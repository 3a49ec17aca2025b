/*
 * Integration tests drive the launcher services through a Contexte connected to a Banc, which each
 * test awaits at start and disposes at the end. The tests cover login, session persistence and
 * renewal, install and update, avatars, realtime and error handling. Pure rules (version numbers,
 * formatting, configuration loading, choice of the server error message) are tested with no Banc,
 * or with a fake HttpMessageHandler. Several tests read and write the shared session file
 * ServiceAuth.FichierSession, so they depend on its state between runs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Launcher.Abouti;
using Launcher.Modeles;
using Launcher.Services;
using Xunit;

namespace Launcher.Tests;

/// <summary>Les travaux du cœur (Launcher.Services) et les règles sur lesquelles ils reposent.</summary>
public class TestsCoeur
{
    // ------------------------------------------------------------------ travaux

    [Fact]
    public async Task SeSouvenir_NeGardeQueLeJetonPuisRouvreSansMotDePasse()
    {
        await using var banc = await Banc.DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        ctx.Auth.SeSouvenir();

        var contenu = JsonDocument.Parse(File.ReadAllText(ServiceAuth.FichierSession)).RootElement;
        // The saved session must hold nothing but the refresh token: no access token, no user and
        // no password.
        Assert.Equal(new[] { "RefreshToken" }, contenu.EnumerateObject().Select(p => p.Name));
        // Owner read and write only (mode 0600). File.GetUnixFileMode is not supported on Windows,
        // so this assertion only runs on Unix.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(ServiceAuth.FichierSession));

        // Au démarrage suivant, un nouveau Contexte rouvre la session et retient le nouveau jeton.
        var suivant = new Contexte(banc.Config);
        Assert.True(await suivant.Auth.ReprendreSessionAsync());
        Assert.Equal(ctx.Auth.Session!.User.Id, suivant.Auth.Session!.User.Id);
        // The server's refresh tokens are single-use, so resuming consumes the saved one. The file
        // must therefore have been rewritten with the new token, or the next start would fail.
        Assert.Contains(suivant.Auth.Session.RefreshToken, File.ReadAllText(ServiceAuth.FichierSession));
    }

    [Fact]
    public async Task Essayer_RenouvelleUneSessionExpireeEtLaRetient()
    {
        // Un jeton de 2 s, attendu au-delà : expiré au serveur aussi, pas seulement par la marge de 30 s du launcher.
        await using var banc = await Banc.DemarrerAsync(null, "--DureeJeton", "2");
        var ctx = await banc.PiloteAsync();
        ctx.Auth.SeSouvenir();
        var ancien = ctx.Auth.Session!.RefreshToken;
        // With a lifetime of 2 s, exp is iat + 2 in whole seconds. After 2.5 s the server's
        // current second is at least iat + 2, so its check exp <= now rejects the token.
        await Task.Delay(2500, TestContext.Current.CancellationToken);

        // Essayer returns true only if the call finally succeeded. Here that means the expired
        // session was renewed before or during the profile request.
        Assert.True(await ctx.Essayer(async () => await ctx.Profils.MonProfilAsync()));

        Assert.NotEqual(ancien, ctx.Auth.Session!.RefreshToken);
        Assert.Contains(ctx.Auth.Session.RefreshToken, File.ReadAllText(ServiceAuth.FichierSession));
    }

    [Fact]
    public async Task Installer_TelechargeAvecProgressionPuisMetAJour()
    {
        await using var banc = await Banc.DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        var taches = new List<(string? Texte, double? Avancement)>();
        ctx.TacheChangee += (texte, avancement) => { lock (taches) taches.Add((texte, avancement)); };
        var versions = await ctx.MiseAJour.VersionsAsync();

        await ctx.InstallerAsync(versions.Single(v => v.Numero == "1.1.0"));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(banc.DossierJeu, "version.txt")));
        Assert.True(ctx.MiseAJour.InstallationComplete());
        // versions[0] is taken to be the latest (1.2.0). It is newer than the installed 1.1.0, so
        // an update is needed.
        Assert.True(ctx.MiseAJour.MiseAJourNecessaire(versions[0]));

        await ctx.InstallerAsync(versions[0]);
        Assert.Equal(new NumeroVersion(1, 2, 0), ctx.MiseAJour.VersionInstallee());
        Assert.False(ctx.MiseAJour.MiseAJourNecessaire(versions[0]));
        // Progress<T> rapporte l'avancement de façon asynchrone : la barre finit par atteindre 100 %.
        await Banc.Attendre(() => { lock (taches) return taches.Any(t => t.Texte == "Téléchargement de Comète 1.2.0" && t.Avancement == 1); });
        // At least one strictly intermediate value proves progress was reported during the
        // download, not only at its ends.
        lock (taches) Assert.Contains(taches, t => t.Avancement is > 0 and < 1);
    }

    [Fact]
    public async Task Avatar_DeposeSousSonIdentifiantEtRemplace()
    {
        await using var banc = await Banc.DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        File.WriteAllBytes(image, [1, 2, 3]);

        await ctx.Profils.EnvoyerAvatarAsync(image);
        File.WriteAllBytes(image, [4, 5]);
        // The second upload goes to the same path. Without upsert the server would answer 409, so
        // success here shows the existing object is replaced.
        var profil = await ctx.Profils.EnvoyerAvatarAsync(image);

        Assert.Equal($"{banc.Url}/storage/v1/object/public/avatars/{profil.Id}/avatar.png", profil.AvatarUrl);
        using var http = new HttpClient();
        // The public URL must serve the second content, { 4, 5 }, not the first.
        Assert.Equal(new byte[] { 4, 5 }, await http.GetByteArrayAsync(profil.AvatarUrl));
        // A .gif path is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => ctx.Profils.EnvoyerAvatarAsync("avatar.gif"));
    }

    [Fact]
    public async Task Coeur_JetonVersionsEtAbonnementTempsReel()
    {
        await using var banc = await Banc.DemarrerAsync();
        var ctx = await banc.PiloteAsync();

        var contenu = JsonDocument.Parse(ServiceAuth.LireContenuJeton(ctx.Auth.Session!.AccessToken)).RootElement;
        Assert.Equal("authenticated", contenu.GetProperty("aud").GetString());
        Assert.Equal(ctx.Auth.Session.User.Id.ToString(), contenu.GetProperty("sub").GetString());

        // The comparison is numeric per component. As text, "1.1.9" would sort after "1.2.0" only
        // if compared character by character from a different position.
        Assert.True(NumeroVersion.Parse("1.2.0") > NumeroVersion.Parse("1.1.9"));
        var derniere = (await ctx.MiseAJour.DerniereVersionAsync())!;
        Assert.Equal("1.2.0", derniere.Numero);
        Assert.True(ctx.MiseAJour.MiseAJourNecessaire(derniere));

        await using var tempsReel = new ServiceTempsReel(banc.Config);
        var abonne = new TaskCompletionSource();
        tempsReel.Abonne += () => abonne.TrySetResult();
        await tempsReel.DemarrerAsync();
        // Fails with TimeoutException if the Abonne event is not raised within 10 s.
        await abonne.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    // ------------------------------------------------------------------ règles

    [Fact]
    public void NumeroVersion_LitEtCompareNumeriquement()
    {
        foreach (var illisible in new[] { null, "", "1.2", "1.2.3.4", "1.x.3", "1.-2.3" })
            Assert.False(NumeroVersion.TryParse(illisible, out var v) || v is not null, illisible);
        Assert.Throws<FormatException>(() => NumeroVersion.Parse("1.2"));

        Assert.Equal("1.2.3", NumeroVersion.Parse(" 1.2.3\n").ToString());
        Assert.True(NumeroVersion.Parse("1.2.10") > NumeroVersion.Parse("1.2.9"));
        Assert.True(NumeroVersion.Parse("2.0.0") > NumeroVersion.Parse("1.9.99"));
        Assert.True(NumeroVersion.Parse("1.3.0") > NumeroVersion.Parse("1.2.99"));
        Assert.Equal(NumeroVersion.Parse("1.2.3"), new NumeroVersion(1, 2, 3));
        // Any version compares greater than null.
        Assert.True(new NumeroVersion(0, 0, 0).CompareTo(null) > 0);
    }

    [Fact]
    public void Format_TaillesDatesPlurielsEtRangs()
    {
        // The French culture makes the decimal separator a comma, hence "3,4 Mo".
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        // Sizes under 1 Ko still display as 1 Ko.
        Assert.Equal("1 Ko", Format.Taille(100));
        Assert.Equal("847 Ko", Format.Taille(847 * 1024));
        Assert.Equal("3,4 Mo", Format.Taille((long)(3.4 * 1024 * 1024)));

        var maintenant = DateTimeOffset.Now;
        // A date in the future is shown as "à l'instant" rather than as a negative delay.
        Assert.Equal("à l'instant", Format.DateRelative(maintenant.AddHours(2)));
        // Elapsed time is truncated: 5.5 min gives 5 min, 90 min gives 1 h, and 6.9 days gives 6
        // jours.
        Assert.Equal("il y a 5 min", Format.DateRelative(maintenant.AddMinutes(-5.5)));
        Assert.Equal("il y a 1 h", Format.DateRelative(maintenant.AddMinutes(-90)));
        Assert.Equal("hier", Format.DateRelative(maintenant.AddHours(-30)));
        Assert.Equal("il y a 6 jours", Format.DateRelative(maintenant.AddDays(-6.9)));
        // From 8 days back, the relative form gives way to the absolute date from Format.Date.
        Assert.Equal(Format.Date(maintenant.AddDays(-8)), Format.DateRelative(maintenant.AddDays(-8)));

        Assert.Equal("1 partie", Format.Pluriel(1, "partie"));
        // Zero takes the singular, as in French.
        Assert.Equal("0 partie", Format.Pluriel(0, "partie"));
        Assert.Equal("2 parties", Format.Pluriel(2, "partie"));
        Assert.Equal("1er", Format.Rang(1));
        Assert.Equal("2e", Format.Rang(2));
    }

    [Fact]
    public void Configuration_RefuseFichierAbsentOuIncomplet()
    {
        // Each call writes a uniquely named file into the base directory and returns only its
        // name. The tests rely on Charger resolving a bare name against AppContext.BaseDirectory.
        string Ecrire(string json)
        {
            var nom = Guid.NewGuid() + ".json";
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, nom), json);
            return nom;
        }

        Assert.Throws<FileNotFoundException>(() => Configuration.Charger("absent.json"));
        Assert.Throws<InvalidDataException>(() => Configuration.Charger(Ecrire("null")));
        // A CleAnon made only of spaces counts as missing.
        Assert.Throws<InvalidDataException>(() => Configuration.Charger(Ecrire("""{"SupabaseUrl":"http://x","CleAnon":"  "}""")));

        var conf = Configuration.Charger(Ecrire("""{"SupabaseUrl":"http://x","CleAnon":"k"}"""));
        // With no game folder given, the default is Comete under $HOME.
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "Comete"), conf.DossierJeuComplet);
    }

    /// <summary>
    /// Answers every request with the fixed status and body, without any network access.
    /// </summary>
    private sealed class Repondeur(HttpStatusCode code, string corps) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requete, CancellationToken annulation) =>
            Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(corps) });
    }

    [Fact]
    public async Task ClientSupabase_ChoisitLeMessageDErreur()
    {
        // Le stand-in ne répond qu'avec « message » : les autres formes viennent d'un répondeur.
        async Task<ErreurApi> Refus(HttpStatusCode code, string corps) =>
            await Assert.ThrowsAsync<ErreurApi>(() => new ClientSupabase(
                new Configuration { SupabaseUrl = "http://localhost", CleAnon = "k" },
                new HttpClient(new Repondeur(code, corps))).LireAsync<object>("rest/v1/x"));

        // When several fields are present, msg wins over error and message.
        Assert.Equal("a", (await Refus(HttpStatusCode.BadRequest, """{"error":"e","msg":"a","message":"b"}""")).MessageServeur);
        // A non-string msg is skipped, and error is used instead.
        Assert.Equal("e", (await Refus(HttpStatusCode.BadRequest, """{"msg":3,"error":"e"}""")).MessageServeur);
        var brut = await Refus(HttpStatusCode.BadGateway, "passerelle en panne");
        // A body that is not JSON is kept as is, together with the HTTP status.
        Assert.Equal((502, "passerelle en panne"), (brut.Code, brut.MessageServeur));

        await using var banc = await Banc.DemarrerAsync();
        var refus = await Assert.ThrowsAsync<ErreurApi>(() => new ClientSupabase(
            new Configuration { SupabaseUrl = banc.Url, CleAnon = "mauvaise" }).LireAsync<object>("rest/v1/versions"));
        // A wrong anon key is stopped by the server before any route and comes back as 401.
        Assert.Equal((401, "Invalid API key"), (refus.Code, refus.MessageServeur));
    }

    [Fact]
    public async Task Installer_RefuseUneArchiveCorrompueSansToucherAuJeu()
    {
        await using var banc = await Banc.DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        var versions = await ctx.MiseAJour.VersionsAsync();
        await ctx.InstallerAsync(versions[1]);

        var archive = await ctx.MiseAJour.TelechargerAsync(versions[0]);
        // Adding an entry changes the archive's bytes, so its SHA-256 no longer matches the one
        // published for the version.
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Update))
            zip.CreateEntry("intrus.txt");

        var refus = await Assert.ThrowsAsync<InvalidDataException>(() => ctx.MiseAJour.InstallerAsync(versions[0], archive));
        Assert.StartsWith("Archive corrompue", refus.Message);
        // The failed install leaves the earlier 1.1.0 installation in place and complete.
        Assert.Equal(new NumeroVersion(1, 1, 0), ctx.MiseAJour.VersionInstallee());
        Assert.True(ctx.MiseAJour.InstallationComplete());
        Assert.False(File.Exists(Path.Combine(banc.DossierJeu, "intrus.txt")));
    }

    [Fact]
    public async Task Essayer_TraduitLesPannesEnMessages()
    {
        // Nothing answers at this address, so the first call fails with a connection error rather
        // than an HTTP status.
        var ctx = new Contexte(new Configuration { SupabaseUrl = "http://127.0.0.1:9", CleAnon = "k" });
        var messages = new List<(string Texte, Ton Ton)>();
        ctx.MessageAffiche += (texte, ton) => messages.Add((texte, ton));

        Assert.False(await ctx.Essayer(() => ctx.Actualites.StatutAsync()));
        Assert.False(await ctx.Essayer(() => throw new ErreurApi(0, "Réponse vide du serveur.")));
        Assert.False(await ctx.Essayer(() => throw new ErreurApi(422, "User already registered")));
        Assert.False(await ctx.Essayer(() => throw new InvalidDataException("Archive corrompue")));
        // Exceptions outside the handled kinds are not turned into messages; Essayer lets them
        // propagate.
        await Assert.ThrowsAsync<NotSupportedException>(() => ctx.Essayer(() => throw new NotSupportedException()));

        Assert.StartsWith("Serveur injoignable : ", messages[0].Texte);
        Assert.Equal(new[] { "Réponse vide du serveur.", "Refusé par le serveur (422) : User already registered", "Archive corrompue" },
            messages.Skip(1).Select(m => m.Texte));
        Assert.All(messages, m => Assert.Equal(Ton.Erreur, m.Ton));
    }

    [Fact]
    public async Task ReprendreSession_OublieUnJetonRefuseOuIllisible()
    {
        await using var banc = await Banc.DemarrerAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(ServiceAuth.FichierSession)!);
        // An unknown token refused by the server, a file that is not JSON, and JSON without
        // RefreshToken.
        foreach (var contenu in new[] { """{"RefreshToken":"inconnu"}""", "pas du json", """{"Autre":"x"}""" })
        {
            File.WriteAllText(ServiceAuth.FichierSession, contenu, Encoding.UTF8);
            var ctx = new Contexte(banc.Config);
            Assert.False(await ctx.Auth.ReprendreSessionAsync());
            // In each case the unusable session file is deleted, so the next start does not retry
            // it.
            Assert.False(File.Exists(ServiceAuth.FichierSession), contenu);
            Assert.Null(ctx.Auth.Session);
        }
    }
}
