/*
 * Reads the server status and the news through anonymous or session GET calls on PostgREST tables.
 * Each method only builds a query string and lets ClientSupabase send it and parse the result.
 */
using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ServiceActualites
{
    private readonly ClientSupabase _client;

    public ServiceActualites(ClientSupabase client) => _client = client;

    public async Task<StatutServeur> StatutAsync()
    {
        var lignes = await _client.LireAsync<List<StatutServeur>>(
            "rest/v1/statut_serveur?select=etat,message,joueurs_en_ligne,mis_a_jour_le");
        // Only the first returned row is used; an empty table is reported as a 404 ErreurApi
        // rather than null.
        return lignes.FirstOrDefault()
               ?? throw new ErreurApi(404, "Aucun statut publié par le serveur.");
    }

    public Task<List<Actualite>> DernieresAsync(int nombre = 5) =>
        _client.LireAsync<List<Actualite>>(
            $"rest/v1/actualites?select=*&order=epinglee.desc,publiee_le.desc&limit={nombre}");

    /// <summary>
    /// The category is URL-escaped because it is free text; the int `nombre` needs no escaping.
    /// </summary>
    public Task<List<Actualite>> ParCategorieAsync(string categorie, int nombre = 10) =>
        _client.LireAsync<List<Actualite>>(
            $"rest/v1/actualites?select=*&categorie=eq.{Uri.EscapeDataString(categorie)}&order=publiee_le.desc&limit={nombre}");
}
