using Avalonia;
using System;

namespace Launcher.Abouti;

internal static class Program
{
    // Le point d'entrée de l'application au format desktop classique.
    [STAThread]
    public static void Main(string[] args)
    {
        // Les textes suivent la culture française, quelle que soit la langue du PC.
        try
        {
            // This is set before Avalonia starts, so threads created afterwards inherit French
            // formatting. If the culture cannot be created, the system culture stays.
            var culture = new System.Globalization.CultureInfo("fr-FR");
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (System.Globalization.CultureNotFoundException) { }

        // This call blocks until the desktop lifetime ends.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuré, sans démarrer le cycle de vie — point d'entrée des outils.

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
