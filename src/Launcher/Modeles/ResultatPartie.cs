namespace Launcher.Modeles;

/// <summary>
/// Résultat agrégé des parties d'un joueur, transmis au serveur.
/// </summary>
/// <param name="Score">Somme des scores obtenus par le joueur.</param>
/// <param name="Parties">Nombre total de parties jouées.</param>
/// <param name="Version">Version du jeu au moment où les parties ont eu lieu.</param>
/// <param name="TermineeLe">Date de fin.</param>
public sealed record ResultatPartie(
    int Score,
    int Parties,
    string Version,
    DateTimeOffset TermineeLe);
