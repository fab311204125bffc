/*
 * Keeps the latest validated routine state for each profile and saves it as JSON under the given
 * root, tracking which profile is current. The constructor loads the file only if it passes every
 * validity check; otherwise the store starts empty. Apply checks each incoming routine and lets
 * RoutineArenaTracker update the arena ledgers. It then merges the routine with the profile's
 * stored value and evicts the oldest profile once 64 are held. Finally it saves through a
 * throttled Flush and raises Changed. SamePeriod compares two timestamps against the game's reset
 * schedule for a region.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obronex.Meter;
internal sealed class AutoRoutineStore
{
    /// <summary>
    /// Persisted shape: a file whose Version is not 1 is ignored on load, and Current is the
    /// profile key read by the Current property.
    /// </summary>
    private sealed class Document
    {
        public int Version { get; set; } = 1;
        public string Current { get; set; } = "";
        public Dictionary<string, LiveRoutine> Profiles { get; set; } = [];
        public Dictionary<string, RoutineArenaLedger> Arenas { get; set; } = [];
    }
    private readonly string file;
    private Document document = new();
    /// <summary>
    /// Time of the last successful save, in the same units as the now argument; Flush compares it
    /// against a 5000 gap.
    /// </summary>
    private long lastSave;
    private bool dirty;
    /// <summary>
    /// The last accepted instance and region, so a repeat call with the same object, region and
    /// current profile returns before validation.
    /// </summary>
    private LiveRoutine? lastIncoming;
    private string lastRegion = "";
    internal event Action? Changed;
    internal AutoRoutineStore(string root)
    {
        file = Path.Combine(root, "automatic-routines.json");
        try
        {
            // Files over 2,000,000 bytes, or any file breaking the version, count or Valid rules,
            // leave the empty document in place.
            if (File.Exists(file) && new FileInfo(file).Length <= 2_000_000)
            {
                var loaded = JsonSerializer.Deserialize<Document>(File.ReadAllText(file));
                if (loaded?.Version == 1 && loaded.Current is not null && loaded.Profiles is not null && loaded.Profiles.Count <= 64&&loaded.Profiles.Values.All(Valid))
                {
                    loaded.Arenas??=[];
                    // Keep only arena ledgers whose profile was loaded and whose own Valid check
                    // passes.
                    loaded.Arenas=loaded.Arenas.Where(p=>loaded.Profiles.ContainsKey(p.Key)&&p.Value is not null&&p.Value.Valid).ToDictionary();
                    document=loaded;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { document = new(); }
    }
    private static bool Bounded(long? n, long max)=>!n.HasValue|| n.Value>= 0 && n.Value<= max;
    /// <summary>
    /// Name must be 1 to 120 characters and Server 1000 to 2999. Collection sizes are capped, and
    /// null optional numbers pass Bounded. Durations may not exceed 366 days in milliseconds, and
    /// ObservedAt may be at most 5000 ms ahead of the clock.
    /// </summary>
    private static bool Valid(LiveRoutine? v)=>v is { Name.Length: > 0 and <= 120 } and { Server: >= 1000 and< 3000 }
        && v.Counters is not null&&v.Gains is not null&&v.Values is not null&& v.Counters.Count<=512&&v.Gains.Count<=64&&v.Values.Count<=256
        && v.Counters.Values.All(c=>c is not null&& c.At >= 0 &&Bounded(c.Left,uint.MaxValue)&&Bounded(c.Charged,uint.MaxValue)&&Bounded(c.TimeLeftMs,366L*24*60*60*1000)&&Bounded(c.ChargedTimeMs,366L*24*60*60*1000))
        && v.Gains.Values.All(g=>g is not null&& g.At>= 0&&Bounded(g.Value,long.MaxValue)&&Bounded(g.Limit,long.MaxValue))
        && v.Values.Values.All(n=>n>= 0 && n<=uint.MaxValue) && v.ObservedAt > 0 &&v.ObservedAt-DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()<=5000;
    internal LiveRoutine? ForProfile(string profile)=>document.Profiles.GetValueOrDefault(profile);
    internal LiveRoutine? Current=>document.Profiles.GetValueOrDefault(document.Current);
    internal bool Apply(LiveRoutine? value, long now, string region = "Europe")
    {
        if (value is not null && ReferenceEquals(lastIncoming, value) && document.Current == value.Profile && lastRegion == region) return false;
        if (!Valid(value)) return false;
        lastIncoming = value;
        lastRegion = region;
        var previous = document.Profiles.GetValueOrDefault(value!.Profile);
        // The same revision and observation time for the already-current profile means nothing new
        // to store.
        if (previous?.Revision == value.Revision && previous.ObservedAt == value.ObservedAt && document.Current == value.Profile) return false;
        value = RoutineArenaTracker.Observe(value, previous, document.Arenas, region, now);
        if (previous is not null)
        {
            // Counters are an authoritative cumulative snapshot. Do not inherit XP or group
            // counts carried forward from an old packet once the client has supplied one.
            var counters = value.CounterSnapshotAt > 0
                ? value.Counters
                : previous.Counters.Concat(value.Counters).GroupBy(c => c.Key).Select(g => g.OrderByDescending(c => c.Value.At).First()).ToDictionary();
            // Gains always merge by key, keeping the entry with the latest At; on a tie the
            // previous entry wins because the ordering is stable and previous comes first.
            var gains = previous.Gains.Concat(value.Gains).GroupBy(g => g.Key).ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Value.At).First().Value);
            value = value with
            {
                Counters = counters,
                CounterSnapshotAt = value.CounterSnapshotAt > 0 ? value.CounterSnapshotAt : previous.CounterSnapshotAt,
                CountersAt = Math.Max(value.CountersAt, previous.CountersAt),
                Gains = gains,
                DutyCompleted = value.DutyAt > 0 ? value.DutyCompleted : previous.DutyCompleted,
                DutyAt = value.DutyAt > 0 ? value.DutyAt : previous.DutyAt,
                Values = value.ValuesAt > 0 || value.Values.Count > 0 ? value.Values : previous.Values,
                ValuesAt = Math.Max(value.ValuesAt, previous.ValuesAt),
                MembershipAt = value.MembershipAt > 0 ? value.MembershipAt : previous.MembershipAt,
                MembershipUntilMs = value.MembershipAt > 0 ? value.MembershipUntilMs : previous.MembershipUntilMs,
                Arenas = value.ArenasAt > 0 ? value.Arenas : previous.Arenas,
                ArenasAt = Math.Max(value.ArenasAt, previous.ArenasAt)
            };
        }
        // At 64 profiles, a new profile evicts the one with the smallest ObservedAt together with
        // its arena ledger.
        if (document.Profiles.Count >= 64 && !document.Profiles.ContainsKey(value.Profile))
        {
            var obsolete=document.Profiles.OrderBy(p=>p.Value.ObservedAt).First().Key;
            document.Profiles.Remove(obsolete);document.Arenas.Remove(obsolete);
        }
        document.Current=value.Profile;document.Profiles[value.Profile]=value;dirty=true;Flush(now);Changed?.Invoke();return true;
    }
    internal void Flush(long now, bool force = false)
    {
        // With lastSave at 3000, a call at now 7000 is skipped unless forced, and one at 8000
        // writes.
        if (!dirty || (!force && now - lastSave < 5_000)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writing a temporary file and then moving it over the target means a failed write
            // leaves the old file intact; dirty stays true, so a later Flush retries.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(document));File.Move(file + ".tmp", file, true);
            lastSave = now;dirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Timestamps not after zero, or more than 5000 ms in the future, never match. Otherwise the
    /// schedule whose Id equals period is looked up and both times' window starts are compared.
    /// </summary>
    internal static bool SamePeriod(long observedAt,string region,string period,DateTimeOffset now)
    {
        if(observedAt<=0|| observedAt>now.ToUnixTimeMilliseconds()+5000)return false;
        // Routine ownership is defined by the game reset, not by the server's UTC calendar day.
        // Europe/Global old reset is exclusive; a timestamp exactly on a new reset belongs to
        // that new period and must invalidate the previous counters.
        try{var schedule=OverlaySchedules.Entries(region,1).Single(e=>e.Id==period);return OverlaySchedules.Window(schedule,region,DateTimeOffset.FromUnixTimeMilliseconds(observedAt).AddTicks(1)).Start==OverlaySchedules.Window(schedule,region,now.AddTicks(1)).Start;}
        catch(ArgumentOutOfRangeException){return false;}
    }
}
