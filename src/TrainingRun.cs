/*
 * Runs a one-minute dummy trial over successive snapshots. Observe filters each snapshot to the
 * user and starts the clock at the SessionStart of the first dummy snapshot that shows user
 * damage. It keeps the latest snapshot whose last personal hit falls inside the minute, and once
 * the clock reaches start plus 60 seconds it freezes a copy that ends exactly there. A limit other
 * than 60, or a non-dummy target, clears all state.
 */
using System.Text.Json;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>Bounded 60-second training-dummy run; starts once the user has dealt damage.</summary>
internal sealed class TrainingRun
{
    private HistorySessionSnapshot? accepted;
    internal bool Paused => frozen != null;
    private HistorySessionSnapshot? frozen;
    private HistorySessionSnapshot? display;
    private DateTime start;

    internal HistorySessionSnapshot? Current => frozen ?? display ?? accepted;
    internal void Reset() { display = accepted = frozen = null; start = default; }

    internal HistorySessionSnapshot? Observe(HistorySessionSnapshot? value,DateTime now,int limit)
    {
        value = TrainingPersonalScope.Filter(value);
        if (limit != 60) { Reset(); return value; }
        if (value?.TargetIsDummy == false) { Reset(); return value; }
        // A frozen result is returned on every later call until Reset.
        if (frozen != null) return frozen;
        if (accepted == null) { if (value == null || value.TargetIsDummy != true || !value.PlayerStats.Any(p => p.IsUser && p.TotalDamage > 0)) return value; start = value.SessionStart.ToUniversalTime(); }
        var end = start.AddSeconds(60);
        var receptionBoundary = value?.LastPersonalHit ?? value?.SessionEnd;
        // Example: start 12:00:00, end 12:01:00. A snapshot whose last hit is at 12:01:02 is not
        // accepted, so the previous accepted snapshot stays.
        if (value?.TargetIsDummy == true && (receptionBoundary == null || receptionBoundary.Value.ToUniversalTime() <= end)) accepted = value;
        // The JSON round-trip detaches the frozen result from the accepted snapshot's collections.
        if (now.ToUniversalTime() >= end && accepted != null) return frozen = Copy(JsonSerializer.Deserialize<HistorySessionSnapshot>(JsonSerializer.Serialize(accepted))!, end, SessionState.Ended);
        // Before the end, SessionEnd is set to now, so the shown span grows with the clock.
        return (display = accepted == null ? value : Copy(accepted,now.ToUniversalTime() < end ? now : end,SessionState.Active))!;
    }

    private HistorySessionSnapshot Copy(HistorySessionSnapshot s,DateTime end,SessionState state) => new()
    {SessionId=s.SessionId,TargetId=s.TargetId,TargetName=s.TargetName,TargetIsDummy=s.TargetIsDummy,TargetIsBoss=s.TargetIsBoss,TargetHpTotal=s.TargetHpTotal,TargetHpCurrent=s.TargetHpCurrent,TargetHpMaximumKnown=s.TargetHpMaximumKnown,TargetHpMaximumEstimated=s.TargetHpMaximumEstimated,TargetHpObservedAt=s.TargetHpObservedAt,SessionStart=start,SessionEnd=end.ToUniversalTime(),State=state,ObservedCombatClock=false,LastPersonalHit=s.LastPersonalHit,
        PlayerStats=s.PlayerStats,SkillStatsByPlayer=s.SkillStatsByPlayer,BuffStatsByPlayer=s.BuffStatsByPlayer,HitsByPlayer=s.HitsByPlayer,BuffEventsByPlayer=s.BuffEventsByPlayer};
}
