/*
 * Tracks weekly arena reward progress per profile: Observe compares each arena's win/loss reading
 * with a baseline kept in a caller-owned RoutineArenaLedger and writes win and match counts into
 * the Gains of the returned LiveRoutine. A ledger is replaced whenever its ResetAt differs from
 * the current weekly reset or it fails Valid, so baselines last one week.
 */
namespace Obronex.Meter;

/// <summary>
/// Les récompenses de victoire/participation sont calculées à partir du départ local Obronex quand un
/// chiffre officiel existe déjà. Sinon, au plus petit écart entre deux totaux du même UTC : un pas
/// absorbé par une mesure n’est jamais soustrait, et un total supérieur à la limite du jeu ne compte pas.
/// </summary>
internal sealed record RoutineArenaStart(int Wins, int Losses, long CarriedWins, long CarriedMatches, bool Estimated);

internal sealed class RoutineArenaLedger
{
    public long ResetAt { get; set; }
    public Dictionary<int, RoutineArenaStart> Rows { get; set; } = [];
    /// <summary>
    /// Rejects a ledger with a non-positive reset time, more than three rows, ids outside 1–3, null
    /// rows, win/loss counts outside 0–255 or carried counts outside 0–100000; Observe then
    /// discards it and starts an empty one.
    /// </summary>
    internal bool Valid => ResetAt > 0 && Rows is { Count: <= 3 }
        && Rows.All(p => p.Key is >= 1 and <= 3 && p.Value is { }
            && p.Value.Wins is >= 0 and <= byte.MaxValue
            && p.Value.Losses is >= 0 and <= byte.MaxValue
            && p.Value.CarriedWins is >= 0 and <= 100_000
            && p.Value.CarriedMatches is >= 0 and <= 100_000);
}

internal static class RoutineArenaTracker
{
    /// <summary>
    /// Every id other than 1 and 2 maps to the tactics key, so callers filter ids first, as Observe
    /// does.
    /// </summary>
    internal static string Kind(int id) => id switch { 1 => "arenaSolitude", 2 => "arenaCooperation", _ => "arenaTactics" };
    internal static LiveRoutine Observe(LiveRoutine value, LiveRoutine? previous,
        Dictionary<string, RoutineArenaLedger> ledgers, string region, long nowMs)
    {
        if (value.Arenas is null || value.ArenasAt <= 0)
            return value;
        var now = DateTimeOffset.FromUnixTimeMilliseconds(nowMs);
        var weekly = OverlaySchedules.Entries(region, 1).Single(e => e.Id == "weekly");
        var start = OverlaySchedules.Window(weekly, region, now.AddTicks(1)).Start;
        var previousWeeklyReset = start.AddDays(-7);
        var resetMs = start.ToUnixTimeMilliseconds();
        if (!ledgers.TryGetValue(value.Profile, out var ledger) || ledger.ResetAt != resetMs || !ledger.Valid)
            ledgers[value.Profile] = ledger = new() { ResetAt = resetMs };
        var gains = new Dictionary<string, RoutineGain>(value.Gains);
        foreach (var (id, arena) in value.Arenas)
        {
            if (id is < 1 or > 3 || !AutoRoutineStore.SamePeriod(arena.At, region, "weekly", now))
                continue;
            string key = Kind(id);
            // Tactics (id 3) allows 3 of each reward; the other arenas allow 30 wins and 10
            // participations, the same limits as the arena rows in RoutineActivities.All.
            int configuredWins = id == 3 ? 3 : 30;
            int configuredMatches = id == 3 ? 3 : 10;
            if (!ledger.Rows.TryGetValue(id, out var baseline))
            {
                var old = previous?.Arenas?.GetValueOrDefault(id);
                // First sighting this week: a previous snapshot reading dated in the seven days
                // before previousWeeklyReset becomes the baseline, estimated if more than five
                // seconds older than that reset; otherwise the current counts do, estimated if
                // already non-zero.
                if (old is not null && old.At < previousWeeklyReset.ToUnixTimeMilliseconds()
                    && old.At >= previousWeeklyReset.AddDays(-7).ToUnixTimeMilliseconds())
                    baseline = new(old.Wins, old.Losses, 0, 0, old.At < previousWeeklyReset.AddSeconds(-5).ToUnixTimeMilliseconds());
                else
                    baseline = new(arena.Wins, arena.Losses, 0, 0, arena.Wins > 0 || arena.Losses > 0);
            }
            var oldArena = previous?.Arenas?.GetValueOrDefault(id);
            // A count below the baseline or below an older snapshot reading means the counter
            // restarted; the new baseline is the current counts plus what was already credited
            // this week, capped at the configured limits.
            if (arena.Wins < baseline.Wins || arena.Losses < baseline.Losses
                || oldArena is not null && oldArena.At < arena.At && (arena.Wins < oldArena.Wins || arena.Losses < oldArena.Losses))
            {
                var oldWins = previous?.Gains.GetValueOrDefault(key);
                var oldMatches = previous?.Gains.GetValueOrDefault(key + "Matches");
                long credited = oldWins is not null && AutoRoutineStore.SamePeriod(oldWins.At, region, "weekly", now) ? oldWins.Value ?? 0 : 0;
                long matched = oldMatches is not null && AutoRoutineStore.SamePeriod(oldMatches.At, region, "weekly", now) ? oldMatches.Value ?? 0 : 0;
                baseline = new(arena.Wins, arena.Losses,
                    Math.Min(credited, configuredWins),
                    Math.Min(matched, configuredMatches),
                    credited > 0 || matched > 0 || arena.Wins > 0 || arena.Losses > 0);
            }
            ledger.Rows[id] = baseline;
            // Example: baseline 2 wins, 1 loss, nothing carried; a reading of 5 wins and 3 losses
            // gives 3 wins and 3 + 2 = 5 matches, with no clamp at the limit.
            gains[key] = new(baseline.CarriedWins + arena.Wins - baseline.Wins, configuredWins, arena.At, baseline.Estimated);
            gains[key + "Matches"] = new(baseline.CarriedMatches + (arena.Wins - baseline.Wins) + (arena.Losses - baseline.Losses), configuredMatches, arena.At, baseline.Estimated);
        }
        return value with { Gains = gains };
    }
}
