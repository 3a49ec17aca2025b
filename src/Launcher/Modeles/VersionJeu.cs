namespace Launcher.Modeles;

/// <summary>
/// Une version du jeu telle que décrite, côté serveur, dans le document de mise
/// à jour. Immuable : on ne modifie jamais une ligne du catalogue.
/// </summary>
/// <param name="Id">Identifiant côté serveur.</param>
/// <param name="Numero">Numéro de la version, notation pointée (« 1.2.3 »).</param>
/// <param name="Fichier">Nom du fichier publié (ex. « MedecineGare-1.2.3.zip »).</param>
/// <param name="Taille">Taille en octets du fichier publié.</param>
/// <param name="Sha256">Empreinte hexadécimale (64 caractères) du fichier publié.</param>
/// <param name="Notes">Note de version libre, affichée éventuellement au joueur.</param>
/// <param name="Obligatoire">
/// Si <see langword="true"/>, le joueur ne peut pas ignorer cette version.
/// </param>
/// <param name="PublieeLe">Date de publication (côté serveur).</param>
public sealed record VersionJeu(
    long Id,
    string Numero,
    string Fichier,
    long Taille,
    string Sha256,
    string Notes,
    bool Obligatoire,
    DateTimeOffset PublieeLe)
{
    /// <summary>
    /// Version sous forme numérique. Calculée à partir de <see cref="Numero"/>.
    /// </summary>
    public NumeroVersion NumeroLu => NumeroVersion.Parse(Numero);
}
