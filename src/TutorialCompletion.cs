/*
 * Records and checks a JSON receipt showing that the tutorial's pages were completed. Complete
 * writes the receipt to a temporary file and then moves it over the target. IsComplete reads the
 * receipt back and rejects files that are oversized, malformed, unfinished or from another
 * revision. Enter starts the workspace only once a valid receipt exists, and lets the present
 * callback run first if none does.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obronex.Meter;

internal static class TutorialCompletion
{
    internal static string PathFor(string root) => Path.Combine(root, "tutorial-completion.json");
    internal static bool StepsMatch(string[] steps)
    {
        var expected = TutorialGuide.Pages.Select(p => p.Id).ToArray();
        if (steps.SequenceEqual(expected)) return true;
        // Also accepts the expected ids with exactly one extra "collection" inserted, e.g.
        // expected [a,b] accepts [a,collection,b] but not [collection,a,collection,b].
        return steps.Length == expected.Length + 1
               && steps.Count(id => id == "collection") == 1
               && steps.Where(id => id != "collection").SequenceEqual(expected);
    }
    internal static bool IsComplete(string root)
    {
        try
        {
            var path = PathFor(root);
            // Files over 64 KiB count as incomplete without being read.
            if (!File.Exists(path) || new FileInfo(path).Length > 65536) return false;
            var receipt = JsonSerializer.Deserialize<TutorialReceipt>(File.ReadAllText(path));
            return receipt is { Completed: true, Revision: TutorialGuide.Revision, Steps: not null } && receipt.CompletedAt != default && StepsMatch(receipt.Steps);
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException or JsonException) { return false; }
    }
    internal static void Complete(string root, TutorialSession session)
    {
        if (!session.CanFinish) throw new InvalidOperationException("Parcours toutes les étapes avant de débloquer AionLive.");
        Directory.CreateDirectory(root);
        var path = PathFor(root);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new TutorialReceipt(TutorialGuide.Revision, true, DateTimeOffset.UtcNow, [.. TutorialGuide.Pages.Select(p => p.Id)])));
            // Overwriting replaces any earlier receipt; the finally block deletes the temporary
            // file if writing or moving failed.
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    internal static bool Enter(string root, Func<bool> present, Action startWorkspace)
    {
        // present runs only when the first check fails, and the receipt is checked again
        // afterwards.
        if (!IsComplete(root) && !(present() && IsComplete(root))) return false;
        startWorkspace();
        return true;
    }
}
