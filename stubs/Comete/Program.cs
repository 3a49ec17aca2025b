// Stand-in du jeu Comète, qui est un autre programme : le launcher l'installe et le lance
// (`dotnet Comete.dll` dans le dossier du jeu). Il joue une manche factice et laisse son bilan
// dans derniere-partie.json, comme ServiceJeu le lit.
// COMETE_SCORE fixe le score ; COMETE_SCORE=abandon quitte sans rien écrire, comme une partie
// abandonnée avant la fin. Sans elle, le score est tiré au hasard.
using System.Text.Json;

var dossier = AppContext.BaseDirectory;
var consigne = Environment.GetEnvironmentVariable("COMETE_SCORE");
if (consigne == "abandon")
{
    Console.WriteLine("Partie abandonnée.");
    return;
}

var score = int.TryParse(consigne, out var impose) ? impose : Random.Shared.Next(100, 20000);
var fichierVersion = Path.Combine(dossier, "version.txt");
var version = File.Exists(fichierVersion) ? File.ReadAllText(fichierVersion).Trim() : "";

Console.WriteLine($"Comète {version} : la tempête est traversée, {score} points.");
File.WriteAllText(Path.Combine(dossier, "derniere-partie.json"), JsonSerializer.Serialize(new
{
    score,
    parties = 1,
    version,
    terminee_le = DateTimeOffset.UtcNow,
}));
