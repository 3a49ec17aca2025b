namespace Launcher.Modeles;

/// <summary>Utilisateur tel que renvoyé par Supabase Auth (champ "user" de la réponse de session).</summary>
public sealed record Utilisateur(Guid Id, string Email);

/// <summary>
/// Session Supabase Auth.
/// </summary>
public sealed record Session(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    long ExpiresAt,
    Utilisateur User)
{
    /// <summary>Instant d'expiration du jeton d'accès.</summary>
    public DateTimeOffset Expiration => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt);

    /// <summary>Le jeton d'accès est-il expiré (marge de 30 secondes) ?</summary>
    public bool EstExpiree => DateTimeOffset.UtcNow >= Expiration.AddSeconds(-30);
}
