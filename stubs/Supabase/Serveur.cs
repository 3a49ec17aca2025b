// Stand-in du backend Supabase du launcher, qu'on ne peut pas avoir sur ce poste. Il répond aux
// seuls appels que fait Launcher.Services : REST (rest/v1, à la PostgREST), Auth (auth/v1),
// Storage (storage/v1) et Realtime (realtime/v1). Son état vit en mémoire, chargé au démarrage
// depuis le fichier de données ; les archives du jeu sont faites de la sortie du stand-in du jeu.
// Réglages (appsettings.json, ou la ligne de commande : --DureeJeton 20) : Urls, CleAnon,
// SecretJetons, DureeJeton (secondes), Donnees, DossierJeu (vide : le dossier du serveur).
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Supabase;

public static class Serveur
{
    public static WebApplication Construire(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        }).Build();
        var bd = new Base(app.Configuration);

        app.UseWebSockets();
        // Toute requête porte la clé anon (en en-tête, ou dans l'adresse pour le WebSocket),
        // sauf la lecture d'un objet public.
        app.Use(async (http, suite) =>
        {
            var cle = http.Request.Headers["apikey"].FirstOrDefault() ?? http.Request.Query["apikey"].FirstOrDefault();
            // Only the anon key passes this check; Supabase also accepts the project's other API
            // keys, such as the service role key, which this stub refuses with 401.
            if (cle != bd.CleAnon && !http.Request.Path.StartsWithSegments("/storage/v1/object/public"))
                await Base.Erreur(401, "Invalid API key").ExecuteAsync(http);
            else
                await suite(http);
        });

        // Comme Supabase Auth, signup et token ne lisent pas le Bearer : la clé anon et le corps suffisent.
        app.MapPost("/auth/v1/signup", (JsonObject corps) => bd.Pour(null, _ => bd.Inscrire(corps)));
        // Any grant_type other than refresh_token is handled as a password login here, whereas
        // Supabase Auth rejects a grant type it does not support.
        app.MapPost("/auth/v1/token", (string grant_type, JsonObject corps) =>
            bd.Pour(null, _ => grant_type == "refresh_token" ? bd.Rafraichir(corps) : bd.Connecter(corps)));

        app.MapGet("/rest/v1/{table}", (HttpRequest r, string table) => bd.Pour(r, _ => bd.Lire(table, r.Query)));
        app.MapPatch("/rest/v1/{table}", (HttpRequest r, string table, JsonObject corps) =>
            bd.Pour(r, id => bd.Modifier(table, r, corps, id!.Value), connexionRequise: true));
        app.MapPost("/rest/v1/{table}", (HttpRequest r, string table, JsonObject corps) =>
            bd.Pour(r, id => bd.Inserer(table, corps, id!.Value), connexionRequise: true));

        app.MapGet("/storage/v1/object/authenticated/{seau}/{**chemin}", (HttpRequest r, string seau, string chemin) =>
            bd.Pour(r, _ => bd.Objet(seau, chemin), connexionRequise: true));
        app.MapGet("/storage/v1/object/public/{seau}/{**chemin}", (string seau, string chemin) =>
            seau == "avatars" ? bd.Objet(seau, chemin) : Base.Erreur(404, "Bucket not found"));
        app.MapPost("/storage/v1/object/{seau}/{**chemin}", async (HttpRequest r, string seau, string chemin) =>
        {
            using var tampon = new MemoryStream();
            await r.Body.CopyToAsync(tampon);
            return bd.Pour(r, id => bd.Deposer(seau, chemin, tampon.ToArray(), r.ContentType ?? "application/octet-stream",
                r.Headers["x-upsert"] == "true", id!.Value), connexionRequise: true);
        });

        app.Map("/realtime/v1/websocket", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) return Base.Erreur(400, "WebSocket attendu");
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await bd.EcouterAsync(socket, http.RequestAborted);
            return Results.Empty;
        });
        app.MapPost("/realtime/v1/api/broadcast", async (JsonObject corps) =>
        {
            await bd.DiffuserAsync(corps);
            return Results.Accepted();
        });

        return app;
    }
}

