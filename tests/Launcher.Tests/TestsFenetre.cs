/*
 * Drives the launcher's window and pages headlessly through xUnit facts. Each fact starts a fresh
 * bench with DemarrerAsync, sometimes editing its seed data as JSON, then builds either a whole
 * window or a single page and reads its controls by name. UI updates arrive asynchronously, so
 * after a click the facts poll with Attendre until a condition on a control holds, instead of
 * asserting at once. The "travaux" facts run whole flows, while the "règles" facts pin down
 * decision tables such as the server status text and the home page's main button. Several facts
 * touch process-wide state (the session file, the COMETE_SCORE variable,
 * FondEspace.AnimationsActivees), and the code resets the last two before the fact ends.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Launcher.Abouti;
using Launcher.Abouti.Controles;
using Launcher.Abouti.Pages;
using Launcher.Services;
using Xunit;
using static Launcher.Tests.Banc;

namespace Launcher.Tests;

/// <summary>Les travaux de la fenêtre et des pages, sur l'App du launcher en mode headless.</summary>
public class TestsFenetre
{
    /// <summary>
    /// Turns a null Text into "" so equality assertions compare against an empty string rather than
    /// null.
    /// </summary>
    private static string Texte(Control racine, string nom) => Controle<TextBlock>(racine, nom).Text ?? "";

    /// <summary>
    /// Matches on the content string or on the tooltip string, so icon-only buttons are found by
    /// their tooltip; First throws when nothing matches, which fails the fact.
    /// </summary>
    private static Button Bouton(Control racine, string libelle) =>
        racine.GetLogicalDescendants().OfType<Button>().First(b =>
            b.Content as string == libelle || ToolTip.GetTip(b) as string == libelle);

    /// <summary>
    /// SeSouvenir runs before the window is built, so the window finds a remembered pilot on
    /// start-up and skips the login form.
    /// </summary>
    private static async Task<FenetrePrincipale> FenetreConnecteeAsync(Banc banc)
    {
        // Un pilote mémorisé : la fenêtre rouvre sa session au démarrage, sans mot de passe.
        (await banc.PiloteAsync()).Auth.SeSouvenir();
        var fenetre = banc.Fenetre();
        // Both conditions are awaited: the launcher panel can be visible before the home page has
        // set its title.
        await Attendre(() => Controle<DockPanel>(fenetre, "EcranLauncher").IsVisible && Texte(fenetre, "TitrePage") == "ACCUEIL");
        return fenetre;
    }

    // ------------------------------------------------------------------ travaux

    [AvaloniaFact]
    public async Task Demarrage_AfficheStatutALaUneEtVersionInstallee()
    {
        await using var banc = await DemarrerAsync();
        // Writing version.txt into the game folder makes the window report an installed version,
        // shown below as v1.1.0.
        Directory.CreateDirectory(banc.DossierJeu);
        File.WriteAllText(Path.Combine(banc.DossierJeu, "version.txt"), "1.1.0");

        var fenetre = banc.Fenetre();
        // Waits for the headline card to appear; the status and headline texts read below are
        // checked once it is visible.
        await Attendre(() => Controle<Border>(fenetre, "CarteUne").IsVisible);

        Assert.Equal("EN LIGNE · 128 JOUEURS", Texte(fenetre, "TexteStatut"));
        Assert.Equal("Bienvenue à bord, pilotes", Texte(fenetre, "TitreUne"));
        Assert.Equal("Comète v1.1.0", Texte(fenetre, "TexteVersionJeu"));
        Assert.NotNull(fenetre.Icon);
        Assert.NotNull(Controle<Image>(fenetre, "Logo").Source);
        // With no remembered session, the connection frame holds the login screen.
        Assert.IsType<EcranConnexion>(Controle<ContentControl>(fenetre, "CadreConnexion").Content);
    }

    [AvaloniaFact]
    public async Task Inscription_OuvreLeLauncherSurAccueil()
    {
        await using var banc = await DemarrerAsync();
        var fenetre = banc.Fenetre();
        var inscription = Controle<RadioButton>(fenetre, "OngletInscription");
        // The tab is both checked and clicked, so its checked state and its click handler are both
        // applied before the fields are filled.
        inscription.IsChecked = true;
        Cliquer(inscription);
        Controle<TextBox>(fenetre, "SaisieEmail").Text = "nouveau@comete.fr";
        Controle<TextBox>(fenetre, "SaisieMotDePasse").Text = "motdepasse";
        Controle<TextBox>(fenetre, "SaisiePseudo").Text = "Nouveau_1";
        Cliquer(Controle<Button>(fenetre, "BoutonValider"));

        await Attendre(() => Texte(fenetre, "TitrePage") == "ACCUEIL");
        // The subtitle is upper-cased, so the pseudo "Nouveau_1" appears as NOUVEAU_1.
        Assert.Equal("BON RETOUR PARMI LES PILOTES, NOUVEAU_1.", Texte(fenetre, "SousTitrePage"));
        Assert.False(Controle<ContentControl>(fenetre, "CadreConnexion").IsVisible);
    }

    [AvaloniaFact]
    public async Task Connexion_RefuseLeMauvaisMotDePassePuisDecolle()
    {
        await using var banc = await DemarrerAsync();
        await banc.PiloteAsync();
        var fenetre = banc.Fenetre();
        Controle<TextBox>(fenetre, "SaisieEmail").Text = "pilote@comete.fr";
        var motDePasse = Controle<TextBox>(fenetre, "SaisieMotDePasse");

        // The same login form is reused: the wrong password must leave it in place with an error,
        // then the right one must succeed.
        motDePasse.Text = "faux-mot";
        Cliquer(Controle<Button>(fenetre, "BoutonValider"));
        await Attendre(() => Texte(fenetre, "TexteErreur") == "Courriel ou mot de passe incorrect.");

        motDePasse.Text = "motdepasse";
        Cliquer(Controle<Button>(fenetre, "BoutonValider"));
        await Attendre(() => Texte(fenetre, "TitrePage") == "ACCUEIL");
        Assert.True(File.Exists(ServiceAuth.FichierSession));
    }

    [AvaloniaFact]
    public async Task Deconnexion_RevientALaConnexionEtOublieLaSession()
    {
        await using var banc = await DemarrerAsync();
        var fenetre = await FenetreConnecteeAsync(banc);

        // The assertions below run without waiting, so the switch back to the login frame happens
        // within the click itself.
        Cliquer(Bouton(fenetre, "Se déconnecter"));

        Assert.True(Controle<ContentControl>(fenetre, "CadreConnexion").IsVisible);
        Assert.False(Controle<DockPanel>(fenetre, "EcranLauncher").IsVisible);
        Assert.Equal("", Controle<TextBox>(fenetre, "SaisieMotDePasse").Text);
        Assert.False(File.Exists(ServiceAuth.FichierSession));
    }

    [AvaloniaFact]
    public async Task Accueil_MontreVersionsActualitesEtRecords()
    {
        await using var banc = await DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        // One score of 5000 gives the test pilot a place among the seeded scores; the home page
        // then shows rank 3e.
        await ctx.Scores.EnregistrerAsync(new(5000, 1, "1.2.0", DateTimeOffset.UtcNow));
        // The page is built alone on the context, with no window; nothing is shown until
        // ChargerAsync fills it.
        var page = new PageAccueil(ctx);
        string? demandee = null;
        // Captures the page name the ranking shortcut requests, which is taken from the button's
        // Tag.
        ctx.NavigationDemandee += nom => demandee = nom;

        await page.ChargerAsync();

        Assert.Equal("Bon retour parmi les pilotes, Testeur.", page.SousTitre);
        // Nothing is installed in this bench, so the installed text reads NON INSTALLÉ while the
        // latest seeded version, 1.2.0, is offered.
        Assert.Equal(("NON INSTALLÉ", "DISPONIBLE : 1.2.0"), (Texte(page, "TexteInstallee"), Texte(page, "TexteDisponible")));
        Assert.Equal("INSTALLER", Texte(page, "TexteBouton"));
        Assert.Equal("NOUVEAUTÉS DE LA VERSION 1.2.0", Texte(page, "TitreNotes"));
        Assert.Equal(3, Controle<ItemsControl>(page, "ListeActualites").ItemCount);
        Assert.Equal(4, Controle<ItemsControl>(page, "ListeTop").ItemCount);
        Assert.Equal("3e", Texte(page, "TexteRang"));
        Cliquer(page.GetLogicalDescendants().OfType<Button>().First(b => b.Tag as string == "classement"));
        Assert.Equal("classement", demandee);
    }

    [AvaloniaFact]
    public async Task Jouer_EnregistreLeScoreSaufPartieAbandonnee()
    {
        await using var banc = await DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        // Installing the latest version first turns the main button from INSTALLER into JOUER.
        await ctx.InstallerAsync((await ctx.MiseAJour.DerniereVersionAsync())!);
        var page = new PageAccueil(ctx);
        await page.ChargerAsync();
        Assert.Equal("JOUER", Texte(page, "TexteBouton"));
        var messages = new List<string>();
        ctx.MessageAffiche += (texte, _) => messages.Add(texte);

        // The value "4242" becomes the score of the launched game; the wait passes 60 to Attendre,
        // likely a longer limit than the default.
        Environment.SetEnvironmentVariable("COMETE_SCORE", "4242");
        Cliquer(Controle<Button>(page, "BoutonPrincipal"));
        await Attendre(() => messages.Count > 0, 60);
        // French number formatting puts a narrow or non-breaking space in "4 242", so both are
        // replaced by plain spaces before comparing.
        Assert.Equal("Partie terminée : 4 242 points. Score enregistré.", messages[0].Replace('\u202f', ' ').Replace('\u00a0', ' '));

        // "abandon" makes LancerAsync return null, and the variable is cleared right after so
        // later facts launch normally.
        Environment.SetEnvironmentVariable("COMETE_SCORE", "abandon");
        Assert.Null(await ctx.Jeu.LancerAsync());
        Environment.SetEnvironmentVariable("COMETE_SCORE", null);

        var moi = (await ctx.Scores.ClassementAsync(100)).Single(l => l.Pseudo == "Testeur");
        // One game with best 4242 proves the abandoned launch recorded nothing.
        Assert.Equal((4242, 1), (moi.MeilleurScore, moi.Parties));
    }

    [AvaloniaFact]
    public async Task Actualites_EpingleeEnTeteFiltreEtListeVide()
    {
        // Removes every news item of category "evenement" from the seed, leaving four items and an
        // empty "evenement" filter.
        await using var banc = await DemarrerAsync(d => d["actualites"]!.AsArray().RemoveAll(a => (string?)a!["categorie"] == "evenement"));
        var ctx = await banc.PiloteAsync();
        var page = new PageActualites(ctx);
        var liste = Controle<ListBox>(page, "Liste");

        await page.ChargerAsync();
        Assert.Equal(4, liste.ItemCount);
        // The pinned item comes first and is selected, so its title fills the detail pane.
        Assert.True(((CarteActualite)liste.SelectedItem!).Epinglee);
        Assert.Equal("Bienvenue à bord, pilotes", Texte(page, "DetailTitre"));

        // Each filter click reloads the list, so the count is awaited: "mise_a_jour" leaves two
        // items and "evenement" leaves none.
        foreach (var (categorie, nombre) in new[] { ("mise_a_jour", 2), ("evenement", 0) })
        {
            Cliquer(page.GetLogicalDescendants().OfType<RadioButton>().First(b => b.Tag as string == categorie));
            await Attendre(() => liste.ItemCount == nombre);
        }
        // An empty list shows the empty label and hides the detail panel.
        Assert.True(Controle<TextBlock>(page, "ListeVide").IsVisible);
        Assert.False(Controle<StackPanel>(page, "Detail").IsVisible);
    }

    [AvaloniaFact]
    public async Task Classement_MontreSaLigneEtSesChiffres()
    {
        await using var banc = await DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        // Two games, scoring 10000 and 20000, put the test pilot first among the seeded scores
        // with a count of 2.
        foreach (var score in new[] { 10000, 20000 })
            await ctx.Scores.EnregistrerAsync(new(score, 1, "1.2.0", DateTimeOffset.UtcNow));
        var page = new PageClassement(ctx);

        await page.ChargerAsync();

        var lignes = Controle<ItemsControl>(page, "Liste").Items.Cast<LigneRang>().ToList();
        Assert.Equal("TESTEUR (VOUS)", lignes[0].PseudoAffiche);
        // The first-place rank is painted with Palette.Or.
        Assert.Equal(Palette.Or, ((ISolidColorBrush)lignes[0].PinceauRang).Color);
        Assert.Equal(("1er", "2"), (Texte(page, "TexteRang"), Texte(page, "TexteParties")));

        // A second bench whose scores array is replaced by an empty JSON array shows the
        // empty-ranking label, a dash for the rank and 0 games.
        await using var vide = await DemarrerAsync(d => d["scores"] = new JsonArray());
        var autre = new PageClassement(await vide.PiloteAsync());
        await autre.ChargerAsync();
        Assert.True(Controle<TextBlock>(autre, "ClassementVide").IsVisible);
        Assert.Equal(("—", "0"), (Texte(autre, "TexteRang"), Texte(autre, "TexteParties")));
    }

    [AvaloniaFact]
    public async Task Profil_AfficheEtChangeLePseudo()
    {
        await using var banc = await DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        var page = new PageProfil(ctx);
        var messages = new List<(string Texte, Ton Ton)>();
        ctx.MessageAffiche += (texte, ton) => messages.Add((texte, ton));

        await page.ChargerAsync();
        // Initiale is the first letter of the pseudo.
        Assert.Equal(("TESTEUR", "pilote@comete.fr", "T"), (Texte(page, "TextePseudo"), Texte(page, "TexteEmail"), Texte(page, "Initiale")));
        Assert.StartsWith("Pilote depuis le ", Texte(page, "TexteMembre"));
        // PiloteAsync alone does not remember the session, so the profile reports it as not
        // remembered.
        Assert.StartsWith("Non mémorisée", Texte(page, "TexteSession"));

        var saisie = Controle<TextBox>(page, "SaisiePseudo");
        var enregistrer = Bouton(page, "ENREGISTRER");
        // Three saves (empty, "x!", "Capitaine") yield only two messages, an error then the
        // success, so one of the two rejected inputs shows no message.
        Cliquer(enregistrer);
        saisie.Text = "x!";
        Cliquer(enregistrer);
        saisie.Text = "Capitaine";
        Cliquer(enregistrer);
        await Attendre(() => messages.Count == 2);

        Assert.Equal(Ton.Erreur, messages[0].Ton);
        Assert.Equal(("Vous vous appelez désormais Capitaine.", Ton.Succes), messages[1]);
        Assert.Equal("Capitaine", (await ctx.Profils.MonProfilAsync()).Pseudo);
    }

    [AvaloniaFact]
    public async Task PageInstallation_EtatVersionsVerificationEtPreferences()
    {
        await using var banc = await DemarrerAsync();
        var ctx = await banc.PiloteAsync();
        var versions = await ctx.MiseAJour.VersionsAsync();
        // Installing the older 1.1.0 leaves 1.2.0 available, so the list has both an installed row
        // and an installable one.
        await ctx.InstallerAsync(versions.Single(v => v.Numero == "1.1.0"));
        var questions = new List<Question>();
        // Every question is recorded and answered with its own Danger flag, so dangerous questions
        // are accepted and the others declined.
        ctx.Demander = q => { questions.Add(q); return Task.FromResult(q.Danger); };
        var page = new PageInstallation(ctx);

        await page.ChargerAsync();
        Assert.Equal(("COMÈTE 1.1.0", "INSTALLATION COMPLÈTE"), (Texte(page, "TexteVersion"), Texte(page, "TexteEtat")));
        var lignes = Controle<ItemsControl>(page, "ListeVersions").Items.Cast<LigneVersion>().ToList();
        // Versions are listed newest first.
        Assert.Equal(new[] { "1.2.0", "1.1.0", "1.0.0" }, lignes.Select(l => l.Numero));
        Assert.True(lignes[0].EstLaDerniere && !lignes[0].EstInstallee && lignes[0].PeutInstaller);
        // The installed 1.1.0 cannot be reinstalled; it is also the row marked Obligatoire.
        Assert.True(lignes[1].EstInstallee && !lignes[1].PeutInstaller && lignes[1].Obligatoire);

        // Une installation incomplète propose la réparation de la version installée.
        File.Delete(Path.Combine(banc.DossierJeu, "Comete.dll"));
        await page.ChargerAsync();
        Assert.StartsWith("INSTALLATION INCOMPLÈTE", Texte(page, "TexteEtat"));
        // The repair question is not dangerous, so the recorder declines it and nothing is
        // repaired.
        Cliquer(Controle<Button>(page, "BoutonVerifier"));
        await Attendre(() => questions.Count == 1);
        Assert.Equal("Réparer", questions[0].Oui);
        Assert.Contains("1.1.0", questions[0].Texte);

        // The uninstall question is dangerous, so it is accepted and the whole game folder is
        // removed.
        Cliquer(Controle<Button>(page, "BoutonDesinstaller"));
        await Attendre(() => !Directory.Exists(banc.DossierJeu));
        Assert.True(questions[1].Danger);

        var animations = Controle<CheckBox>(page, "CaseAnimations");
        // FondEspace.AnimationsActivees is static, so it is switched off and then back on, leaving
        // it enabled for later facts.
        animations.IsChecked = false;
        Cliquer(animations);
        Assert.False(FondEspace.AnimationsActivees);
        animations.IsChecked = true;
        Cliquer(animations);
        Assert.True(FondEspace.AnimationsActivees);

        var souvenir = Controle<CheckBox>(page, "CaseSeSouvenir");
        // Ticking the remember box writes the session file for the signed-in pilot.
        souvenir.IsChecked = true;
        Cliquer(souvenir);
        Assert.True(File.Exists(ServiceAuth.FichierSession));
    }

    [AvaloniaFact]
    public async Task Annonce_DiffuseeAfficheeDansLeBandeauPuisFermee()
    {
        await using var banc = await DemarrerAsync();
        var fenetre = banc.Fenetre();
        var bandeau = Controle<Border>(fenetre, "BandeauAnnonce");
        // Posts straight to the bench server's broadcast endpoint, sending CleAnon in the apikey
        // header.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("apikey", CleAnon);

        // L'abonnement du launcher se fait au démarrage : on diffuse jusqu'à ce qu'il l'entende.
        await Attendre(() =>
        {
            // Attendre takes a synchronous predicate, so the post is blocked on with Wait; it is
            // re-sent on each poll until the banner shows.
            if (!bandeau.IsVisible)
                http.PostAsJsonAsync(banc.Url + "/realtime/v1/api/broadcast", new
                {
                    messages = new[] { new { topic = "annonces", @event = "annonce", payload = new { message = "Tempête en approche !" } } },
                }).Wait();
            return bandeau.IsVisible;
        });

        Assert.Equal("Tempête en approche !", Texte(fenetre, "TexteAnnonce"));
        // Single fails unless the banner holds exactly one button, which closes it.
        Cliquer(bandeau.GetLogicalDescendants().OfType<Button>().Single());
        Assert.False(bandeau.IsVisible);
    }

    [AvaloniaFact]
    public async Task QuestionEtMessages_EchapDeclinePuisInstallationAnnoncee()
    {
        await using var banc = await DemarrerAsync();
        var fenetre = await FenetreConnecteeAsync(banc);
        var voile = Controle<Panel>(fenetre, "Voile");
        // The title is ACCUEIL at this point, so the current page is the home page.
        var page = (Control)Controle<ContentControl>(fenetre, "Contenu").Content!;
        await Attendre(() => Texte(page, "TexteBouton") == "INSTALLER");

        Cliquer(Controle<Button>(page, "BoutonPrincipal"));
        await Attendre(() => voile.IsVisible);
        Assert.Equal(("INSTALLER COMÈTE 1.2.0 ?", "NOUVEAUTÉS"), (Texte(fenetre, "TitreQuestion"), Texte(fenetre, "TitreEncadre")));
        // Escape closes the veil without answering, which declines the installation.
        fenetre.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(voile.IsVisible);

        Cliquer(Controle<Button>(page, "BoutonPrincipal"));
        await Attendre(() => voile.IsVisible);
        // Accepting starts the installation, announced by a notification in the message stack.
        Cliquer(Controle<Button>(fenetre, "BoutonOui"));

        var pile = Controle<ItemsControl>(fenetre, "PileMessages");
        await Attendre(() => pile.Items.Cast<Notification>().Any(n => n.Texte == "Comète 1.2.0 est installé."));
        // The last notification, the installation notice, is coloured with Palette.Turquoise.
        Assert.Equal(Palette.Turquoise, ((ISolidColorBrush)pile.Items.Cast<Notification>().Last().Couleur).Color);
        await Attendre(() => Texte(page, "TexteBouton") == "JOUER");
    }

    // ------------------------------------------------------------------ règles

    [AvaloniaFact]
    public async Task StatutServeur_MaintenanceEtServeurInjoignable()
    {
        // Replaces the first status row with a maintenance row that has zero players.
        await using (var banc = await DemarrerAsync(d => d["statut_serveur"]![0]!.AsObject()
                         .ReplaceWith(new JsonObject { ["etat"] = "maintenance", ["message"] = "Moteurs en révision", ["joueurs_en_ligne"] = 0, ["mis_a_jour_le"] = "2026-12-15T06:00:00+00:00" })))
        {
            var fenetre = banc.Fenetre();
            // Waits until the placeholder text has been replaced by a real status.
            await Attendre(() => Texte(fenetre, "TexteStatut") != "CONNEXION AU SERVEUR…");
            // The message is upper-cased and appended to MAINTENANCE after a dash.
            Assert.Equal("MAINTENANCE — MOTEURS EN RÉVISION", Texte(fenetre, "TexteStatut"));
            Assert.Equal(Palette.Or, ((ISolidColorBrush)Controle<Avalonia.Controls.Shapes.Ellipse>(fenetre, "PointStatut").Fill!).Color);
        }

        // The bench is disposed before the window opens, so its server can no longer be reached
        // and the status settles on SERVEUR INJOIGNABLE.
        var eteint = await DemarrerAsync();
        await eteint.DisposeAsync();
        var seule = eteint.Fenetre();
        await Attendre(() => Texte(seule, "TexteStatut") == "SERVEUR INJOIGNABLE");
    }

    [AvaloniaFact]
    public void Accueil_ChoisitLActionSelonLesVersions()
    {
        // AfficherVersions is called directly on a preview context, so each case is checked
        // without loading anything.
        var page = new PageAccueil(Contexte.PourApercu());
        var v120 = new Modeles.VersionJeu(3, "1.2.0", "c.zip", 1, "", "", false, DateTimeOffset.Now);
        // Applies one case (latest version, installed number or null, complete flag) and returns
        // the main button's text.
        string Action(Modeles.VersionJeu? derniere, string? installee, bool complete)
        {
            page.AfficherVersions(derniere, installee is null ? null : Modeles.NumeroVersion.Parse(installee), complete);
            return Texte(page, "TexteBouton");
        }

        // With no latest version and nothing installed, the button reads INDISPONIBLE and is
        // disabled.
        Assert.Equal("INDISPONIBLE", Action(null, null, false));
        Assert.False(Controle<Button>(page, "BoutonPrincipal").IsEnabled);
        Assert.Equal("JOUER", Action(null, "1.0.0", true));
        Assert.Equal("INSTALLER", Action(v120, null, false));
        // An older, incomplete install offers METTRE À JOUR together with the play-anyway button;
        // making the update mandatory hides that button.
        Assert.Equal("METTRE À JOUR", Action(v120, "1.1.0", false));
        Assert.True(Controle<Button>(page, "BoutonJouerQuandMeme").IsVisible);
        Assert.Equal("METTRE À JOUR", Action(v120 with { Obligatoire = true }, "1.1.0", true));
        Assert.False(Controle<Button>(page, "BoutonJouerQuandMeme").IsVisible);
        // The same version installed but incomplete offers RÉPARER; complete, whether equal or
        // newer, offers JOUER.
        Assert.Equal("RÉPARER", Action(v120, "1.2.0", false));
        Assert.Equal("JOUER", Action(v120, "1.2.0", true));
        Assert.Equal("JOUER", Action(v120, "1.3.0", true));
        Assert.True(Controle<Border>(page, "PastilleDisponible").IsVisible);
    }

    [AvaloniaFact]
    public async Task EcranConnexion_VerifieLesChampsEtTraduitLesRefus()
    {
        await using var banc = await DemarrerAsync();
        await banc.PiloteAsync();
        // A fresh Contexte on the bench config runs the login screen alone; Connecte records
        // success and returns a completed task.
        var ecran = new EcranConnexion(new Contexte(banc.Config));
        var (email, motDePasse, pseudo) = (Controle<TextBox>(ecran, "SaisieEmail"), Controle<TextBox>(ecran, "SaisieMotDePasse"), Controle<TextBox>(ecran, "SaisiePseudo"));
        var connecte = false;
        ecran.Connecte += () => { connecte = true; return Task.CompletedTask; };

        // Picks the tab from whether a pseudo is given, fills the fields, clears the error and
        // then waits for either an error or a successful connection.
        async Task<string> Valider(string courriel, string mot, string? surnom = null)
        {
            var inscription = Controle<RadioButton>(ecran, "OngletInscription");
            inscription.IsChecked = surnom is not null;
            Controle<RadioButton>(ecran, "OngletConnexion").IsChecked = surnom is null;
            (email.Text, motDePasse.Text, pseudo.Text) = (courriel, mot, surnom);
            var erreur = Controle<TextBlock>(ecran, "TexteErreur");
            erreur.Text = "";
            Cliquer(Controle<Button>(ecran, "BoutonValider"));
            await Attendre(() => erreur.Text != "" || connecte);
            return erreur.Text!;
        }

        // Whitespace-only or missing fields are rejected first; "ab" is shorter than the pseudo
        // rule's three characters. The last three cases are refusals: the email already
        // registered, then a short password, then a malformed address, each translated into
        // French.
        Assert.Equal("Renseignez votre courriel et votre mot de passe.", await Valider("pilote@comete.fr", ""));
        Assert.Equal("Renseignez votre courriel et votre mot de passe.", await Valider("  ", "motdepasse"));
        Assert.Equal("Pseudo : 3 à 20 caractères, lettres, chiffres, « - » ou « _ ».", await Valider("a@b.fr", "motdepasse", "ab"));
        Assert.Equal("Un compte existe déjà avec ce courriel.", await Valider("pilote@comete.fr", "motdepasse", "Autre"));
        Assert.Equal("Mot de passe trop court : 6 caractères au moins.", await Valider("neuf@comete.fr", "court", "Autre"));
        Assert.Equal("Cette adresse de courriel n'est pas valide.", await Valider("pas-un-courriel", "motdepasse", "Autre"));
        // No case may connect, not even the sign-ups that pass the local checks.
        Assert.False(connecte);
    }
}
