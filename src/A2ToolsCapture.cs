using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Diagnostics;

namespace Obronex.Meter;

internal sealed class A2ToolsCapture : IDisposable
{
    // ─── AionLive P/Invoke ───────────────────────────────────────────────────────────
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Create();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Destroy(nint engine);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nuint FeedEngine(nint engine, byte[] bytes, nuint length, long timestamp);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeString(nint text);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void PauseEngine(nint engine, int paused);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ReadEngine(nint engine);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ResetEngine(nint engine);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int StartEngine(nint engine);
    private static readonly ConcurrentDictionary<string, nint> Modules = new();

    private readonly CaptureContinuity? continuity;
    private readonly Guid petSession = Guid.NewGuid();

    private readonly Dictionary<(int Target, long Battle), Guid> sessions = new();
    private readonly NativePvpTracker pvp = new();
    private long nextDiagnosticAt;
    private long lastCpuTick;
    private double previousCpuSeconds;
    private readonly Dictionary<(int Target, long Start, int Player), (DateTime First, DateTime Last)> trainingTimes = new();
    public string PlayerName { get; private set; } = "";
    private readonly nint library;
    private readonly nint engine;
    private readonly Destroy destroy;
    private readonly StartEngine start;
    private readonly PauseEngine pause;
    private readonly ResetEngine reset;
    private readonly ReadEngine read;
    private readonly FreeString free;
    private readonly FeedEngine feed;
    private DateTime? lastPersonalHit;
    private bool disposed;
    public string Status { get; private set; } = "LOCAL · Moteur AionLive · recherche du flux AION 2";
    public NetworkPingSnapshot Ping { get; private set; } = new(null, null, null, null, null, 0);
    public List<(long TimestampMs, int PingMs)> PingHistory { get; } = new();
    internal RadarFrame? Radar { get; private set; }
    internal LiveGroup? Group { get; private set; }
    internal LivePetCollection? Pets { get; private set; }
    internal LiveGameData? GameData { get; private set; }
    internal PvpSessionSnapshot? Pvp => pvp.Current;

    public HistorySessionSnapshot? Current { get; private set; }

    internal LiveCharacterIdentity? LiveIdentity { get; private set; }

