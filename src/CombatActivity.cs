/*
 * Decides how combat sessions appear once fighting stops. Retain keeps the previous snapshot only
 * for local sessions whose combat clock was observed. Waiting is true when such a session is idle
 * three seconds past its last personal hit or session end. In live view, DisplayRows then shows
 * zero DPS.
 */
using AionDpsMeter.Services.Services.Session;
namespace Obronex.Meter;

internal static class CombatActivity
{
  internal static List<MeterRow> DisplayRows(IReadOnlyList<MeterRow> rows, HistorySessionSnapshot? snapshot, bool live, DateTime now)
  {
    return !live || !Waiting(snapshot, now) ? [.. rows] : [.. rows.Select(row => row with { Dps = 0, PersonalDps = 0 })];
  }

  internal static HistorySessionSnapshot? Retain(HistorySessionSnapshot? incoming, HistorySessionSnapshot? previous, bool local)
  {
    return incoming ?? (local && previous?.ObservedCombatClock == true ? previous : null);
  }

  internal static bool Waiting(HistorySessionSnapshot? snapshot, DateTime now)
  {
    return snapshot?.ObservedCombatClock == true && snapshot.State == SessionState.Idle &&
           now - (snapshot.LastPersonalHit ?? snapshot.SessionEnd) >= TimeSpan.FromSeconds(3);
  }

  internal static TimeSpan Clock(HistorySessionSnapshot snapshot)
  {
    var end = snapshot.LastPersonalHit ?? snapshot.SessionEnd;
    // Clamped to zero when the end is not after the start.
    return end > snapshot.SessionStart ? end - snapshot.SessionStart : TimeSpan.Zero;
  }
}
