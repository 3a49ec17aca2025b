namespace Launcher.Abouti;

// Le ton d'un message d'état : il décide de sa couleur et du temps qu'il reste affiché.
public enum Ton
{
    Info,
    Succes,
    Erreur,
}