/// <summary>Les données en mémoire et ce qu'en font les points d'entrée.</summary>
public sealed class Base
{
    private sealed record Compte(Guid Id, string Email, string MotDePasse);

    private sealed record Abonne(WebSocket Socket, ConcurrentDictionary<string, bool> Sujets, SemaphoreSlim Envoi);

    private readonly object _verrou = new();
    private readonly Dictionary<string, List<JsonObject>> _tables;
    private readonly List<Compte> _comptes = [];
    private readonly Dictionary<string, Guid> _rafraichissements = [];
    private readonly Dictionary<string, (byte[] Octets, string Type)> _objets = [];
    private readonly ConcurrentDictionary<Abonne, bool> _abonnes = new();
    private readonly byte[] _secret;
    private readonly int _duree;

    public string CleAnon { get; }

    public Base(IConfiguration conf)
    {
        CleAnon = conf["CleAnon"]!;
        _secret = Encoding.UTF8.GetBytes(conf["SecretJetons"]!);
        _duree = int.Parse(conf["DureeJeton"] ?? "3600", CultureInfo.InvariantCulture);
        var donnees = Path.Combine(AppContext.BaseDirectory, conf["Donnees"]!);
        _tables = JsonSerializer.Deserialize<Dictionary<string, List<JsonObject>>>(File.ReadAllText(donnees))!;

        // Chaque version publiée est une vraie archive du jeu ; sa taille et son empreinte en sont tirées.
        var dossierJeu = string.IsNullOrEmpty(conf["DossierJeu"]) ? AppContext.BaseDirectory : conf["DossierJeu"]!;
        var fichiersJeu = Directory.GetFiles(dossierJeu, "Comete.*");
        foreach (var version in Table("versions"))
        {
            var archive = Archiver(fichiersJeu, Texte(version["numero"]));
            version["taille"] = archive.Length;
            version["sha256"] = Convert.ToHexStringLower(SHA256.HashData(archive));
            _objets["jeu/" + Texte(version["fichier"])] = (archive, "application/zip");
        }
    }

    private static byte[] Archiver(string[] fichiers, string numero)
    {
        using var flux = new MemoryStream();
        using (var zip = new ZipArchive(flux, ZipArchiveMode.Create))
        {
            foreach (var fichier in fichiers) zip.CreateEntryFromFile(fichier, Path.GetFileName(fichier));
            using var lisezmoi = new StreamWriter(zip.CreateEntry("LISEZMOI.txt").Open());
            lisezmoi.Write($"Comète {numero}");
        }
        return flux.ToArray();
    }

    public static IResult Erreur(int code, string message) => Results.Json(new { message }, statusCode: code);

    private List<JsonObject> Table(string nom) => _tables.TryGetValue(nom, out var t) ? t : _tables[nom] = [];

    private static string Texte(JsonNode? n) =>
        n is null ? "null" : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();

    /// <summary>
    /// Reconnaît l'utilisateur au jeton du Bearer (la clé anon, ou sans requête : personne), puis
    /// sert la requête sous le verrou des données.
    /// </summary>
    public IResult Pour(HttpRequest? requete, Func<Guid?, IResult> suite, bool connexionRequise = false)
    {
        var entete = requete?.Headers.Authorization.ToString() ?? "";
        var jeton = entete.StartsWith("Bearer ") ? entete[7..] : "";
        Guid? id = null;
        if (jeton != "" && jeton != CleAnon)
        {
            var refus = LireJeton(jeton, out var sub);
            if (refus is not null) return Erreur(401, refus);
            id = sub;
        }
        if (connexionRequise && id is null) return Erreur(401, "Connexion requise.");
        lock (_verrou) return suite(id);
    }

    // ---------------------------------------------------------------- Auth

