namespace Launcher.Abouti.Pages;

// Une section du launcher, affichée par FenetrePrincipale sous son titre et son sous-titre.
public interface IPage
{
    string Titre { get; }
    string SousTitre { get; }

    // Recharge la page depuis le serveur et le disque ; les pannes sont traduites par Contexte.Essayer.
    Task ChargerAsync();
}
