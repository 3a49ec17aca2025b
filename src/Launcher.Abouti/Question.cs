namespace Launcher.Abouti;

// La forme que prend une question dans l'interface : un titre, un texte, le libellé du bouton
// d'action (« Installer maintenant », « Quitter », …) et un encadré facultatif.
//
// On y passe par un type nommé plutôt que par un (string, string, string?, bool?) parce que
// l'erreur y serait silencieuse : deux libellés inversés passeraient sans broncher et la
// question serait présentée à l'envers.
public sealed record Question(
    string  Titre,
    string  Texte,
    string  Oui,            // libellé du bouton de confirmation
    string  Non  = "Annuler",
    bool    Danger = false, // Danger : le bouton « Oui » prend la couleur d'alerte
    string? Encadre = null, // ligne mise en avant dans un encadré
    string? TitreEncadre = null);
