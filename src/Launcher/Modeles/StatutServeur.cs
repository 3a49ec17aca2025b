namespace Launcher.Modeles;

/// <summary>
/// Une ligne de public.statut_serveur.
/// </summary>
public sealed record StatutServeur(
    string Etat,
    string? Message,
    int JoueursEnLigne,
    DateTimeOffset MisAJourLe)
{
    /// <summary>Le serveur est-il en ligne ?</summary>
    public bool EstEnLigne => Etat == "en_ligne";

    /// <summary>Libellé lisible de l'état.</summary>
    public string Libelle => Etat switch
    {
        "en_ligne" => "En ligne",
        "maintenance" => "Maintenance",
        "degrade" => "Service dégradé",
        _ => Etat
    };
}