    internal static LiveCharacterIdentity? ReadLiveIdentity(JsonElement profile)
    {
        var name = Text(profile, "name");
        var cls = LiveIdentityResolver.ClassLabel(Text(profile, "class"));
        var level = (int)Number(profile, "level", 0);
        return name.Length > 0 && cls.Length > 0
            ? new(name, cls, level is >= 1 and <= 45 ? level : 0, (int)Number(profile, "serverId"), "Moteur AionLive · données du jeu")
            : null;
    }
    private T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    internal A2ToolsCapture(CaptureContinuity connection)
    {
        continuity = connection;
        petSession = connection.Session;
    }
    /// <summary>
    /// Continuous mode talks to a shared capture through CaptureContinuity and loads no native
    /// code. The native delegates stay null in that mode.
    /// </summary>
    internal A2ToolsCapture(bool continuous = false)
    {
        if (continuous)
        {
            continuity = new CaptureContinuity(null, true);
            petSession = continuity.Session;
            return;
        }
        var path = StageEngine(true);
        // Caches one handle per path for the whole process, so repeated captures load the library
        // once and never unload it.
        library = Modules.GetOrAdd(path, NativeLibrary.Load);
        try
        {
            destroy = Export<Destroy>("a2_destroy");
            start = Export<StartEngine>("a2_start");
            pause = Export<PauseEngine>("a2_pause");
            reset = Export<ResetEngine>("a2_reset");
            read = Export<ReadEngine>("a2_snapshot");
            free = Export<FreeString>("a2_free");
            feed = Export<FeedEngine>("a2_feed");
            var create = Export<Create>("a2_create");
            engine = create();
            if (engine == IntPtr.Zero) throw new InvalidOperationException("Initialisation A2Tools impossible.");
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Writes the embedded engine to its folder under Regions.Root and returns its path; verify
    /// also reads back a copy already there.
    /// </summary>
    internal static string StageEngine(bool verify)
    {
        using var stream = typeof(A2ToolsCapture).Assembly.GetManifestResourceStream("Obronex.A2Tools.dll")
            ?? throw new FileNotFoundException("Le moteur AionLive manque dans cette version.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // The folder is named after the SHA-256 of the embedded DLL. Different builds therefore
        // never overwrite a library that another process may have loaded.
        var location = Path.Combine(Regions.Root, "native", Convert.ToHexString(SHA256.HashData(bytes)));
        Directory.CreateDirectory(location);
        var path = Path.Combine(location, "obronex_a2tools.dll");
        // An existing file is reused only if its hash matches the embedded bytes. A truncated or
        // altered copy is rewritten.
        if (!File.Exists(path) || verify && !SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(bytes)))
        {
            // Writes to a uniquely named temp file and then moves it over the target. Concurrent
            // starts never load a partly written DLL.
            var temporaryFile = path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporaryFile, bytes);
            File.Move(temporaryFile, path, true);
        }
        return path;
    }

    public void Start()
    {
        if (continuity is not null) { continuity.Request("start"); return; }
        var result = start(engine);
        // Nonzero start codes map to messages: -2 means Npcap failed to load, -3 means no
        // interface, and any other code gets a generic retry message.
        if (result != 0) throw new InvalidOperationException(
            result == -2 ? "Npcap n’a pas pu être chargé. Vérifie son installation, puis relance AionLive." :
            result == -3 ? "Aucune interface réseau disponible. Vérifie Npcap et ses autorisations." :
            "La capture locale n’a pas pu démarrer. Relance AionLive.");
    }
    internal void CancelPreservation() => continuity?.CancelPreservation();
    internal void PreserveForUpdate() => continuity?.PreserveForUpdate();
    private void WriteCaptureDiagnostic(JsonElement root)
    {
        var now = Environment.TickCount64;
        // Throttles diagnostics to one write every 5000 ms of TickCount64.
        if (now < nextDiagnosticAt) return;
        nextDiagnosticAt = now + 5000;
        try
        {
            using var app = Process.GetCurrentProcess();
            // In continuous mode the capture runs in a separate process, so its CPU, memory and
            // threads are added to this process's figures.
            using var shared = continuity is null ? null : Process.GetProcessById(continuity.ProcessId);
            var cpuSeconds = app.TotalProcessorTime.TotalSeconds + (shared?.TotalProcessorTime.TotalSeconds ?? 0);
            // Gives CPU percent of the whole machine. CPU seconds × 1000 convert to ms and × 100
            // give percent, hence 100000. For example, 0.5 s of CPU over 5000 ms on 4 cores gives
            // 0.5·100000 / (5000·4) = 2.5 %. The first sample has no baseline and reports null.
            // The result is clamped to 0–100.
            double? cpu = lastCpuTick > 0 && now > lastCpuTick
                ? Math.Round(Math.Clamp((cpuSeconds - previousCpuSeconds) * 100000 / ((now - lastCpuTick) * Math.Max(1, Environment.ProcessorCount)), 0, 100), 2)
                : null;
            lastCpuTick = now;
            previousCpuSeconds = cpuSeconds;
            var metric = new
            {
                cpuPercent = cpu,
                memoryMb = Math.Round((app.WorkingSet64 + (shared?.WorkingSet64 ?? 0)) / 1048576.0, 1),
                privateMemoryMb = Math.Round((app.PrivateMemorySize64 + (shared?.PrivateMemorySize64 ?? 0)) / 1048576.0, 1),
                threads = app.Threads.Count + (shared?.Threads.Count ?? 0),
                logicalProcessors = Environment.ProcessorCount,
                sharedCapture = continuity is not null
            };
            var capture = Child(Child(root, "capture"), "network");
            var wanted = new[] { "packets", "payloads", "dropped", "readErrors", "active", "failed", "opened", "attempted" };
            var counters = new Dictionary<string, long>();
            foreach (var name in wanted) counters[name] = Number(capture, name);
            var state = Text(capture, "state");
            state = state is "active" or "running" or "starting" or "stopped" or "blocked" ? state : "unknown";
            var dps = Child(root, "dps");
            var currentHp = Number(root, "currentHp", Number(dps, "targetCurrentHp", -1));
            var maxHp = Number(root, "maxHp", Number(dps, "targetMaxHp"));
            var hpObservedAt = Number(root, "hpObservedAt");
            var diagnostic = new
            {
                writtenAt = DateTimeOffset.UtcNow,
                version = typeof(A2ToolsCapture).Assembly.GetName().Version?.ToString(),
                capturePipeline = "official-0.9.19-capture+pet-observer",
                captureState = state,
                captureCounters = counters,
                meter = metric,
                port = Number(root, "port") > 0,
                localPlayerFound = Number(root, "localId") > 0,
                pets = new
                {
                    radarAvailable = Child(Child(root, "radar"), "mobs").ValueKind == JsonValueKind.Object,
                    groupEntries = Child(Child(root, "radar"), "mobs").ValueKind == JsonValueKind.Object ? Child(Child(root, "radar"), "mobs").EnumerateObject().Count() : 0,
                    summonEntries = Number(Child(root, "capture"), "npcCount"),
                    publishedPets = Child(root, "mobs").ValueKind == JsonValueKind.Object ? Child(root, "mobs").EnumerateObject().Count() : 0,
                    targetResolutionPaused = Flag(Child(root, "radar"), "paused"),
                    publishedPetTypes = Child(Child(root, "radar"), "mobs").ValueKind == JsonValueKind.Object
                        ? Child(Child(root, "radar"), "mobs").EnumerateObject().Select(x => x.Value).Where(x => x.ValueKind == JsonValueKind.Number)
                            .Select(x => x.GetInt32()).GroupBy(x => x).OrderByDescending(x => x.Count()).Take(32)
                            .Select(x => new { actorType = x.Key, count = x.Count() }).ToArray()
                        : null
                },
                party = new
                {
                    partyAvailable = Child(root, "party").ValueKind == JsonValueKind.Array,
                    partyEntries = Array(Child(root, "party")).Length,
                    partyTimestamp = Number(root, "partyObservedAt") > 0
                },
                target = new
                {
                    targetGiven = Number(dps, "targetId") > 0,
                    targetBossFlag = Flag(dps, "targetIsBoss"),
                    targetCurrentHp = currentHp < 0 ? (long?)null : currentHp,
                    targetMaxHp = maxHp <= 0 ? (long?)null : maxHp,
                    targetMaxHpConfirmed = Flag(root, "maxHpConfirmed"),
                    targetHpAgeMs = hpObservedAt <= 0 ? (long?)null : Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - hpObservedAt)
                }
            };
            var path = Path.Combine(AppContext.BaseDirectory, "Diagnostic-capture-AionLive.json");
            // Writes to .tmp and then replaces the target, so a reader never sees a half-written
            // file.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(diagnostic, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path + ".tmp", path, true);
        }
        catch { }
    }
    public void SetPaused(bool value) { if (continuity is not null) { continuity.Request(value ? "pause" : "resume"); return; } pause(engine, value ? 1 : 0); }
    public void Reset()
    {
        // Forgetting the last frame forces the next snapshot to be fully decoded after the reset.
        previousFrame = null;
        if (continuity is not null) continuity.Request("reset"); else reset(engine);
        pvp.Reset();
        lastPersonalHit = null;
        trainingTimes.Clear();
        Current = null;
        PingHistory.Clear();
        sessions.Clear();
    }
    internal nuint Feed(byte[] bytes, long timestamp)
    {
        // Raw byte injection exists only for the in-process engine.
        if (continuity is null) return feed(engine, bytes, (nuint)bytes.Length, timestamp);
        throw new InvalidOperationException("Injection indisponible en capture continue.");
    }
    internal string ReadJson()
    {
        if (continuity is not null) return continuity.Request("snapshot");
        var pointer = read(engine);
        if (pointer == IntPtr.Zero) throw new InvalidOperationException("Lecture A2Tools impossible.");
        // The native string is freed even if conversion throws. The pointer must not be used after
        // this call.
        try { return Marshal.PtrToStringUTF8(pointer)!; } finally { free(pointer); }
    }
    // ─── Helpers JSON robustes (corriger le cast silencieux sur JSON malformé) ───
    private static long Number(JsonElement value, string key, long fallback = 0)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var child) && child.ValueKind == JsonValueKind.Number && child.TryGetDouble(out var result) ? (long)result : fallback;
    private static string Text(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var child) && child.ValueKind == JsonValueKind.String ? child.GetString() ?? "" : "";
    private static JsonElement Child(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var child) ? child : default;
    private static JsonElement[] Array(JsonElement value)
        => value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToArray() : System.Array.Empty<JsonElement>();
    private static bool Flag(JsonElement value, string key) => Child(value, key).ValueKind == JsonValueKind.True;
    /// <summary>
    /// Clamps to the range DateTimeOffset accepts. 253402300799999 ms is the last millisecond of
    /// year 9999, and negative values become the Unix epoch.
    /// </summary>
    private static DateTime Time(long unix) => DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(unix, 0, 253402300799999)).LocalDateTime;
    /// <summary>Nombre de ticks identiques réutilisés sans reparser ni réécrire le résultat.</summary>
    internal long UnchangedFramesReused { get; private set; }

    private string? previousFrame;
    private EntityTracker? previousEntities;
    private long previousIdentityRevision;
    private bool previousGroupOnly;
    private void RememberFrame(string frame, EntityTracker entities, bool groupOnly)
    {
        // Frames over 2,000,000 characters are not kept. Every such frame is parsed again, which
        // keeps a very large string from staying alive between ticks.
        if (frame.Length <= 2_000_000)
        {
            previousFrame = frame;
            previousEntities = entities;
            previousIdentityRevision = entities.IdentityRevision;
            previousGroupOnly = groupOnly;
        }
    }

    internal HistorySessionSnapshot? Poll(EntityTracker entities, bool groupOnly = false)
        => DecodeFrame(ReadJson(), entities, groupOnly);

    /// <summary>
    /// Returns the previous snapshot without parsing when the text, the tracker instance, its
    /// identity revision and the groupOnly flag all match the last decoded frame. A change in any
    /// of the four forces a full decode, because names and party filtering depend on them.
    /// </summary>
    internal HistorySessionSnapshot? DecodeFrame(string frame, EntityTracker entities, bool groupOnly = false)
    {
        // Le démon émet un snapshot inchangé au rythme du tick si aucun paquet n'est arrivé : tout reparser et tout réallouer
        // alors que rien n'a changé. Les sous-objets immuables suivent la même règle.
        if (frame == previousFrame && ReferenceEquals(entities, previousEntities)
            && previousIdentityRevision == entities.IdentityRevision && previousGroupOnly == groupOnly)
        {
            // On the reuse path the frame is parsed only when a diagnostic is due, at most once
            // every 5 s.
            if (Environment.TickCount64 >= nextDiagnosticAt)
            {
                using var diagnostic = JsonDocument.Parse(frame);
                WriteCaptureDiagnostic(diagnostic.RootElement);
            }
            // Presence time still moves forward on reused frames, so the radar does not look stale
            // while the game sends nothing new.
            if (Radar is not null) Radar = Radar with { ObservedAt = DateTime.Now };
            UnchangedFramesReused++;
            return Current;
        }
        // Cleared before parsing so that a frame which throws part way is never treated as
        // "unchanged" on the next tick. Only the final RememberFrame call re-arms the shortcut.
        previousFrame = null;
        using var document = JsonDocument.Parse(frame);
        var root = document.RootElement;
        WriteCaptureDiagnostic(root);
        var parsedPets = PetRadar.Parse(root);
        Radar = parsedPets is null ? null : PetRadar.StampPresence(
            PetRadar.CarryPositionSources(parsedPets with { Session = petSession }, Radar), Radar, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Group = LiveGroup.Read(root);
        Pets = LivePetCollection.Read(root, petSession);
        var dps = Child(root, "dps");
        var details = Child(root, "details");
        var context = Child(root, "context");
        GameData = LiveGameData.Read(root, GameData);
        pvp.Update(root);
        var local = (int)Number(root, "localId");
        var profile = Child(root, "profile");
        // Les fiches envoyées par le jeu répondent aux personnes réelles de la table; elles ne sont jamais des invocations.
        var actors = Array(Child(context, "actors")).ToDictionary(a => (int)Number(a, "actorId"));
        var pvpRoot = Child(root, "pvp");
        var summons = Child(pvpRoot, "summons");
        foreach (var hit in Array(Child(pvpRoot, "hits")))
        {
            var actor = (int)Number(hit, "actor");
            // Counts hits by the local player or by a summon whose owner entry equals the local
            // id. With no local id nothing is counted.
            if (local <= 0 || actor != local && Number(summons, actor.ToString()) != local) continue;
            var at = Number(hit, "at");
            if (Number(hit, "damage") <= 0 || at <= 0) continue;
            var time = Time(at);
            // Keeps lastPersonalHit monotonic, so older hits in a later frame never move it
            // backwards.
            if (lastPersonalHit is not null && time <= lastPersonalHit) continue;
            lastPersonalHit = time;
        }
        var partyNames = Array(Child(root, "party")).Select(p => Text(p, "name")).ToHashSet(StringComparer.Ordinal);
        PlayerName = PlayerNames.Known(Text(profile, "name"), local)
            ? Text(profile, "name")
            : entities.GetPlayerEntity(local) is { IsIdentified: true } self ? self.Name : "";
        LiveIdentity = ReadLiveIdentity(profile);
        if (local > 0)
        {
            entities.ConfirmCurrentUserSession(local);
            // Maps the profile class text to numeric class ids 11–19. Unrecognised text gives 0.
            var currentClass = Text(profile, "class") switch
            {
                "Gladiator" => 11, "Templar" => 12, "Assassin" => 13, "Ranger" => 14, "Sorcerer" => 15,
                "Elementalist" => 16, "Cleric" => 17, "Chanter" => 18, "Fighter" => 19, _ => 0
            };
            entities.GetOrCreateSessionPlayer(local, AionDpsMeter.Core.GameData.Services.GameDataProvider.Instance.Classes.GetById(currentClass));
            if (PlayerName.Length > 0) entities.SetSessionPlayerName(local, PlayerName, 0, "", true);
            // The level is accepted here in the range 1–100, which is wider than the 1–45 used by
            // ReadLiveIdentity.
            if (entities.GetCurrentUserPlayer() is { } currentPlayer && Number(profile, "level") is > 0 and <= 100)
                currentPlayer.CharacterLevel = (int)Number(profile, "level");
        }
        var ping = (int)Number(root, "ping");
        Ping = new NetworkPingSnapshot(ping > 0 ? ping : null, null, null, null, null, 0);
        // The ping history is replaced, not appended, because each snapshot carries the full
        // series.
        PingHistory.Clear();
        foreach (var sample in Array(Child(root, "pingHistory")))
            PingHistory.Add((Number(sample, "tsMs"), (int)Number(sample, "pingMs")));
        var targetId = (int)Number(dps, "targetId");
        var map = Child(dps, "map");
        Status = CaptureMessage(root);
        // Without a target or a damage map there is no session. The frame is still remembered so
        // identical frames skip parsing.
        if (targetId == 0 || map.ValueKind != JsonValueKind.Object) { Current = null; RememberFrame(frame, entities, groupOnly); return null; }
        var startMs = Number(details, "startTime");
        if (startMs <= 0) { Current = null; RememberFrame(frame, entities, groupOnly); return null; }
        var start = Time(startMs);
        var end = Time(startMs + Number(dps, "battleTime"));
        DateTime? trainingLastHit = null;
        // For training dummies, the session span is narrowed to the first and last damaging hit by
        // the player or their summons on this target since startMs. It is not taken from the
        // reported battle time.
        if (Flag(root, "isDummy") && local > 0)
        {
            var training = (targetId, startMs, local);
            foreach (var hit in Array(Child(pvpRoot, "hits")))
            {
                var actor = (int)Number(hit, "actor");
                var rawMs = Number(hit, "at");
                if (Number(hit, "target") != targetId || Number(hit, "damage") <= 0 || rawMs < startMs) continue;
                if (actor != local && Number(summons, actor.ToString()) != local) continue;
                var hitAt = Time(rawMs);
                if (trainingTimes.TryGetValue(training, out var interval))
                    trainingTimes[training] = (hitAt < interval.First ? hitAt : interval.First, hitAt > interval.Last ? hitAt : interval.Last);
                else
                {
                    // Keeps at most 32 training intervals by dropping one entry before adding a
                    // new one.
                    if (trainingTimes.Count >= 32) trainingTimes.Remove(trainingTimes.Keys.First());
                    trainingTimes[training] = (hitAt, hitAt);
                }
            }
            if (trainingTimes.TryGetValue(training, out var exact))
            {
                start = exact.First;
                end = exact.Last;
                trainingLastHit = exact.Last;
            }
        }
        var deaths = Array(Child(root, "deaths"));
        // Deaths are trusted only if the list exists and any truncation happened before this
        // session started. Otherwise the counts may be missing earlier deaths.
        var deathsObserved = Child(root, "deaths").ValueKind == JsonValueKind.Array
            && Number(root, "deathsTruncatedAt") < startMs;
        var players = new List<PlayerStats>();
        var skillsByPlayer = new Dictionary<long, IReadOnlyCollection<SkillStats>>();
        var skills = Array(Child(details, "skills"));
        foreach (var entry in map.EnumerateObject())
        {
            if (!int.TryParse(entry.Name, out var id)) continue;
            // A2Tools couvre tout le trafic capturé; l’application de surveillance publie uniquement notre personnage.
            if (Flag(root, "isDummy") && (local <= 0 || id != local)) continue;
            var actor = actors.GetValueOrDefault(id);
            var classId = (int)Number(actor, "jobId");
            var characterClass = AionDpsMeter.Core.GameData.Services.GameDataProvider.Instance.Classes.GetById(classId);
            var name = PlayerNames.Resolve(id, local, root, actor, entry.Value, entities);
            // Party filtering compares resolved names, so a player whose name does not match any
            // party entry is hidden in group-only mode.
            if (groupOnly && id != local && !partyNames.Contains(name)) continue;
            entities.GetOrCreateSessionPlayer(id, characterClass);
            // "Player_" names are placeholders and are not written into the tracker, so a real
            // name learned elsewhere is not overwritten.
            if (!name.StartsWith("Player_")) entities.SetSessionPlayerName(id, name, (int)Number(entry.Value, "combatPower"), "", id == local);
            var playerSkills = skills.Where(s => Number(s, "actorId") == id).Select(s => new SkillStats
            {
                SkillId = Number(s, "code"), SkillIcon = CombatSkillIcons.Url(Number(s, "code")), SkillName = Text(s, "name"), TotalDamage = Number(s, "dmg"),
                HitCount = (int)Number(s, "time"), CriticalHits = (int)Number(s, "crit"), BackAttacks = (int)Number(s, "back"),
                FrontAttacks = (int)Number(s, "frontal"), PerfectHits = (int)Number(s, "perfect"), DoubleDamageHits = (int)Number(s, "double"),
                ParryHits = (int)Number(s, "parry"), MinHit = Number(s, "minDmg"), MaxHit = Number(s, "maxDmg"), IsDot = Flag(s, "isDot"),
                SpecializationFlags = Array(Child(s, "specs")).Select(x => x.ValueKind == JsonValueKind.True).ToArray()
            }).ToList();
            skillsByPlayer[id] = playerSkills;
            players.Add(new PlayerStats
            {
                PlayerId = id,
                PlayerName = name,
                IsUser = id == local,
                IsIdentified = !name.StartsWith("Player_"),
                ClassId = classId,
                ClassName = characterClass?.Name ?? "Inconnue",
                ObservedHealing = HealingMetrics.ReadActor(actor),
                TotalDamage = Number(entry.Value, "amount"),
                CombatPower = (int)Number(entry.Value, "combatPower"),
                GearScore = Number(actor, "gearScore") > 0 ? (uint)Number(actor, "gearScore") : null,
                PlayerDeaths = deaths.Count(d => Number(d, "playerId") == id && !(Number(d, "at") < startMs)), DeathsObserved = deathsObserved,
                FirstHit = start, LastHit = end, HitCount = playerSkills.Sum(s => s.HitCount), CriticalHits = playerSkills.Sum(s => s.CriticalHits)
            });
        }
        // Actors with jobId 17 who dealt no damage in the map still get a row when healing data
        // exists. This way a pure healer appears in the meter.
        foreach (var cleric in actors.Where(a => Number(a.Value, "jobId") == 17
            && (!Flag(root, "isDummy") || local > 0 && a.Key == local)
            && !players.Any(p => p.PlayerId == a.Key)))
        {
            var healing = HealingMetrics.ReadActor(cleric.Value);
            if (healing is null) continue;
            var name = PlayerNames.Resolve(cleric.Key, local, root, cleric.Value, default, entities);
            if (groupOnly && cleric.Key != local && !partyNames.Contains(name)) continue;
            players.Add(new PlayerStats { PlayerId = cleric.Key, PlayerName = name, IsUser = cleric.Key == local, IsIdentified = !name.StartsWith("Player_"), ClassId = 17, ClassName = AionDpsMeter.Core.GameData.Services.GameDataProvider.Instance.Classes.GetById(17)?.Name ?? "Clerc", ObservedHealing = healing, FirstHit = start, LastHit = end });
        }
        var key = (targetId, startMs);
        // Session ids stay stable per (target, start) pair. The map is wiped once it holds more
        // than 512 entries, after which earlier pairs get new ids.
        if (!sessions.TryGetValue(key, out var sessionId)) { if (sessions.Count > 512) sessions.Clear(); sessions[key] = sessionId = Guid.NewGuid(); }
        var currentHp = Number(root, "currentHp", Number(dps, "targetCurrentHp", -1));
        var maxHp = Number(root, "maxHp", Number(dps, "targetMaxHp"));
        Current = new HistorySessionSnapshot
        {
            SessionId = sessionId,
            TargetId = targetId, TargetName = Text(dps, "targetName"), TargetHpCurrent = currentHp < 0 ? null : currentHp, TargetHpTotal = maxHp,
            TargetHpMaximumKnown = Flag(root, "maxHpConfirmed"), TargetHpMaximumEstimated = maxHp > 0 && !Flag(root, "maxHpConfirmed"),
            TargetHpObservedAt = currentHp < 0 || Number(root, "hpObservedAt") <= 0 ? null : Time(Number(root, "hpObservedAt")), TargetIsBoss = Flag(dps, "targetIsBoss"), TargetIsDummy = Flag(root, "isDummy"),
            SessionStart = start, SessionEnd = end, State = SessionState.Completed, ObservedCombatClock = true,
            LastPersonalHit = Flag(root, "isDummy") ? trainingLastHit : lastPersonalHit is not null && lastPersonalHit >= start ? lastPersonalHit : null,
            PlayerStats = players, SkillStatsByPlayer = skillsByPlayer
        };
        RememberFrame(frame, entities, groupOnly);
        return Current;
    }

    /// <summary>
    /// Blocking capture states are checked before loss counters, and loss counters before stream
    /// detection. The first matching condition sets the message.
    /// </summary>
    internal static string CaptureMessage(JsonElement root)
    {
        var capture = Child(Child(root, "capture"), "network");
        if (Text(capture, "state") == "blocked") return "LOCAL · Capture bloquée : aucune interface réseau accessible. Vérifie Npcap et ses autorisations.";
        if (Text(capture, "state") == "stopped") return "LOCAL · Capture réseau interrompue. Relance la capture dans AionLive.";
        if (Text(capture, "state") == "starting") return "LOCAL · Ouverture des interfaces réseau…";
        if (Number(capture, "dropped") > 0) return "LOCAL · Paquets perdus pendant cette capture : le DPS peut être incomplet. Réduis la charge du PC puis relance la capture.";
        if (Number(capture, "readErrors") > 0) return "LOCAL · Erreur de lecture réseau pendant cette capture : le DPS peut être incomplet. Vérifie Npcap puis relance la capture.";
        if (Number(root, "port") <= 0)
        {
            if (Number(capture, "active") > 0 && Number(capture, "packets") == 0) return "LOCAL · Interface ouverte, aucun paquet reçu. Vérifie la connexion du jeu et Npcap.";
            if (Number(capture, "payloads") > 0) return "LOCAL · Trafic réseau reçu, flux AION 2 non reconnu. Reconnecte ton personnage si l’attente persiste.";
            return "LOCAL · A2Tools · recherche du flux AION 2";
        }
        if (Number(root, "localId") <= 0) return "LOCAL · Flux AION 2 reçu · identification du personnage en attente";
        if (Number(Child(root, "dps"), "targetId") == 0) return "LOCAL · A2Tools · personnage identifié · premier coup en attente";
        return "LOCAL · A2Tools · combat suivi";
    }

    /// <summary>
    /// Safe to call twice. In continuous mode only the connection is disposed, and the native
    /// engine is destroyed only when it was created here.
    /// </summary>
    public void Dispose() { if (disposed) return; disposed = true; if (continuity is not null) { continuity.Dispose(); return; } destroy(engine); }

}
