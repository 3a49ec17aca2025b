using System.Diagnostics;
using System.Text.Json;
using Launcher.Modeles;

namespace Launcher.Services;

public sealed class ServiceJeu
{
    private readonly string _dossierJeu;

    public ServiceJeu(Configuration config) => _dossierJeu = config.DossierJeuComplet;

    /// <summary>
    /// Lance le client, attend sa fin, puis lit le bilan qu'il a écrit.
    /// Null si la partie a été quittée avant la fin.
    /// </summary>
    public async Task<ResultatPartie?> LancerAsync(params string[] arguments)
    {
        var dll = Path.Combine(_dossierJeu, "Comete.dll");
        if (!File.Exists(dll))
            throw new FileNotFoundException("Le jeu n'est pas installé.", dll);

        var resultat = Path.Combine(_dossierJeu, "derniere-partie.json");
        // The start time is taken before launch. A result file older than this belongs to an
        // earlier game.
        var debut = DateTime.Now;

        // `dotnet` plutôt qu'un binaire : le jeu tourne sur le runtime partagé.
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = _dossierJeu,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument verbatim, so paths with spaces need no quoting.
        info.ArgumentList.Add(dll);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        using var processus = Process.Start(info) ?? throw new InvalidOperationException("Impossible de lancer le jeu.");
        // There is no cancellation: this waits for however long the game runs.
        await processus.WaitForExitAsync();

        if (!File.Exists(resultat) || File.GetLastWriteTime(resultat) < debut)
            return null; // partie quittée sans aller au bout

        // A file containing literal null yields null, the same as an abandoned game.
        return JsonSerializer.Deserialize<ResultatPartie>(
            await File.ReadAllTextAsync(resultat), ClientSupabase.Json);
    }
}
