using System.Text.Json;
using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ServiceAuth
{
    private readonly ClientSupabase _client;

    public ServiceAuth(ClientSupabase client) => _client = client;

    /// <summary>Session en cours. Null tant que personne ne s'est connecté.</summary>
    public Session? Session { get; private set; }

    public bool EstConnecte => Session is not null;

    /// <summary>
    /// Crée un compte <i>et</i> l'ouvre. Supabase connecte d'office ; la session est donc
    /// valable tout de suite.
    /// </summary>
    public async Task<Session> InscrireAsync(string email, string motDePasse, string pseudo)
    {
        // The pseudo is sent inside data, the user metadata field of the Supabase signup endpoint.
        var session = await _client.EnvoyerAsync<Session>(
            HttpMethod.Post, "auth/v1/signup",
            new { email, password = motDePasse, data = new { pseudo } });
        Ouvrir(session);
        return session;
    }

    public async Task<Session> ConnecterAsync(string email, string motDePasse)
    {
        var session = await _client.EnvoyerAsync<Session>(
            HttpMethod.Post, "auth/v1/token?grant_type=password",
            new { email, password = motDePasse });
        Ouvrir(session);
        return session;
    }

    /// <summary>
    /// This replaces the in-memory session only. Persisting the new refresh token is up to the
    /// caller, as ReprendreSessionAsync does.
    /// </summary>
    public async Task<Session> RafraichirAsync(string jetonRafraichissement)
    {
        var session = await _client.EnvoyerAsync<Session>(
            HttpMethod.Post, "auth/v1/token?grant_type=refresh_token",
            new { refresh_token = jetonRafraichissement });
        Ouvrir(session);
        return session;
    }

    /// <summary>
    /// This also deletes the remembered file, so the next launch asks for the password again.
    /// </summary>
    public void Deconnecter()
    {
        Session = null;
        _client.JetonAcces = null;
        OublierSession();
    }

    /// <summary>
    /// The token is set on the shared ClientSupabase. Every service built on that client then acts
    /// as this user.
    /// </summary>
    private void Ouvrir(Session session)
    {
        Session = session;
        _client.JetonAcces = session.AccessToken;
    }

    /// <summary>
    /// Le contenu (décodé) du jeton, pour vérifier ce qu'il transporte :
    /// <c>aud: authenticated</c>, <c>sub</c>, <c>exp</c>…
    /// </summary>
    public static string LireContenuJeton(string jwt)
    {
        // The payload is the second dot-separated segment. Base64url is turned into standard
        // Base64 and padded to a multiple of 4: 22 characters get 2 '=', 24 get none. A string
        // without a dot throws IndexOutOfRangeException.
        var corps = jwt.Split('.')[1].Replace('-', '+').Replace('_', '/');
        corps = corps.PadRight(corps.Length + (4 - corps.Length % 4) % 4, '=');
        var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(corps));
        using var doc = JsonDocument.Parse(json);
        return JsonSerializer.Serialize(doc,
            new JsonSerializerOptions { WriteIndented = true });
    }

    // -------- mémoriser la connexion

    /// <summary>
    /// Seul le jeton de rafraîchissement est conservé — jamais le mot de passe.
    /// </summary>
    public static string FichierSession =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "comete-launcher", "session.json");

    public void SeSouvenir()
    {
        if (Session is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(FichierSession)!);
        // The property name RefreshToken is written with default options, not snake case.
        // ReprendreSessionAsync reads exactly that name.
        File.WriteAllText(FichierSession,
            JsonSerializer.Serialize(new { RefreshToken = Session.RefreshToken }));
        // On Unix, the mode limits the file to its owner. It is applied after the write.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(FichierSession, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    /// <summary>
    /// Rouvre la session mémorisée. À appeler au démarrage du launcher : sans cela, chaque
    /// lancement obligerait à retaper le mot de passe.
    /// </summary>
    public async Task<bool> ReprendreSessionAsync()
    {
        if (!File.Exists(FichierSession)) return false;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(FichierSession));
            // GetProperty throws KeyNotFoundException when the name is missing, which the catch
            // below handles.
            var jeton = doc.RootElement.GetProperty("RefreshToken").GetString()!;
            await RafraichirAsync(jeton);
            SeSouvenir(); // le jeton a changé : le réécrire
            return true;
        }
        catch (Exception e) when (e is ErreurApi or JsonException or KeyNotFoundException)
        {
            // Jeton expiré ou illisible : mieux vaut l'oublier que rester bloqué.
            OublierSession();
            return false;
        }
    }

    /// <summary>
    /// This only deletes the file. An open in-memory session is untouched.
    /// </summary>
    public static void OublierSession()
    {
        if (File.Exists(FichierSession)) File.Delete(FichierSession);
    }
}
