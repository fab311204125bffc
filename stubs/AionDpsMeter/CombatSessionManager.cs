// Stands in for the missing AionDpsMeter library's session manager; it is fed no packets, so it opens no session of its own.
using AionDpsMeter.Services.Services.Session.Persistence;

namespace AionDpsMeter.Services.Services.Session;

/// <summary>
/// The library builds per-target sessions from decoded packets; this program feeds it none (the native
/// engine builds the live snapshots), so no session is ever active here: Tick and GetActiveTargetSession
/// answer null, and completing, resetting or setting PvP cooldowns has nothing to act on. Past sessions
/// come from the history.
/// </summary>
public sealed class CombatSessionManager(ICombatHistoryStore history)
{
    public bool IsPaused { get; set; }
    public bool OnlyUserTargets { get; set; }
    public bool ManualResetSession { get; set; }
    /// <summary>"Tous", "Boss" or "Mannequin".</summary>
    public string CaptureTargetFilter { get; set; } = "Tous";
    public void ConfigurePvpCooldowns(Func<int, double?> cooldownSeconds, Func<int, int> resolveSkillId) { }
    public HistorySessionSnapshot? Tick(DateTime now) => null;
    public HistorySessionSnapshot? GetActiveTargetSession() => null;
    public HistorySessionSnapshot? GetHistorySession(Guid sessionId) => history.GetSession(sessionId);
    public void CompleteAndPersistActiveSessions() { }
    public void CompleteAndResetActiveSessions() { }
    public void Reset() { }
}
