namespace Launcher.Modeles;

/// <summary>Une ligne de la table public.actualites.</summary>
public sealed record Actualite(
    long Id,
    string Titre,
    string Resume,
    string Contenu,
    string Categorie,
    bool Epinglee,
    DateTimeOffset PublieeLe);
