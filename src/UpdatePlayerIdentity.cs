/*
 * Hands the game process identity, a session id and a name from one run to the next through a
 * small JSON file. Save records the running game's id and UTC start ticks and writes the file
 * through a temporary file. Take reads the file once and deletes it. It returns the data only when
 * Matches confirms the same game process, plausible values and an age of at most two minutes.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>Short-lived handoff so an update can reopen the exact gameplay context.</summary>
internal sealed record UpdatePlayerIdentity(int ProcessId, long ProcessStarted, int SessionId, string Name, DateTimeOffset SavedAt)
{
    internal static string FilePath(string? root) => Path.Combine(root ?? Regions.Root, "update-player-identity.json");

    internal static (int Id, long Started)? GameProcess()
    {
        // Tries the names in order and returns the first process whose start time can be read.
        // Each matched process is disposed.
        foreach (var name in new[] { "AION2-Win64-Shipping", "AION2_Win64_Shipping", "AION2" })
        {
            Process[] matches;
            try { matches = Process.GetProcessesByName(name); }
            catch (System.ComponentModel.Win32Exception) { continue; }
            foreach (var process in matches) using (process)
            {
                try { return (process.Id, process.StartTime.ToUniversalTime().Ticks); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        return null;
    }

    /// <summary>
    /// The process id combined with the start ticks tells a reused id apart. A SavedAt later than
    /// now is rejected.
    /// </summary>
    internal bool Matches((int Id, long Started)? game, DateTimeOffset now) =>
        game is { } process && SessionId > 0 && Name is { Length: >= 2 and <= 80 } &&
        ProcessId == process.Id && ProcessStarted == process.Started &&
        SavedAt <= now && now - SavedAt <= TimeSpan.FromMinutes(2);

    internal static void Save(string? root, int sessionId, string name)
    {
        var game = GameProcess();
        if (game is null || sessionId <= 0 || string.IsNullOrWhiteSpace(name)) return;
        var data = new UpdatePlayerIdentity(game.Value.Id, game.Value.Started, sessionId, name, DateTimeOffset.UtcNow);
        var path = FilePath(root); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a temporary file, then moves it over the target with overwrite, so readers
        // never see a half-written file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(data)); File.Move(path + ".tmp", path, true);
    }

    internal static UpdatePlayerIdentity? Take(string? root)
    {
        var path = FilePath(root);
        try
        {
            // Files over 2048 bytes are ignored and left in place.
            if (!File.Exists(path) || new FileInfo(path).Length > 2048) return null;
            var data = JsonSerializer.Deserialize<UpdatePlayerIdentity>(File.ReadAllText(path));
            // The file is deleted before validation, so even stale or mismatched data can be taken
            // only once.
            File.Delete(path);
            return data?.Matches(GameProcess(), DateTimeOffset.UtcNow) == true ? data : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }
}
