/*
 * Reads and updates the signed-in user's row in `profils` and uploads their avatar. Every call
 * takes the user id from ServiceAuth's session, so it throws before any request when nobody is
 * signed in. Writes go through EnvoyerAsync, whose return=representation header makes the PATCH
 * return the updated rows.
 */
using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ServiceProfil
{
    private readonly ClientSupabase _client;
    private readonly ServiceAuth _auth;

    public ServiceProfil(ClientSupabase client, ServiceAuth auth)
    {
        _client = client;
        _auth = auth;
    }

    private Guid MonId => (_auth.Session
        ?? throw new InvalidOperationException("Connectez-vous d'abord.")).User.Id;

    public async Task<Profil> MonProfilAsync()
    {
        var lignes = await _client.LireAsync<List<Profil>>($"rest/v1/profils?select=*&id=eq.{MonId}");
        // Single throws if the filter returns no row or more than one.
        return lignes.Single();
    }

    public async Task<Profil> ChangerPseudoAsync(string pseudo)
    {
        var lignes = await _client.EnvoyerAsync<List<Profil>>(
            HttpMethod.Patch, $"rest/v1/profils?id=eq.{MonId}", new { pseudo });
        return lignes.Single();
    }

    /// <summary>
    /// Dépose l'image sous le préfixe de l'utilisateur et retient son adresse publique.
    /// Le nom du fichier sur Storage n'est jamais affiché tel quel : on le renomme.
    /// </summary>
    public async Task<Profil> EnvoyerAvatarAsync(string cheminImage)
    {
        var extension = Path.GetExtension(cheminImage).ToLowerInvariant();
        // The extension is lower-cased first, so ".PNG" maps to image/png; any other format throws
        // before any file read or network call.
        var type = extension switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => throw new ArgumentException("Formats acceptés : PNG, JPEG, WebP."),
        };
        var objet = $"{MonId}/avatar{extension}";

        using var requete = _client.Requete(HttpMethod.Post, "storage/v1/object/avatars/" + objet);
        // upsert : remplace l'avatar précédent sans créer d'objets orphelins.
        requete.Headers.Add("x-upsert", "true");
        requete.Content = new ByteArrayContent(await File.ReadAllBytesAsync(cheminImage));
        requete.Content.Headers.ContentType = new(type);
        // EnvoyerSansLireAsync throws on a failed upload, so the profile is patched only after the
        // file is stored.
        using var reponse = await _client.EnvoyerSansLireAsync(requete);

        // UrlPublique ends with a slash, so this yields
        // ".../storage/v1/object/public/avatars/{id}/avatar.png".
        var url = _client.UrlPublique + "storage/v1/object/public/avatars/" + objet;
        var profil = await _client.EnvoyerAsync<List<Profil>>(
            HttpMethod.Patch, $"rest/v1/profils?id=eq.{MonId}", new { avatar_url = url });
        return profil.Single();
    }
}
