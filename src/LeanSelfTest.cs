using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// --lean-self-test &lt;report&gt;: runs, without a game, the self-tests whose fixtures sit beside the
/// report. The menu regression (cases.json) and the menu detector and masking check
/// (abonnement/live-registration.png) each write their own report there and throw when they fail;
/// the summary report lists the ones that ran.
/// </summary>
internal static class LeanSelfTest
{
    internal static void Run(string reportPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(reportPath))!;
        var reports = new List<string>();
        if (File.Exists(Path.Combine(directory, "cases.json")))
        {
            GameMenuRegressionSelfTest.Run(Path.Combine(directory, "game-menu-57.json"));
            reports.Add("game-menu-57.json");
        }
        if (File.Exists(Path.Combine(directory, "abonnement", "live-registration.png")))
        {
            GameMenuMaskingSelfTest.Run(Path.Combine(directory, "game-menu-53.json"));
            reports.Add("game-menu-53.json");
        }
        if (reports.Count == 0)
            throw new FileNotFoundException("Aucun jeu d’essai à côté du rapport : cases.json ou abonnement/live-registration.png.");
        File.WriteAllText(reportPath, JsonSerializer.Serialize(new { Passed = true, Reports = reports },
            new JsonSerializerOptions { WriteIndented = true }));
    }
}
