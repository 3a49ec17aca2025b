using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ServiceScores
{
    private readonly ClientSupabase _client;

    public ServiceScores(ClientSupabase client) => _client = client;

    /// <summary>
    /// Envoie le bilan d'une partie. L'identité est celle de la session : le serveur force
    /// l'auteur à l'utilisateur connecté.
    /// </summary>
    public async Task EnregistrerAsync(ResultatPartie resultat)
    {
        // The server replies with an array of inserted rows, which is discarded. Only score and
        // version are sent.
        await _client.EnvoyerAsync<List<object>>(HttpMethod.Post, "rest/v1/scores", new
        {
            score = resultat.Score,
            version = resultat.Version,
        });
    }

    /// <summary>
    /// No order parameter is sent, so rows arrive in whatever order classement returns them.
    /// </summary>
    public Task<List<LigneClassement>> ClassementAsync(int nombre = 10) =>
        _client.LireAsync<List<LigneClassement>>($"rest/v1/classement?select=*&limit={nombre}");
}
