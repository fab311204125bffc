/*
 * Turns a JSON radar snapshot into a RadarFrame that maps mob ids to NPC codes and carries
 * position candidates, raw probe samples and hp readings. It then decides which mobs count as
 * present and which catalog pets they can yield. Parse builds a frame from one snapshot.
 * StampPresence and CarryPositionSources merge it with the previous frame, carrying evidence
 * timestamps, vitals and position sources forward when both frames match on session, world and
 * local id. Analyze keeps only mobs that Present accepts, counts them per NPC code and joins those
 * counts with pet links from the lazily loaded catalogs.
 */
using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

internal static class PetRadar
{
    /// <summary>
    /// The catalog is read once, on first use of Catalog, from CombatData/pet-radar.json under the
    /// application base directory; a file holding JSON null yields a null catalog because of the
    /// null-forgiving operator.
    /// </summary>
    private static readonly Lazy<PetRadarCatalog> catalog = new(() =>
        JsonSerializer.Deserialize<PetRadarCatalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "pet-radar.json")))!);
    internal const long PresenceMaxAgeMs = 8000;
    internal static PetRadarCatalog Catalog => catalog.Value;

    /// <summary>
    /// Returns null unless the root has a radar.mobs object; mob entries need a positive integer
    /// name and a positive integer code.
    /// </summary>
    internal static RadarFrame? Parse(JsonElement root)
    {
        if (!root.TryGetProperty("radar", out var radar) || !radar.TryGetProperty("mobs", out var mobs) ||
            mobs.ValueKind != JsonValueKind.Object) return null;
        var result = new Dictionary<int, int>();
        foreach (var property in mobs.EnumerateObject())
        {
            if (int.TryParse(property.Name, out var id) && id > 0 &&
                property.Value.TryGetInt32(out var code) && code > 0)
                result[id] = code;
            // The check follows the insert, so at most 4096 mobs are kept; entries after that are
            // ignored.
            if (result.Count >= 4096) break;
        }
        // Rows missing id, x, y, z or at_ms, or holding the wrong JSON type, are skipped by the
        // catch; coordinates must be finite and under 2,000,000 in magnitude, and a later row with
        // the same id replaces an earlier one.
        var candidates = new Dictionary<int, RadarCandidate>();
        if (radar.TryGetProperty("candidates", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in rows.EnumerateArray())
            {
                try
                {
                    var id = item.GetProperty("id").GetInt32();
                    var x = item.GetProperty("x").GetDouble();
                    var y = item.GetProperty("y").GetDouble();
                    var z = item.GetProperty("z").GetDouble();
                    if (double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(z) &&
                        Math.Abs(x) < 2_000_000 && Math.Abs(y) < 2_000_000 && Math.Abs(z) < 2_000_000 &&
                        candidates.Count < 4096)
                        candidates[id] = new RadarCandidate(id, x, y, z, item.GetProperty("at_ms").GetInt64(), "unknown");
                }
                catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { }
            }
        }
        // Only the first 512 probe rows are read, and raw must be hex of at most 192 characters;
        // world_id and npc_code are optional and become null when absent or not an int32.
        var probe = new List<RadarProbeSample>();
        if (radar.TryGetProperty("probe", out var probes) && probes.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in probes.EnumerateArray().Take(512))
            {
                try
                {
                    var raw = p.GetProperty("raw").GetString() ?? "";
                    if (raw.Length > 192 || raw.Any(c => !Uri.IsHexDigit(c))) continue;
                    probe.Add(new RadarProbeSample(
                        p.GetProperty("sequence").GetInt64(), p.GetProperty("id").GetInt32(),
                        p.GetProperty("kind").GetString() ?? "", p.GetProperty("at_ms").GetInt64(), raw,
                        Int("world_id"), Int("npc_code")));
                    int? Int(string key) => p.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
                        ? number : null;
                }
                catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { }
            }
        }
        // Each candidate takes the kind of the newest probe sample with its id that is 0 to 100 ms
        // older and whose payload decodes to its coordinates. For example, a candidate at 5000
        // accepts a sample at 4950 but not one at 5010. npc-spawn samples must also carry the
        // mob's current code. Iterating a copy lets the loop replace entries.
        var byId = probe.ToLookup(p => p.Id);
        foreach (var (id, candidate) in candidates.ToArray())
        {
            var source = byId[id].Where(p =>
                    candidate.At - p.At is >= 0 and <= 100 &&
                    (p.Kind != "npc-spawn" || (result.TryGetValue(id, out var code) && p.NpcCode == code)) &&
                    PositionPayloadMatches(candidate, p))
                .MaxBy(p => p.At);
            if (source != null) candidates[id] = candidate with { Source = source.Kind };
        }
        // Paused is set only by a literal JSON true; a missing worldId gives a null World and a
        // missing localId gives 0.
        var next = new RadarFrame(DateTime.Now, radar.TryGetProperty("paused", out var paused) &&
            paused.ValueKind == JsonValueKind.True, result)
        {
            World = radar.TryGetProperty("worldId", out var world) &&
                    world.ValueKind == JsonValueKind.Number && world.TryGetInt32(out var value) ? value : null,
            LocalId = root.TryGetProperty("localId", out var local) && local.ValueKind == JsonValueKind.Number &&
                      local.TryGetInt32(out var localNumber) ? localNumber : 0,
            Candidates = candidates,
            Probe = probe.ToArray()
        };
        // Vitals are read after the probe list is built, so a newer npc-spawn sample can discard
        // an older hp reading.
        next = next with { Vitals = ReadVitals(root, result, probe) };
        return next;
    }

    /// <summary>
    /// Dead mobs are absent. A mob with no positive evidence timestamp counts as present, and any
    /// other mob needs an age of 0 to 8000 ms. With last 10000, now 18000 is present and 18001 is
    /// not; a future timestamp gives a negative age and counts as absent.
    /// </summary>
    internal static bool Present(RadarFrame frame, int id, long? now = null)
    {
        if (!Alive(frame, id)) return false;
        var last = frame.LastEvidence.GetValueOrDefault(id);
        if (frame.Candidates.TryGetValue(id, out var candidate)) last = Math.Max(last, candidate.At);
        if (frame.Vitals.TryGetValue(id, out var vital)) last = Math.Max(last, vital.At);
        if (last <= 0) return true;
        var age = (now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) - last;
        return age is >= 0 and <= PresenceMaxAgeMs;
    }

    /// <summary>
    /// Unlike CarryPositionSources, this method does not require a non-empty session. Evidence is
    /// carried over only while the mob keeps the same code; otherwise it starts at now and is
    /// raised to the newest candidate, vital or movement/spawn sample.
    /// </summary>
    internal static RadarFrame StampPresence(RadarFrame next, RadarFrame? previous, long now)
    {
        var sameWorld = previous is not null && next.Session == previous.Session &&
                        next.World == previous.World && next.LocalId == previous.LocalId;
        var result = new Dictionary<int, long>();
        var probes = next.Probe.ToLookup(p => p.Id);
        foreach (var (id, code) in next.Mobs)
        {
            var evidence = sameWorld && previous!.Mobs.GetValueOrDefault(id) == code
                ? previous.LastEvidence.GetValueOrDefault(id) : 0;
            if (evidence <= 0) evidence = now;
            if (next.Candidates.TryGetValue(id, out var candidate)) evidence = Math.Max(evidence, candidate.At);
            if (next.Vitals.TryGetValue(id, out var vital)) evidence = Math.Max(evidence, vital.At);
            // A sample without an NPC code counts for any code.
            foreach (var sample in probes[id].Where(p => p.Kind is "npc-spawn" or "movement" or "movement-short"
                                                             or "movement-zero" && (p.NpcCode == null || p.NpcCode == code)))
                evidence = Math.Max(evidence, sample.At);
            result[id] = evidence;
        }
        return next with { LastEvidence = result };
    }

    /// <summary>
    /// A mob with no hp reading counts as alive; hp 0 counts as dead.
    /// </summary>
    internal static bool Alive(RadarFrame frame, int id) =>
        !frame.Vitals.TryGetValue(id, out var vital) || vital.Hp > 0;

    /// <summary>
    /// Hp comes from the first 4096 radar.vitals rows and from the dps target with the root's
    /// currentHp and hpObservedAt. A mob can be reported by both sources; the newer timestamp wins,
    /// and a tie goes to the later source.
    /// </summary>
    private static IReadOnlyDictionary<int, RadarVital> ReadVitals(JsonElement root,
        IReadOnlyDictionary<int, int> mobs, List<RadarProbeSample> probe)
    {
        // Only JSON numbers that fit an int64 are accepted; a missing id becomes 0 and Add rejects
        // it.
        long? Number(JsonElement value, string key) =>
            value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var item) &&
            item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var number) ? number : null;
        var result = new Dictionary<int, RadarVital>();
        var newestSpawns = probe.Where(p => p.Kind == "npc-spawn").GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.Max(p => p.At));
        // Add rejects out-of-range ids, negative hp, non-positive timestamps and ids not among the
        // mobs. It also rejects readings older than the mob's newest npc-spawn, since those
        // predate a respawn.
        void Add(long id, long? hp, long? at)
        {
            if (id is <= 0 or > int.MaxValue || hp is null or < 0 || at is null or <= 0 ||
                !mobs.TryGetValue((int)id, out var code) ||
                (newestSpawns.TryGetValue((int)id, out var newest) && newest > at.Value)) return;
            if (result.TryGetValue((int)id, out var old) && old.At > at.Value) return;
            result[(int)id] = new RadarVital(hp.Value, at.Value, code);
        }
        if (root.TryGetProperty("radar", out var radar) && radar.TryGetProperty("vitals", out var rows) &&
            rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in rows.EnumerateArray().Take(4096)) Add(Number(x, "id") ?? 0, Number(x, "hp"), Number(x, "at"));
        }
        if (root.TryGetProperty("dps", out var dps))
            Add(Number(dps, "targetId") ?? 0, Number(root, "currentHp"), Number(root, "hpObservedAt"));
        return result;
    }

    /// <summary>
    /// Picks where three floats sit in the decoded payload. Movement needs exactly 12 bytes read
    /// from offset 0. Position needs id 0, 23 bytes and five leading zero bytes, read from offset
    /// 5. Spawn needs at least 21 bytes, read from offset 9.
    /// </summary>
    internal static bool PositionPayloadMatches(RadarCandidate candidate, RadarProbeSample sample)
    {
        var offset = sample.Kind switch
        {
            "movement" when sample.Raw.Length == 24 => 0,
            "position" when sample.Id == 0 && sample.Raw.Length == 46 && sample.Raw.StartsWith("0000000000", StringComparison.Ordinal) => 5,
            "npc-spawn" when sample.Raw.Length >= 42 => 9,
            _ => -1
        };
        if (offset < 0) return false;
        byte[] bytes;
        // An odd-length raw string fails hex decoding here and counts as no match.
        try { bytes = Convert.FromHexString(sample.Raw); } catch (FormatException) { return false; }
        double[] expected = [candidate.X, candidate.Y, candidate.Z];
        // BitConverter reads in machine byte order. The tolerance is the larger of 1e-6 and 1e-7
        // times the expected value, so an expected 1000 allows 0.0001.
        return Enumerable.Range(0, 3).All(i =>
        {
            var actual = BitConverter.ToSingle(bytes, offset + i * 4);
            return float.IsFinite(actual) && double.IsFinite(expected[i]) &&
                   Math.Abs(actual - expected[i]) <= Math.Max(0.000001, Math.Abs(expected[i]) * 0.0000001);
        });
    }

    /// <summary>
    /// Merging happens only when both frames share a non-empty session, world and local id.
    /// </summary>
    internal static RadarFrame CarryPositionSources(RadarFrame next, RadarFrame? previous)
    {
        var same = previous is not null && next.Session != Guid.Empty &&
            next.Session == previous.Session && next.World == previous.World && next.LocalId == previous.LocalId;
        if (!same) return next;
        var candidates = new Dictionary<int, RadarCandidate>(next.Candidates);
        var vitals = new Dictionary<int, RadarVital>(next.Vitals);
        var newestSpawns = next.Probe.Where(p => p.Kind == "npc-spawn").GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.Max(p => p.At));
        foreach (var (id, vital) in previous!.Vitals)
        {
            // An older vital survives while the mob keeps the same code, no spawn came after it,
            // and it is newer than any current reading.
            if (next.Mobs.TryGetValue(id, out var code) && code == vital.NpcCode &&
                (!newestSpawns.TryGetValue(id, out var spawned) || spawned <= vital.At) &&
                (!vitals.TryGetValue(id, out var current) || current.At < vital.At)) vitals[id] = vital;
        }
        foreach (var (id, candidate) in next.Candidates)
        {
            // An unmatched candidate inherits the previous source only if timestamp, coordinates
            // and mob code are unchanged.
            if (candidate.Source == "unknown" &&
                previous.Candidates.TryGetValue(id, out var old) && old.Source != "unknown" &&
                old.At == candidate.At && old.X == candidate.X && old.Y == candidate.Y && old.Z == candidate.Z &&
                next.Mobs.GetValueOrDefault(id) == previous.Mobs.GetValueOrDefault(id))
                candidates[id] = candidate with { Source = old.Source };
        }
        return next with { Candidates = candidates, Vitals = vitals };
    }

    /// <summary>
    /// When includeCompleted is false, returns the first link whose pet is map-eligible; returns
    /// null when the code has no links.
    /// </summary>
    internal static PetRadarLink? FarmLink(MeterPreferences preferences, int code, bool includeCompleted = false)
    {
        if (!linksByNpc.Value.TryGetValue(code, out var links)) return null;
        return links.FirstOrDefault(p => includeCompleted || PetCollection.MapEligible(preferences, p.PetId));
    }

    /// <summary>
    /// A missing or paused frame gives an empty summary. A pet linked to several present codes
    /// appears once per code. Known includes completed pets, and HiddenCompleted is 0 when
    /// completed pets are shown. Favorites sort first, then by name.
    /// </summary>
    internal static Summary Analyze(RadarFrame? frame, MeterPreferences preferences)
    {
        if (frame is null || frame.Paused) return new Summary(0, 0, 0, []);
        var mobs = frame.Mobs.Where(p => Present(frame, p.Key)).ToArray();
        var counts = mobs.Select(p => p.Value).GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
        var all = new List<RadarPet>();
        foreach (var (code, mobCount) in counts)
            if (linksByNpc.Value.TryGetValue(code, out var links))
                all.AddRange(links.Select(l => new RadarPet(petsById.Value[l.PetId], l.Monster, mobCount, code)));
        var hidden = all.Count(p => PetCollection.FarmState(preferences, p.Pet.Id)?.Completed == true);
        var visible = all
            .Where(p => preferences.RadarShowCompletedPets ||
                        PetCollection.FarmState(preferences, p.Pet.Id)?.Completed != true)
            .OrderByDescending(p => PetCollection.State(preferences, p.Pet.Id).Favorite).ThenBy(p => p.Pet.Name).ToArray();
        return new Summary(mobs.Length, all.Count,
            preferences.RadarShowCompletedPets ? 0 : hidden, visible);
    }

    internal static RadarPet[] Match(RadarFrame? frame, MeterPreferences preferences) =>
        Analyze(frame, preferences).Visible;

    internal sealed record Summary(int Received, int Known, int HiddenCompleted, RadarPet[] Visible);
    /// <summary>
    /// ToDictionary throws if the collection holds duplicate pet ids.
    /// </summary>
    private static readonly Lazy<Dictionary<string, CollectionPet>> petsById =
        new(() => PetCollection.Catalog.Items.ToDictionary(p => p.Id));
    /// <summary>
    /// Links whose pet is not in the collection are dropped, so Analyze's petsById lookup always
    /// finds the pet.
    /// </summary>
    private static readonly Lazy<Dictionary<int, PetRadarLink[]>> linksByNpc = new(() => Catalog.Items
        .Where(l => petsById.Value.ContainsKey(l.PetId)).GroupBy(l => l.NpcCode)
        .ToDictionary(g => g.Key, g => g.ToArray()));
}
