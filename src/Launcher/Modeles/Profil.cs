namespace Launcher.Modeles;

/// <summary>Une ligne de public.profils.</summary>
public sealed record Profil(Guid Id, string Pseudo, string? AvatarUrl, DateTimeOffset CreeLe);
