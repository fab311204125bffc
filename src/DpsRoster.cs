/*
 * Narrows a history snapshot to the players that the entity tracker marks as DPS-visible, but only
 * when groupOnly is set. Otherwise the same instance is returned unchanged. The filtered snapshot
 * copies the target and session fields and keeps every per-player dictionary limited to the
 * surviving player IDs.
 */
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Entity;

namespace Obronex.Meter;
internal static class DpsRoster
{
    internal static HistorySessionSnapshot? Filter(HistorySessionSnapshot? source,
        EntityTracker entities, bool groupOnly = false)
    {
        if (source is null || !groupOnly)
            return source;
        // IDs outside the int range are dropped before the cast, so IsDpsVisible never sees a
        // truncated ID.
        var players = source.PlayerStats.Where(p => p.PlayerId is >= int.MinValue and <= int.MaxValue
            && entities.IsDpsVisible((int)p.PlayerId)).ToArray();
        // Set of the kept IDs, used below to drop the per-player entries of filtered-out players.
        var ids = players.Select(p => p.PlayerId).ToHashSet();
        return new HistorySessionSnapshot
        {
            SessionId = source.SessionId, TargetId = source.TargetId,
            TargetName = source.TargetName, TargetHpTotal = source.TargetHpTotal,
            TargetHpCurrent = source.TargetHpCurrent,
            TargetHpMaximumKnown = source.TargetHpMaximumKnown,
            TargetHpMaximumEstimated = source.TargetHpMaximumEstimated,
            TargetHpObservedAt = source.TargetHpObservedAt, State = source.State,
            SessionStart = source.SessionStart, SessionEnd = source.SessionEnd,
            PlayerStats = players,
            SkillStatsByPlayer = source.SkillStatsByPlayer.Where(p =>
                ids.Contains(p.Key)).ToDictionary(),
            BuffStatsByPlayer = source.BuffStatsByPlayer.Where(p =>
                ids.Contains(p.Key)).ToDictionary(),
            HitsByPlayer = source.HitsByPlayer.Where(p =>
                ids.Contains(p.Key)).ToDictionary(),
            BuffEventsByPlayer = source.BuffEventsByPlayer.Where(p =>
                ids.Contains(p.Key)).ToDictionary(),
        };
    }
}
