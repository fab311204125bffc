/*
 * Turns a JSON document into an immutable snapshot of one character's routine state and answers
 * queries over it. Read first checks that the routine and profile objects agree on owner name,
 * server and local id. It then copies counters, gains, values and arenas, dropping or nulling any
 * field that is missing, mistyped or out of range. The record's helpers derive the newest
 * observation time, membership status and per-counter amounts from that snapshot without changing
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// A timestamp of 0 means that section was never observed, and the dictionaries may be empty.
/// </summary>
internal sealed record LiveRoutine(
    long Revision, string Name, int Server,
    IReadOnlyDictionary<uint, RoutineCounter> Counters, long CountersAt,
    long? DutyCompleted, long DutyAt,
    IReadOnlyDictionary<string, RoutineGain> Gains,
    IReadOnlyDictionary<uint, long> Values, long MembershipAt, long? MembershipUntilMs,
    long CounterSnapshotAt = 0, long ValuesAt = 0,
    IReadOnlyDictionary<int, RoutineArena>? Arenas = null, long ArenasAt = 0)
{
    /// Always case-insensitive, whatever the detected server locale.
    internal string Profile => Server + ":" + Name.ToUpperInvariant();

    /// <summary>
    /// Newest of the section timestamps and every gain's At, with the gain term 0 when there are no
    /// gains: CountersAt 500 and DutyAt 800 give 800. CounterSnapshotAt is not part of it.
    /// </summary>
    internal long ObservedAt => Math.Max(ArenasAt, Math.Max(ValuesAt, Math.Max(MembershipAt,
        Math.Max(CountersAt, Math.Max(DutyAt,
            Gains.Values.Select(g => g.At).DefaultIfEmpty(0).Max())))));

    /// <summary>
    /// Null when membership was never observed (MembershipAt 0); otherwise true only if the expiry
    /// lies after now. A null MembershipUntilMs yields false, and an expiry of 1000 with now at 900
    /// gives true.
    /// </summary>
    internal bool? Member(DateTimeOffset now) => MembershipAt > 0
        ? MembershipUntilMs > now.ToUnixTimeMilliseconds() : null;

    /// A counter's observed amount left (null if never observed).
    internal long? Counter(uint id) => Counters.GetValueOrDefault(id)?.Left;

    internal static LiveRoutine? Read(JsonElement root)
    {
        // Yields null for absent, non-numeric, fractional or beyond-Int64 values, so every numeric
        // field below is optional.
        long? Number(JsonElement el, string name) =>
            el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
                && p.TryGetInt64(out var v) ? v : null;
        // Missing or non-string properties read as empty text, which the name length check then
        // rejects.
        string Text(JsonElement el, string name) =>
            el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() ?? "" : "";
        if (!root.TryGetProperty("routine", out var r) || r.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("profile", out var prof) || prof.ValueKind != JsonValueKind.Object)
            return null;
        var name = Text(r, "ownerName");
        var server = Number(r, "ownerServer");
        // The name must be 1–120 characters and identical (case-sensitive) to the profile's, and
        // the server id must be in 1000–2999 and equal the profile's serverId. localId must be
        // positive, and any mismatch rejects the whole document.
        if (name.Length is < 1 or > 120 || name != Text(prof, "name") || server is not (>= 1000 and < 3000)
            || server != Number(prof, "serverId") || Number(root, "localId") is not > 0) return null;
        // ownerLocal is optional, but when present it must match localId.
        if (Number(r, "ownerLocal") is { } owner && owner != Number(root, "localId")) return null;
        var counters = new Dictionary<uint, RoutineCounter>();
        // Only the first 512 entries are read; keys must parse as uint, and a repeated key keeps
        // its last value.
        if (r.TryGetProperty("counters", out var cs) && cs.ValueKind == JsonValueKind.Object)
            foreach (var p in cs.EnumerateObject().Take(512))
                if (uint.TryParse(p.Name, out var id) && p.Value.ValueKind == JsonValueKind.Object)
                {
                    var c = p.Value;
                    // Out-of-range fields become null rather than being clamped, so a left of -1
                    // is stored as unknown. The time limits are 366 days in milliseconds.
                    long? Value(string field, long max) { var v = Number(c, field); return v is >= 0 && v <= max ? v : null; }
                    counters[id] = new RoutineCounter(Value("left", uint.MaxValue), Value("charged", uint.MaxValue),
                        Value("timeLeftMs", 366L * 24 * 3600 * 1000), Value("chargedTimeMs", 366L * 24 * 3600 * 1000),
                        Number(c, "at") ?? 0);
                }
        // Up to 64 gains with names of at most 64 characters; a negative value or non-positive
        // limit is stored as null.
        var gains = new Dictionary<string, RoutineGain>();
        if (r.TryGetProperty("gains", out var gs) && gs.ValueKind == JsonValueKind.Object)
            foreach (var p in gs.EnumerateObject().Take(64))
                if (p.Value.ValueKind == JsonValueKind.Object && p.Name.Length <= 64)
                    gains[p.Name] = new RoutineGain(Number(p.Value, "value") is { } v && v >= 0 ? v : null,
                        Number(p.Value, "limit") is { } l && l > 0 ? l : null, Number(p.Value, "at") ?? 0, false,
                        Number(p.Value, "progressAt"));
        // Unlike counters, a negative or non-integer value drops the entry altogether.
        var values = new Dictionary<uint, long>();
        if (r.TryGetProperty("values", out var vs) && vs.ValueKind == JsonValueKind.Object)
            foreach (var p in vs.EnumerateObject().Take(256))
                if (uint.TryParse(p.Name, out var id) && p.Value.ValueKind == JsonValueKind.Number
                    && p.Value.TryGetInt64(out var v) && v >= 0)
                    values[id] = v;
        var arenas = new Dictionary<int, RoutineArena>();
        // Of the first 32 keys only ids 1 to 3 survive, and an arena needs both wins and losses
        // within 0–255 or it is skipped.
        if (r.TryGetProperty("arenas", out var ar) && ar.ValueKind == JsonValueKind.Object)
            foreach (var p in ar.EnumerateObject().Take(32))
                if (int.TryParse(p.Name, out var id) && id is >= 1 and <= 3
                    && p.Value.ValueKind == JsonValueKind.Object)
                    if (Number(p.Value, "wins") is long wins and >= 0 and <= 255 && Number(p.Value, "losses") is long losses and >= 0 and <= 255)
                        arenas[id] = new RoutineArena((int)wins, (int)losses, Number(p.Value, "at") ?? 0);
        // server is non-null here because the checks above passed; a dutyCompleted outside 0–100
        // becomes null.
        return new LiveRoutine(Number(r, "revision") ?? 0, name, (int)server.Value, counters, Number(r, "countersAt") ?? 0,
            Number(r, "dutyCompleted") is long n and >= 0 and <= 100 ? n : null, Number(r, "dutyAt") ?? 0, gains, values,
            Number(r, "membershipAt") ?? 0, Number(r, "membershipUntilMs"),
            Number(r, "counterSnapshotAt") ?? 0, Number(r, "valuesAt") ?? 0, arenas, Number(r, "arenasAt") ?? 0);
    }
}
