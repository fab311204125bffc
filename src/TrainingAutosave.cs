using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>
/// Decides when a dummy run is checkpointed into the history while it goes on: at most once per
/// interval and only when its damage changed since the last save, or at once when forced.
/// </summary>
internal sealed class TrainingAutosave
{
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);
    /// <summary>A save that could not be confirmed is tried again after this delay.</summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    private Guid session;
    private long damage = -1;
    private DateTime next = DateTime.MinValue;

    /// <summary>
    /// Never due without a dummy fight that holds the user's damage, even when forced, so a
    /// caller may save the snapshot whenever this is true.
    /// </summary>
    internal bool Due(HistorySessionSnapshot? s, DateTime now, bool enabled, bool force)
    {
        if (s is not { TargetIsDummy: true } || !s.PlayerStats.Any(p => p.IsUser && p.TotalDamage > 0)) return false;
        if (force) return true;
        return enabled && now >= next && (s.SessionId != session || s.PlayerStats.Sum(p => p.TotalDamage) != damage);
    }

    internal void Saved(HistorySessionSnapshot s, DateTime now)
    {
        session = s.SessionId;
        damage = s.PlayerStats.Sum(p => p.TotalDamage);
        next = now + Interval;
    }

    /// <summary>Forgets the last save, so the same run is saved again once the retry delay is over.</summary>
    internal void Failed(DateTime now)
    {
        damage = -1;
        next = now + RetryDelay;
    }
}
