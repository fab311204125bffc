/*
 * Reads PvP snapshots: Last finds the newest damaging hit, or DateTime.MinValue when there is
 * none. Active requires the user plus another player and a user-involved hit within (now−30s,
 * now+1s].
 */
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

internal static class PvpPopupPolicy
{
    internal static DateTime Last(PvpSessionSnapshot snapshot)
        => snapshot?.Recent.Where(static h => h.Damage > 0).Select(static h => h.At).DefaultIfEmpty(DateTime.MinValue).Max() ?? DateTime.MinValue;

    internal static bool Active(PvpSessionSnapshot snapshot, DateTime now)
    {
        var own = snapshot?.Players.FirstOrDefault(static p => p.IsUser);
        if (own is null || snapshot.Players.All(static p => p.IsUser)) return false;
        return snapshot.Recent.Any(h => h.Damage > 0 && (h.Attacker == own.Name || h.Target == own.Name) && h.At <= now.AddSeconds(1) && h.At > now.AddSeconds(-30));
    }
}
