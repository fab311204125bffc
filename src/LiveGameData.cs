/*
 * Parses one JSON snapshot from the game's local network stream into an immutable record of key
 * counts, stats, per-character specialization picks and routine-backed counters, and can export it
 * as an anonymous object for serialization. Read takes the "gameData" object plus the "profile",
 * vitals and routine parts of the root. It returns the previous instance unchanged when revision,
 * owner and routine identity match and the vitals compare equal. Otherwise each numeric field is
 * range-checked and becomes null when missing or out of range, and routine counters override the
 * odyle and shugo values.
 */
namespace Obronex.Meter;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>
/// Local scenario data from AION2's own JSON network stream.
/// </summary>
internal sealed record LiveGameData(
    long Revision,
    long? HiddenCubeKeys,
    long KeysAt,
    IReadOnlyDictionary<ushort, int> Stats,
    long StatsAt,
    IReadOnlyDictionary<long, IReadOnlyDictionary<int, long>> Specializations,
    long SpecializationsAt)
{
    public long Revision { get; init; } = Revision;
    public long? HiddenCubeKeys { get; init; } = HiddenCubeKeys;
    public long KeysAt { get; init; } = KeysAt;
    public IReadOnlyDictionary<ushort, int> Stats { get; init; } = Stats;
    public long StatsAt { get; init; } = StatsAt;

    /// <summary>Char id to active general's active specialization ids.</summary>
    public IReadOnlyDictionary<long, IReadOnlyDictionary<int, long>> Specializations { get; init; } = Specializations;
    public long SpecializationsAt { get; init; } = SpecializationsAt;
    internal LiveVitals Vitals { get; init; }
    internal LiveRoutine Routine { get; init; }
    /// <summary>
    /// Raw JSON text of the "profile" object, or "" when absent; Read only compares it between
    /// snapshots to detect an owner change.
    /// </summary>
    internal string OwnerKey { get; init; } = "";
    internal long? OdyleEnergy { get; init; }
    internal long OdyleAt { get; init; }
    internal long? OdyleReserve { get; init; }
    internal long? ResurrectionStones { get; init; }
    internal long ResurrectionAt { get; init; }
    internal long? ShugoRewardKeys { get; init; }
    internal long ShugoAt { get; init; }

    /// <summary>
    /// Returns null when "gameData" is missing or not an object; previous is only a candidate for
    /// reuse and is never modified.
    /// </summary>
    internal static LiveGameData Read(JsonElement root, LiveGameData previous = null)
    {
        if (!root.TryGetProperty("gameData", out var data)
            || data.ValueKind != JsonValueKind.Object) return null;
        // JsonElement.ToString on an object yields its raw JSON text, so any change inside the
        // profile changes the key.
        var owner = root.TryGetProperty("profile", out var profile)
            && profile.ValueKind == JsonValueKind.Object ? profile.ToString() : "";
        var vitals = LiveVitals.Read(root);
        // Reusing the previous immutable object keeps unchanged health, routine,
        // revision and profile identity from rebuilding calibration overlays.
        var routine = LiveRoutine.Read(root);
        // Number, defined at the end, yields 0 for a missing or non-integer field, so a snapshot
        // without "revision" has revision 0.
        var revision = Number("revision");
        // Null routines on both sides compare equal here, but a routine that appears or disappears
        // breaks reuse.
        if (previous?.Revision == revision
            && previous.OwnerKey == owner
            && previous.Vitals == vitals
            && previous.Routine?.Revision == routine?.Revision
            && previous.Routine?.ObservedAt == routine?.ObservedAt
            && previous.Routine?.Profile == routine?.Profile) return previous;
        var encodedKeys = data.TryGetProperty("hiddenCubeKeys", out var keyElement)
            && keyElement.ValueKind == JsonValueKind.Number
            && keyElement.TryGetInt64(out var keys) ? keys : (long?)null;
        // Lifted comparisons are false for null, so a missing value stays null; -1 or anything
        // above 2,560,000,000 also becomes null.
        var owned = encodedKeys >= 0L && encodedKeys <= 5L * 512L * 1_000_000L
            ? encodedKeys
            : null;
        var stats = new Dictionary<ushort, int>();
        if (data.TryGetProperty("stats", out var statsElement)
            && statsElement.ValueKind == JsonValueKind.Object)
        {
            // Caps the scan at 2048 entries; ids that are not ushort values or values outside int
            // range are skipped, and a repeated id keeps its last value.
            foreach (var entry in statsElement.EnumerateObject().Take(2048))
            {
                if (ushort.TryParse(entry.Name, out var id)
                    && entry.Value.ValueKind == JsonValueKind.Number
                    && entry.Value.TryGetInt32(out var value))
                    stats[id] = value;
            }
        }
        var specializations = new Dictionary<long, IReadOnlyDictionary<int, long>>();
        if (data.TryGetProperty("specializations", out var specsElement)
            && specsElement.ValueKind == JsonValueKind.Object)
        {
            foreach (var character in specsElement.EnumerateObject().Take(256))
            {
                if (!long.TryParse(character.Name, out var cid)
                    || character.Value.ValueKind != JsonValueKind.Object) continue;
                var groups = new Dictionary<int, long>();
                // The cap of five applies before filtering, so invalid groups still use up slots.
                foreach (var group in character.Value.EnumerateObject().Take(5))
                {
                    if (!int.TryParse(group.Name, out var header) || header < 1 || header > 5
                        || group.Value.ValueKind != JsonValueKind.Number
                        || !group.Value.TryGetInt64(out var grant))
                        continue;
                    // A nonzero grant must be the character id plus 10, 20, 30, 40 or 50: for id
                    // 1000, 1030 is kept while 1035 and 1060 are skipped; 0 is always kept.
                    if (grant != 0 && (grant - cid < 10 || grant - cid > 50
                        || (grant - cid) % 10 != 0))
                        continue;
                    groups[header] = grant;
                }
                // A character whose groups are all invalid still gets an empty map.
                specializations[cid] = groups;
            }
        }
        var odyleEnergy = data.TryGetProperty("odyleEnergy", out var e)
            && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt64(out var energy) && energy >= 0 && energy <= 1000000
                ? energy : (long?)null;
        var shugoKeys = data.TryGetProperty("shugoRewardKeys", out var k)
            && k.ValueKind == JsonValueKind.Number
            && k.TryGetInt64(out var rewardKeys) && rewardKeys >= 0 && rewardKeys <= 1000000
                ? rewardKeys : (long?)null;
        var odyleReserve = data.TryGetProperty("odyleReserve", out var r)
            && r.ValueKind == JsonValueKind.Number
            && r.TryGetInt64(out var reserve) && reserve >= 0 && reserve <= 1000000
                ? reserve : (long?)null;
        // Routine counter 60000001 carries the energy left and charged. When it
        // is present it takes precedence over the game-data values.
        if (routine?.Counters.GetValueOrDefault(60000001u) is { } ody)
        {
            // Only a present Left overrides; the reserve then takes Charged even if the game data
            // held a different reserve.
            if (ody.Left is { } left)
            {
                odyleEnergy = left;
                odyleReserve = ody.Charged;
            }
        }
        // Counter 1 overrides only the shugo key count, not its timestamp field.
        if (routine?.Counters.GetValueOrDefault(1u) is { } shugo
            && shugo.Left is { } shugoLeft)
            shugoKeys = shugoLeft;
        var resurrectionStones = data.TryGetProperty("resurrectionStones", out var rs)
            && rs.ValueKind == JsonValueKind.Number
            && rs.TryGetInt64(out var resurrection)
            && resurrection >= 0 && resurrection <= 5L * 512L * 1_000_000L
                ? resurrection : (long?)null;
        // OdyleAt and ShugoAt are 0 when their value is null, otherwise the later of the game-data
        // time and the counter's At: odyleAt 100 with counter At 250 gives 250. ResurrectionAt is
        // kept even when the stone count is null.
        return new LiveGameData(revision, owned, Number("keysAt"), stats,
            Number("statsAt"), specializations, Number("specializationsAt"))
        {
            Vitals = vitals,
            Routine = routine,
            OwnerKey = owner,
            OdyleEnergy = odyleEnergy,
            OdyleReserve = odyleReserve,
            OdyleAt = odyleEnergy is null ? 0
                : Math.Max(Number("odyleAt"),
                    routine?.Counters.GetValueOrDefault(60000001u)?.At ?? 0),
            ShugoRewardKeys = shugoKeys,
            ShugoAt = shugoKeys is null ? 0
                : Math.Max(Number("shugoAt"),
                    routine?.Counters.GetValueOrDefault(1u)?.At ?? 0),
            ResurrectionStones = resurrectionStones,
            ResurrectionAt = Number("resurrectionAt")
        };

        long Number(string name) => data.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out var value) ? value : 0;
    }

    /// <summary>
    /// SeenAt is stamped at export time, not read time; Revision, vitals, routine and owner key are
    /// left out of the export.
    /// </summary>
    internal object Export() => new
    {
        Schema = "obronex-game-data-v1",
        Source = "AION2-local-network",
        SeenAt = DateTimeOffset.UtcNow,
        HiddenCubeKeys,
        KeysAt,
        OdyleEnergy,
        OdyleReserve,
        OdyleAt,
        ResurrectionStones,
        ResurrectionAt,
        ShugoRewardKeys,
        ShugoAt,
        StatsAt,
        Stats,
        SpecializationsAt,
        Specializations
    };
}
