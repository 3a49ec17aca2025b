/*
 * Loads the app's XAML markup, then opens FenetrePrincipale as the main window once Avalonia
 * finishes initializing.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Launcher.Abouti;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, no main window is set.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new FenetrePrincipale();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
