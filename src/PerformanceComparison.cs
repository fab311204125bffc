/*
 * Collects a player's DPS from earlier fights against the same target, for comparison with the
 * current fight.
 */
using AionDpsMeter.Services.Services.Session;
using System.Collections.Generic;
using System.Linq;

namespace Obronex.Meter;
public sealed record PerformanceSample(double Dps, System.DateTime Date);

public static class PerformanceMath
{
    /// <summary>
    /// Sessions must share both target id and displayed name and are taken newest first. A session
    /// is skipped when name and class match zero players or several, and at most ten samples are
    /// kept.
    /// </summary>
    public static List<PerformanceSample> Baseline(IEnumerable<HistorySessionSnapshot> history, HistorySessionSnapshot current, MeterRow player) =>
        history.Where(s => s.SessionId != current.SessionId && s.TargetId == current.TargetId &&
                FrenchTargetNames.Display(s.TargetName) == FrenchTargetNames.Display(current.TargetName))
            .OrderByDescending(s => s.SessionStart)
            .Select(s => new { s, rows = MeterMath.Players(s).Where(p => p.Name == player.Name && p.Class == player.Class).ToList() })
            .Where(x => x.rows.Count == 1)
            .Select(x => new PerformanceSample(x.rows[0].Dps, x.s.SessionStart))
            .Take(10)
            .ToList();
}
