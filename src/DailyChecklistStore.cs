using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// The ticks the player sets by hand on the daily page, for the activities the game stream does
/// not report. A tick counts until the next daily or weekly reset of the row's period, and the
/// ticks are kept in &lt;root&gt;/daily-checklist.json.
/// </summary>
internal sealed class DailyChecklistStore
{
    private readonly string file;
    private readonly Dictionary<string, long> ticks = [];

    internal DailyChecklistStore(string root)
    {
        file = Path.Combine(root, "daily-checklist.json");
        try { if (File.Exists(file)) ticks = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(file)) ?? []; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    internal bool Done(RoutineActivity row, string region, DateTimeOffset now) =>
        ticks.TryGetValue(row.Key, out var at) && AutoRoutineStore.SamePeriod(at, region, row.Period == "daily" ? "daily" : "weekly", now);

    internal void Set(RoutineActivity row, bool done, DateTimeOffset now)
    {
        if (done) ticks[row.Key] = now.ToUnixTimeMilliseconds(); else ticks.Remove(row.Key);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(ticks)); File.Move(file + ".tmp", file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