    private string? LireJeton(string jeton, out Guid sub)
    {
        sub = Guid.Empty;
        var parties = jeton.Split('.');
        if (parties.Length != 3) return "invalid JWT";
        var attendue = HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(parties[0] + "." + parties[1]));
        if (!Base64Url.IsValid(parties[2]) ||
            !CryptographicOperations.FixedTimeEquals(attendue, Base64Url.DecodeFromChars(parties[2])))
            return "invalid JWT: signature is invalid";
        var charge = JsonNode.Parse(Base64Url.DecodeFromChars(parties[1]))!;
        if ((long)charge["exp"]! <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return "JWT expired";
        sub = Guid.Parse((string)charge["sub"]!);
        return null;
    }

    private JsonObject Session(Compte compte)
    {
        var maintenant = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var expiration = maintenant + _duree;
        string b64(object o) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(o));
        var signe = b64(new { alg = "HS256", typ = "JWT" }) + "." + b64(new
        {
            sub = compte.Id, email = compte.Email, aud = "authenticated", role = "authenticated",
            iat = maintenant, exp = expiration,
        });
        var signature = Base64Url.EncodeToString(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(signe)));
        var rafraichissement = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        _rafraichissements[rafraichissement] = compte.Id;
        return new JsonObject
        {
            ["access_token"] = signe + "." + signature,
            ["token_type"] = "bearer",
            ["expires_in"] = _duree,
            ["expires_at"] = expiration,
            ["refresh_token"] = rafraichissement,
            ["user"] = new JsonObject { ["id"] = compte.Id, ["email"] = compte.Email },
        };
    }

    public IResult Inscrire(JsonObject corps)
    {
        var email = ((string?)corps["email"] ?? "").Trim().ToLowerInvariant();
        var motDePasse = (string?)corps["password"] ?? "";
        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Erreur(400, "Invalid email address");
        if (motDePasse.Length < 6) return Erreur(422, "Password should be at least 6 characters.");
        if (_comptes.Any(c => c.Email == email)) return Erreur(422, "User already registered");

        var compte = new Compte(Guid.NewGuid(), email, motDePasse);
        _comptes.Add(compte);
        Table("profils").Add(new JsonObject
        {
            ["id"] = compte.Id.ToString(),
            ["pseudo"] = (string?)corps["data"]?["pseudo"] ?? email.Split('@')[0],
            ["avatar_url"] = null,
            ["cree_le"] = DateTimeOffset.UtcNow.ToString("o"),
        });
        return Results.Json(Session(compte));
    }

    public IResult Connecter(JsonObject corps)
    {
        var email = ((string?)corps["email"] ?? "").Trim().ToLowerInvariant();
        var compte = _comptes.FirstOrDefault(c => c.Email == email && c.MotDePasse == (string?)corps["password"]);
        return compte is null ? Erreur(400, "Invalid login credentials") : Results.Json(Session(compte));
    }

    public IResult Rafraichir(JsonObject corps)
    {
        // Un jeton de rafraîchissement ne sert qu'une fois.
        var jeton = (string?)corps["refresh_token"] ?? "";
        if (!_rafraichissements.Remove(jeton, out var id))
            return Erreur(400, "Invalid Refresh Token: Refresh Token Not Found");
        return Results.Json(Session(_comptes.Single(c => c.Id == id)));
    }

    // ---------------------------------------------------------------- REST

    /// <summary>La vue classement : une ligne par joueur qui a un score, le meilleur d'abord.</summary>
    private IEnumerable<JsonObject> Classement() =>
        from s in Table("scores")
        group s by Texte(s["auteur"]) into g
        let profil = Table("profils").FirstOrDefault(p => Texte(p["id"]) == g.Key)
        where profil is not null
        let meilleur = g.Max(s => (int)s["score"]!)
        orderby meilleur descending
        select new JsonObject { ["pseudo"] = Texte(profil["pseudo"]), ["meilleur_score"] = meilleur, ["parties"] = g.Count() };

    private static IEnumerable<JsonObject> Filtrer(IEnumerable<JsonObject> lignes, IQueryCollection requete)
    {
        // Only eq. filters are applied. Any other PostgREST operator (gt, lt, in, like…) is
        // silently ignored here, so the query returns unfiltered rows where PostgREST would filter
        // them.
        foreach (var (colonne, valeur) in requete)
            if (colonne is not ("select" or "order" or "limit") && valeur.ToString().StartsWith("eq."))
                lignes = lignes.Where(l => Texte(l[colonne]) == valeur.ToString()[3..]).ToList();
        return lignes;
    }

    private static int Comparer(JsonNode? a, JsonNode? b) =>
        a?.GetValueKind() == JsonValueKind.Number && b?.GetValueKind() == JsonValueKind.Number
            ? double.Parse(Texte(a), CultureInfo.InvariantCulture).CompareTo(double.Parse(Texte(b), CultureInfo.InvariantCulture))
            : string.CompareOrdinal(Texte(a), Texte(b));

    public IResult Lire(string table, IQueryCollection requete)
    {
        if (table != "classement" && !_tables.ContainsKey(table))
            return Erreur(404, $"relation \"public.{table}\" does not exist");
        var lignes = Filtrer(table == "classement" ? Classement().ToList() : Table(table), requete);

        if (requete["order"].ToString() is { Length: > 0 } ordre)
        {
            IOrderedEnumerable<JsonObject>? trie = null;
            var comparateur = Comparer<JsonNode?>.Create(Comparer);
            foreach (var cle in ordre.Split(','))
            {
                var (colonne, sens) = (cle.Split('.')[0], cle.EndsWith(".desc"));
                trie = trie is null
                    ? sens ? lignes.OrderByDescending(l => l[colonne], comparateur) : lignes.OrderBy(l => l[colonne], comparateur)
                    : sens ? trie.ThenByDescending(l => l[colonne], comparateur) : trie.ThenBy(l => l[colonne], comparateur);
            }
            lignes = trie!;
        }
        // Only limit is read. offset and Range headers are ignored, unlike PostgREST.
        if (int.TryParse(requete["limit"], out var limite)) lignes = lignes.Take(limite);

        // Only plain column names are understood. A column that does not exist comes back as null
        // here, while PostgREST answers 400. Renaming, casts and embedded resources in select are
        // not supported.
        var colonnes = requete["select"].ToString() is { Length: > 0 } s && s != "*" ? s.Split(',') : null;
        return Results.Json(new JsonArray(lignes.Select(l => colonnes is null
            ? l.DeepClone()
            : new JsonObject(colonnes.Select(c => KeyValuePair.Create(c, l[c]?.DeepClone())))).ToArray()));
    }

    /// <summary>Seule la ligne de profils de l'utilisateur lui-même se modifie, et seulement pseudo et avatar_url.</summary>
    public IResult Modifier(string table, HttpRequest requete, JsonObject corps, Guid id)
    {
        if (table != "profils") return Erreur(403, $"permission denied for table {table}");
        var lignes = Filtrer(Table(table), requete.Query).Where(l => Texte(l["id"]) == id.ToString()).ToList();
        foreach (var ligne in lignes)
            foreach (var colonne in new[] { "pseudo", "avatar_url" })
                if (corps.ContainsKey(colonne)) ligne[colonne] = corps[colonne]?.DeepClone();
        return requete.Headers["Prefer"].ToString().Contains("return=representation")
            ? Results.Json(new JsonArray(lignes.Select(l => l.DeepClone()).ToArray()))
            : Results.NoContent();
    }

    /// <summary>Seuls les scores s'ajoutent ; leur auteur est l'utilisateur du jeton, quoi que dise le corps.</summary>
    public IResult Inserer(string table, JsonObject corps, Guid id)
    {
        if (table != "scores") return Erreur(403, $"permission denied for table {table}");
        var scores = Table("scores");
        var ligne = new JsonObject
        {
            ["id"] = scores.Count == 0 ? 1 : scores.Max(s => (long)s["id"]!) + 1,
            ["auteur"] = id.ToString(),
            ["score"] = corps["score"]?.DeepClone(),
            ["version"] = corps["version"]?.DeepClone(),
            ["cree_le"] = DateTimeOffset.UtcNow.ToString("o"),
        };
        scores.Add(ligne);
        // The inserted row is always returned with 201, whatever the Prefer header says. PostgREST
        // returns an empty body unless return=representation is asked for.
        return Results.Json(new JsonArray(ligne.DeepClone()), statusCode: 201);
    }

    // ---------------------------------------------------------------- Storage

    public IResult Objet(string seau, string chemin) =>
        _objets.TryGetValue(seau + "/" + chemin, out var objet)
            ? Results.Bytes(objet.Octets, objet.Type)
            : Erreur(404, "Object not found");

    /// <summary>Un avatar se dépose sous l'identifiant de son auteur ; x-upsert remplace l'existant.</summary>
    public IResult Deposer(string seau, string chemin, byte[] octets, string type, bool remplacer, Guid id)
    {
        if (seau != "avatars" || chemin.Split('/')[0] != id.ToString())
            return Erreur(403, "new row violates row-level security policy");
        var cle = seau + "/" + chemin;
        if (_objets.ContainsKey(cle) && !remplacer) return Erreur(409, "The resource already exists");
        _objets[cle] = (octets, type);
        return Results.Json(new { Key = cle });
    }

    // ---------------------------------------------------------------- Realtime

    /// <summary>Messages Phoenix v1 : { topic, event, payload, ref }.</summary>
    public async Task EcouterAsync(WebSocket socket, CancellationToken arret)
    {
        var abonne = new Abonne(socket, new(), new SemaphoreSlim(1));
        _abonnes[abonne] = true;
        var tampon = new byte[16 * 1024];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var recu = await socket.ReceiveAsync(tampon, arret);
                if (recu.MessageType == WebSocketMessageType.Close) break;
                message.Write(tampon, 0, recu.Count);
                if (!recu.EndOfMessage) continue;

                var noeud = JsonNode.Parse(message.ToArray())!;
                message.SetLength(0);
                var sujet = (string?)noeud["topic"] ?? "";
                var evenement = (string?)noeud["event"];
                // phx_leave is not handled, so a topic stays subscribed until the socket closes.
                // Supabase Realtime drops it on leave. The join reply also always carries an empty
                // response.
                if (evenement == "phx_join") abonne.Sujets[sujet] = true;
                if (evenement is "phx_join" or "heartbeat")
                    await EnvoyerAsync(abonne, new JsonObject
                    {
                        ["topic"] = sujet,
                        ["event"] = "phx_reply",
                        ["payload"] = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject() },
                        ["ref"] = noeud["ref"]?.DeepClone(),
                    });
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "fin", CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException) { }
        finally { _abonnes.TryRemove(abonne, out _); }
    }

    private static async Task EnvoyerAsync(Abonne abonne, JsonObject message)
    {
        await abonne.Envoi.WaitAsync();
        try { await abonne.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { abonne.Envoi.Release(); }
    }

    /// <summary>Envoie chaque message à tous les sockets abonnés à realtime:&lt;topic&gt;.</summary>
    public async Task DiffuserAsync(JsonObject corps)
    {
        foreach (var message in corps["messages"]?.AsArray() ?? [])
        {
            var sujet = "realtime:" + (string?)message!["topic"];
            var diffusion = new JsonObject
            {
                ["topic"] = sujet,
                ["event"] = "broadcast",
                ["payload"] = new JsonObject { ["event"] = message["event"]?.DeepClone(), ["payload"] = message["payload"]?.DeepClone() },
            };
            foreach (var abonne in _abonnes.Keys.Where(a => a.Sujets.ContainsKey(sujet)))
                await EnvoyerAsync(abonne, diffusion);
        }
    }
}
