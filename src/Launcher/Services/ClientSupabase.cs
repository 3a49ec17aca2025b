/*
 * Sends every request through one HttpClient aimed at the Supabase project URL. Each request
 * carries the anon key as `apikey` and a Bearer token, which is the user's token when one is set
 * and the anon key otherwise. LireAsync and EnvoyerAsync send the request, check its status, then
 * parse the JSON body with snake_case names. EnvoyerSansLireAsync returns the checked response
 * unread, so the caller can stream the body and must dispose it. VerifierAsync turns any
 * non-success status into ErreurApi.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ClientSupabase
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    private readonly string _cleAnon;

    public ClientSupabase(Configuration config, HttpClient? http = null)
    {
        _cleAnon = config.CleAnon;
        _http = http ?? new HttpClient();
        _http.BaseAddress = new Uri(config.SupabaseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.Add("apikey", _cleAnon);
    }

    /// <summary>Jeton de l'utilisateur connecté ; la clé anon sinon.</summary>
    public string? JetonAcces { get; set; }

    public string UrlPublique => _http.BaseAddress!.ToString();

    /// <summary>
    /// JetonAcces is read when the request is built, so changing the token only affects requests
    /// built afterwards.
    /// </summary>
    public HttpRequestMessage Requete(HttpMethod methode, string chemin) =>
        new(methode, chemin)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", JetonAcces ?? _cleAnon) }
        };

    public async Task<T> LireAsync<T>(string chemin, CancellationToken annulation = default)
    {
        using var requete = Requete(HttpMethod.Get, chemin);
        using var reponse = await _http.SendAsync(requete, annulation);
        await VerifierAsync(reponse, annulation);
        // A body of JSON `null` deserializes to null and becomes ErreurApi with code 0, which no
        // HTTP status uses.
        return await reponse.Content.ReadFromJsonAsync<T>(Json, annulation)
               ?? throw new ErreurApi(0, "Réponse vide du serveur.");
    }

    public async Task<T> EnvoyerAsync<T>(
        HttpMethod methode, string chemin, object corps, CancellationToken annulation = default)
    {
        using var requete = Requete(methode, chemin);
        requete.Content = JsonContent.Create(corps, options: Json);
        // PostgREST ne rend rien par défaut ; on veut la ligne créée pour l'afficher.
        requete.Headers.Add("Prefer", "return=representation");
        using var reponse = await _http.SendAsync(requete, annulation);
        await VerifierAsync(reponse, annulation);
        return await reponse.Content.ReadFromJsonAsync<T>(Json, annulation)
               ?? throw new ErreurApi(0, "Réponse vide du serveur.");
    }

    public async Task<HttpResponseMessage> EnvoyerSansLireAsync(
        HttpRequestMessage requete, CancellationToken annulation = default)
    {
        // ResponseHeadersRead returns once the headers arrive, so a large body can be streamed
        // instead of buffered.
        var reponse = await _http.SendAsync(requete, HttpCompletionOption.ResponseHeadersRead, annulation);
        try { await VerifierAsync(reponse, annulation); }
        // On failure nobody else holds the response: it is released here with its connection.
        catch { reponse.Dispose(); throw; }
        return reponse;
    }

    private static async Task VerifierAsync(HttpResponseMessage reponse, CancellationToken annulation)
    {
        if (reponse.IsSuccessStatusCode) return;

        var brut = await reponse.Content.ReadAsStringAsync(annulation);
        var message = brut;
        try
        {
            using var doc = JsonDocument.Parse(brut);
            // The fields are tried in this order and the first string one wins:
            // {"error":"a","error_description":"b"} gives "b". A non-object root or a body with
            // none of these fields keeps the raw text.
            foreach (var champ in new[] { "msg", "message", "error_description", "error" })
            {
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty(champ, out var valeur) &&
                    valeur.ValueKind == JsonValueKind.String)
                {
                    message = valeur.GetString()!;
                    break;
                }
            }
        }
        catch (JsonException) { /* corps non JSON : on garde le texte brut */ }

        throw new ErreurApi((int)reponse.StatusCode, message);
    }
}

/// <summary>
/// Code is the HTTP status, or 0 for an empty response body; Message reads like "HTTP 404 : text".
/// </summary>
public sealed class ErreurApi : Exception
{
    public int Code { get; }
    public string MessageServeur { get; }

    public ErreurApi(int code, string message) : base($"HTTP {code} : {message}")
    {
        Code = code;
        MessageServeur = message;
    }
}
