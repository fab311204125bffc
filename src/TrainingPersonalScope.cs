/*
 * Narrows a history snapshot of a dummy fight to the single player flagged as the user. It copies
 * the session and target fields and keeps only that player's entries in each per-player
 * dictionary.
 */
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>On a training dummy, keeps only the user's own data; other players stay excluded.</summary>
internal static class TrainingPersonalScope
{
    internal static HistorySessionSnapshot? Filter(HistorySessionSnapshot? s)
    {
        // Null snapshots and snapshots with a non-dummy target pass through as the same instance.
        if (s?.TargetIsDummy != true) return s;
        // Taking two is enough to tell exactly one user apart from several.
        var user = s.PlayerStats.Where(p => p.IsUser).Take(2).ToArray();
        // With zero or several users, id stays null, so the copy below gets no players, empty
        // dictionaries and a null LastPersonalHit.
        var id = user.Length == 1 ? (long?)user[0].PlayerId : null;
        // A snapshot that is already personal is returned unchanged, without a copy.
        if (id != null && s.PlayerStats.Count == 1 && s.SkillStatsByPlayer.Keys.All(k => k == id.Value) && s.BuffStatsByPlayer.Keys.All(k => k == id.Value) && s.HitsByPlayer.Keys.All(k => k == id.Value) && s.BuffEventsByPlayer.Keys.All(k => k == id.Value)) return s;
        return new()
        {
            SessionId=s.SessionId,TargetId=s.TargetId,TargetName=s.TargetName,TargetIsDummy=s.TargetIsDummy,TargetIsBoss=s.TargetIsBoss,
            TargetHpTotal=s.TargetHpTotal,TargetHpCurrent=s.TargetHpCurrent,TargetHpMaximumKnown=s.TargetHpMaximumKnown,TargetHpMaximumEstimated=s.TargetHpMaximumEstimated,TargetHpObservedAt=s.TargetHpObservedAt,
            SessionStart=s.SessionStart,SessionEnd=s.SessionEnd,State=s.State,LastPersonalHit=id==null?null:s.LastPersonalHit,ObservedCombatClock=s.ObservedCombatClock,
            PlayerStats=id==null?Array.Empty<PlayerStats>():user,
            SkillStatsByPlayer=s.SkillStatsByPlayer.Where(k=>k.Key==id).ToDictionary(k=>k.Key,k=>k.Value),
            BuffStatsByPlayer=s.BuffStatsByPlayer.Where(k=>k.Key==id).ToDictionary(k=>k.Key,k=>k.Value),
            HitsByPlayer=s.HitsByPlayer.Where(k=>k.Key==id).ToDictionary(k=>k.Key,k=>k.Value),
            BuffEventsByPlayer=s.BuffEventsByPlayer.Where(k=>k.Key==id).ToDictionary(k=>k.Key,k=>k.Value)};
    }
}
