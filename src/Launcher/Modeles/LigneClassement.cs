namespace Launcher.Modeles;

/// <summary>
/// Une ligne de public.top_classement.
/// </summary>
public sealed record LigneClassement(string Pseudo, int MeilleurScore, int Parties);
