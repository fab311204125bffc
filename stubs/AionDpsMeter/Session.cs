// Stands in for the missing AionDpsMeter library: a combat session's snapshot, its state and the PvP snapshots.
using System.Collections.ObjectModel;
using System.Text.Json;
using AionDpsMeter.Services.Models;

namespace AionDpsMeter.Services.Services.Session;

public enum SessionState { Idle, Capturing, Active, Completed, Ended, Stopped, Reset }

/// <summary>One fight against one target. Round-trips through System.Text.Json (history, training copies).</summary>
public sealed class HistorySessionSnapshot
{
    public Guid SessionId { get; set; }
    public int TargetId { get; set; }
    public string TargetName { get; set; } = "";
    public long? TargetHpCurrent { get; set; }
    public long TargetHpTotal { get; set; }
    public bool TargetHpMaximumKnown { get; set; }
    public bool TargetHpMaximumEstimated { get; set; }
    public DateTime? TargetHpObservedAt { get; set; }
    public bool? TargetIsBoss { get; set; }
    public bool? TargetIsDummy { get; set; }
    public DateTime SessionStart { get; set; }
    public DateTime SessionEnd { get; set; }
    public SessionState State { get; set; }
    public bool ObservedCombatClock { get; set; }
    public DateTime? LastPersonalHit { get; set; }
    public IReadOnlyCollection<PlayerStats> PlayerStats { get; set; } = [];
    public IReadOnlyDictionary<long, IReadOnlyCollection<SkillStats>> SkillStatsByPlayer { get; set; } = ReadOnlyDictionary<long, IReadOnlyCollection<SkillStats>>.Empty;
    public IReadOnlyDictionary<long, JsonElement> BuffStatsByPlayer { get; set; } = ReadOnlyDictionary<long, JsonElement>.Empty;
    public IReadOnlyDictionary<long, JsonElement> BuffEventsByPlayer { get; set; } = ReadOnlyDictionary<long, JsonElement>.Empty;
    public IReadOnlyDictionary<long, IEnumerable<CombatHit>> HitsByPlayer { get; set; } = ReadOnlyDictionary<long, IEnumerable<CombatHit>>.Empty;
    /// <summary>Session start to end (the common first-to-last-hit span); zero when the end is not after the start.</summary>
    public TimeSpan Duration => SessionEnd > SessionStart ? SessionEnd - SessionStart : TimeSpan.Zero;
}

public sealed record PvpSessionSnapshot(long Revision, TimeSpan Duration, PvpPlayerSnapshot[] Players, PvpExchangeSnapshot[] Recent)
{
    public long ObservedHits { get; init; }
    public int PendingHits { get; init; }
    public IReadOnlyDictionary<int, IReadOnlyList<PvpSkillSnapshot>> Skills { get; init; } = ReadOnlyDictionary<int, IReadOnlyList<PvpSkillSnapshot>>.Empty;
}

public sealed record PvpPlayerSnapshot(int Id, string Name, bool IsUser, long Damage, long Received, double Dps, double CriticalRate)
{
    public long? HpCurrent { get; init; }
    public long? HpTotal { get; init; }
    public bool HpMaximumEstimated { get; init; }
    public DateTime? HpObservedAt { get; init; }
}

public sealed record PvpExchangeSnapshot(DateTime At, string Attacker, string Target, long Damage);

public sealed record PvpSkillSnapshot(int Id, string Name, string? Icon, long Damage, long Hits, double CriticalRate, long Min, long Max, DateTime Last)
{
    public double? CooldownSeconds { get; init; }
    public DateTime? CooldownEndsAt { get; init; }
}
