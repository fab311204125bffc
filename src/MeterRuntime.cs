/*
 * Builds a private service container for one region folder, then switches capture between a local
 * A2Tools reader and a waiting state, depending on whether the game process is found on this PC.
 * Callers must call Start before ticking, because DetectSource does nothing until Running is true.
 * Each TickSnapshot re-detects the source at most every two seconds and polls the local capture.
 * It then feeds the training run, saves the previous session when the session id changes, and
 * autosaves training checkpoints. Saving, resetting, pausing and disposing all go through History
 * and flush its pending saves. MeterRow formats one participant's figures for display.
 */
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.Session.Persistence;
using AionDpsMeter.Services.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using System.IO;

namespace Obronex.Meter;

public sealed class MeterRuntime : IDisposable
{
    /// <summary>
    /// Built once in the constructor and disposed last in Dispose, after which Manager, History and
    /// Entities must not be used.
    /// </summary>
    private readonly ServiceProvider services;
    private MeterPreferences options = new();
    private readonly string? identityRoot;
    /// <summary>
    /// A UTC throttle for DetectSource. Configure sets it to MinValue so the next tick re-detects
    /// at once.
    /// </summary>
    private DateTime nextDetection;
    private bool localStarted;
    private A2ToolsCapture? a2tools;
    /// <summary>
    /// Holds either "WAIT" or "LOCAL", and only DetectSource changes it.
    /// </summary>
    private string source = "WAIT";
    /// <summary>
    /// Returns an all-null snapshot with zero, not null, outside LOCAL. Unlike the members below,
    /// it does not require localStarted.
    /// </summary>
    public NetworkPingSnapshot NetworkPing => source != "LOCAL" ? new(null, null, null, null, null, 0) : a2tools?.Ping ?? new(null, null, null, null, null, 0);
    /// <summary>
    /// These getters return null unless the source is LOCAL and the capture started, so a failed or
    /// stale capture object is never exposed.
    /// </summary>
    internal LiveGroup? Group => source == "LOCAL" && localStarted ? a2tools?.Group : null;
    internal LivePetCollection? Pets => source == "LOCAL" && localStarted ? a2tools?.Pets : null;
    internal LiveGameData? GameData => source == "LOCAL" && localStarted ? a2tools?.GameData : null;
    internal RadarFrame? Radar => source == "LOCAL" && localStarted ? a2tools?.Radar : null;
    public PvpSessionSnapshot? PvpSnapshot => source == "LOCAL" && localStarted ? a2tools?.Pvp : null;
    /// <summary>
    /// Both bounds are inclusive. This is not gated by source, and it yields an empty array when no
    /// capture exists.
    /// </summary>
    public IReadOnlyList<(long Tick, int Milliseconds)> PingHistory(long startMs, long endMs) => a2tools?.PingHistory.Where(p => p.TimestampMs >= startMs && p.TimestampMs <= endMs).ToArray() ?? [];
    internal Func<PublicCharacterSnapshot?>? PersonalMetadataProvider;
    internal bool RefreshPersonalMetadata() => PersonalCombatMetadata.Apply(a2tools?.Current, LiveIdentity, PersonalMetadataProvider?.Invoke(), DateTimeOffset.UtcNow);
    public string Source => source;
    internal bool LocalCaptureActive => localStarted;
    internal LiveCharacterIdentity? LiveIdentity => source == "LOCAL" && localStarted
        ? a2tools?.LiveIdentity : null;
    public string CaptureStatus { get; private set; } = "En attente du jeu";
    public void PollSource() => DetectSource();
    public void SetPaused(bool paused)
    {
        HistorySessionSnapshot? beforePause = null;
        try
        {
            // The snapshot is taken only on the transition into pause. Once paused, TickSnapshot
            // just returns Snapshot, and Snapshot is the fallback when TickSnapshot returns null.
            if (paused && !Manager.IsPaused)
                beforePause = TickSnapshot() ?? Snapshot();
        }
        finally
        {
            // Runs in finally so that the pause flag reaches both the manager and the capture even
            // if taking the snapshot throws.
            Manager.IsPaused = paused;
            a2tools?.SetPaused(paused);
        }
        if (beforePause != null)
        {
            // The forced checkpoint is written before flushing, so the paused state is on disk.
            CheckpointTraining(beforePause, DateTime.Now, force: true);
            History.FlushPendingSaves();
        }
    }
    public CombatSessionManager Manager { get; }
    public ICombatHistoryStore History { get; }
    public bool Running { get; private set; }
    public string Region { get; }
    /// <summary>
    /// Prefers the A2Tools name when it is non-empty, and otherwise falls back to the entity
    /// tracker's user name.
    /// </summary>
    public string PlayerName => a2tools?.PlayerName.Length is > 0 ? a2tools.PlayerName : Entities.CurrentUserName;
    public bool PlayerNameFromWindow => false;
    public bool PlayerNameFromScreen => false;
    public void CalibrateLocalName(TrackerRegion region) => throw new InvalidOperationException("Le pseudo est lu automatiquement par A2Tools.");
    public void PreserveIdentityForUpdate()
    {
        // Only an identified user from a LOCAL capture is written. IO and access errors are
        // swallowed, leaving no identity kept for DetectSource to take.
        if (source != "LOCAL") return;
        var player = Entities.GetCurrentUserPlayer();
        if (player is not { IsUser: true, IsIdentified: true }) return;
        try
        {
            UpdatePlayerIdentity.Save(identityRoot, player.Id, player.Name);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    internal void StopCaptureOnQuit() => a2tools?.CancelPreservation();
    internal void PreserveCaptureForUpdate() => a2tools?.PreserveForUpdate();

    internal EntityTracker Entities => services.GetRequiredService<EntityTracker>();
    private HistorySessionSnapshot? scopedRaw;
    private HistorySessionSnapshot? scopedDisplay;
    /// <summary>
    /// Starts at -1 so the first call differs from any non-negative identity revision.
    /// </summary>
    private long scopedRevision = -1;
    internal HistorySessionSnapshot? DpsDisplay(HistorySessionSnapshot? snapshot)
    {
        snapshot = TrainingPersonalScope.Filter(snapshot);
        // Local snapshots skip roster filtering, because a2tools.Poll already receives
        // options.GroupOnly.
        if (localStarted) return snapshot;
        long identities = Entities.IdentityRevision;
        // Memoizes the roster filter by snapshot reference and identity revision. Passing the same
        // object twice with an unchanged revision returns the cached result, while a new instance
        // or a revision bump refilters. Configure clears the cache.
        if (!ReferenceEquals(snapshot, scopedRaw) || identities != scopedRevision)
        {
            scopedRaw = snapshot;
            scopedRevision = identities;
            scopedDisplay = DpsRoster.Filter(snapshot, Entities, options.GroupOnly);
        }
        return scopedDisplay;
    }

    private readonly TrainingRun trainingRun = new();
    private readonly TrainingAutosave trainingAutosave = new();
    public bool TrainingPaused => trainingRun.Paused;
    internal long TrainingCheckpointRevision { get; private set; }
    internal Guid TrainingCheckpointId { get; private set; }
    internal long TrainingCheckpointDamage { get; private set; }
    internal void RetryTrainingCheckpoint(DateTime now) => trainingAutosave.Failed(now);
    internal void CheckpointTraining(HistorySessionSnapshot? snapshot, DateTime now, bool force = false)
    {
        snapshot = TrainingPersonalScope.Filter(snapshot);
        // trainingAutosave decides whether a save is due. If History.Save throws, Saved is not
        // called and the checkpoint fields stay unchanged.
        if (!trainingAutosave.Due(snapshot, now, options.AutoSaveTraining, force)) return;
        History.Save(snapshot!);
        trainingAutosave.Saved(snapshot!, now);
        TrainingCheckpointId = snapshot!.SessionId;
        // Records the total damage of every player in the saved snapshot, and the revision counter
        // changes on each successful checkpoint.
        TrainingCheckpointDamage = snapshot.PlayerStats.Sum(p => p.TotalDamage);
        TrainingCheckpointRevision++;
    }
    public HistorySessionSnapshot? TickSnapshot()
    {
        DetectSource();
        if (localStarted && a2tools is not null)
        {
            if (Manager.IsPaused) return Snapshot();
            // Captured before Poll so that a session rollover can be detected by comparing session
            // ids.
            var previous = Snapshot();
            var raw = a2tools.Poll(Entities, options.GroupOnly);
            RefreshPersonalMetadata();
            // A duration of 0 is passed when auto-training is off.
            var live = trainingRun.Observe(raw, DateTime.Now, options.AutoTraining ? options.TrainingDurationSeconds : 0);
            // For example, if previous is session A with three players and the poll yields session
            // B or null, A is saved once. An empty previous session is never saved.
            if (previous?.PlayerStats.Count > 0 && previous.SessionId != live?.SessionId)
                History.Save(previous);
            CheckpointTraining(live, DateTime.Now);
            CaptureStatus = a2tools.Status;
            return live;
        }
        // While running without a local capture this yields null, and only a stopped runtime ticks
        // the manager directly.
        return Running ? null : Manager.Tick(DateTime.Now);
    }
    public void Configure(MeterPreferences preferences)
    {
        // The training run resets only when the auto-training toggle or its duration changes.
        if (options.AutoTraining != preferences.AutoTraining || options.TrainingDurationSeconds != preferences.TrainingDurationSeconds)
            trainingRun.Reset();
        // Stores a copy, so later changes to the caller's object do not affect the runtime.
        options = preferences.Copy();
        scopedRaw = scopedDisplay = null;
        Manager.CaptureTargetFilter = preferences.CombatType;
        Manager.ManualResetSession = true;
        nextDetection = DateTime.MinValue;
    }
    public MeterRuntime(string region, string? root = null)
    {
        identityRoot = root;
        // Region is normalized, but the folder is still resolved from the raw argument.
        Region = Regions.Normalize(region);
        var folder = Regions.Folder(region, root);
        Directory.CreateDirectory(folder);
        var built = new ServiceCollection();
        built.AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
        built.AddSingleton(typeof(ILogger<>), typeof(NullLogger<>));
        // Settings are kept in the region folder, and packet logging and boss-only capture are
        // forced off.
        built.AddSingleton(_ => (AionDpsMeter.Services.Services.Settings.IAppSettingsService)
            new AionDpsMeter.Services.Services.Settings.AppSettingsService(Path.Combine(folder, "settings.json")) { IsPacketLoggingEnabled = false, BossOnlyCapture = false });
        built.AddCombatHistoryPersistence(Path.Combine(folder, "combats.db"));
        built.AddSingleton<EntityTracker>();
        // Two timed trackers are registered under the keys "Buffs" and "SkillCd".
        built.AddKeyedSingleton<AionDpsMeter.Services.Services.Timed.ITimedEventTracker,
            AionDpsMeter.Services.Services.Timed.BuffTimedEventTracker>("Buffs");
        built.AddKeyedSingleton<AionDpsMeter.Services.Services.Timed.ITimedEventTracker,
            AionDpsMeter.Services.Services.Timed.SkillCdTimedEventTracker>("SkillCd");
        built.AddSingleton<CombatSessionManager>();
        services = built.BuildServiceProvider();
        Manager = services.GetRequiredService<CombatSessionManager>();
        Manager.OnlyUserTargets = false;
        Manager.ConfigurePvpCooldowns(PvpSkillCatalog.CooldownSeconds, PvpSkillCatalog.ResolveId);
        History = services.GetRequiredService<ICombatHistoryStore>();
    }
    /// <summary>
    /// Throws after Dispose and triggers an immediate detection once Running is set.
    /// </summary>
    public void Start() { if (disposed) throw new ObjectDisposedException(nameof(MeterRuntime)); Running = true; DetectSource(); }
    private void DetectSource()
    {
        if (!Running || DateTime.UtcNow < nextDetection) return;
        // Moves the next detection two seconds ahead.
        nextDetection = DateTime.UtcNow.AddSeconds(2);
        var next = GameWindowCapture.LocalProcessDetected() ? "LOCAL" : "WAIT";
        if (next != source)
        {
            // Runs before the capture is disposed, because SaveCurrent reads the snapshot from the
            // still-live capture. Active sessions are then persisted and the manager reset before
            // the new source is recorded.
            SaveCurrent();
            trainingRun.Reset();
            a2tools?.Dispose(); a2tools = null; localStarted = false;
            Manager.CompleteAndPersistActiveSessions();
            Manager.Reset();
            source = next;
        }
        if (source == "WAIT")
        {
            CaptureStatus = "En attente d’AION 2 sur ce PC";
            return;
        }
        if (!localStarted)
        {
            try
            {
                // The boolean passed to the capture is true when identityRoot is null or equals
                // Regions.Root, compared case-insensitively after resolving full paths.
                a2tools ??= new(identityRoot == null || Path.GetFullPath(identityRoot).Equals(Path.GetFullPath(Regions.Root), StringComparison.OrdinalIgnoreCase));
                a2tools.Start();
                // Carries the current pause state into the newly started capture.
                a2tools.SetPaused(Manager.IsPaused);
                localStarted = true;
                // The user kept by PreserveIdentityForUpdate is known again before the engine names them.
                if (UpdatePlayerIdentity.Take(identityRoot) is { } kept) Entities.SetSessionPlayerName(kept.SessionId, kept.Name, 0, "", true);
            }
            catch (Exception error)
            {
                // localStarted stays false, so the next detection, two seconds later, retries the
                // start.
                a2tools?.Dispose();
                a2tools = null;
                CaptureStatus = $"LOCAL · {error.Message}";
                return;
            }
        }
        CaptureStatus = a2tools!.Status;
    }

    public HistorySessionSnapshot? Snapshot()
    {
        // Only a 60-second auto-training setting makes the current training run take precedence.
        if (options.AutoTraining && options.TrainingDurationSeconds == 60)
        {
            var run = trainingRun.Current;
            if (run != null) return run;
        }
        if (localStarted) return TrainingPersonalScope.Filter(a2tools?.Current);
        // Running without a local capture means waiting for the game, so there is no snapshot to
        // return.
        if (Running) return null;
        var active = Manager.GetActiveTargetSession();
        return active != null ? Manager.GetHistorySession(active.SessionId) : null;
    }
    public void SaveCurrent()
    {
        // Sessions with no players are not saved, but pending saves are flushed every time.
        var current = Snapshot(); if (current?.PlayerStats.Count > 0) History.Save(current);
        History.FlushPendingSaves();
    }
    public void NewCombat()
    {
        // Saves before resetting the training run, the capture and the manager, so the ending
        // combat is kept.
        SaveCurrent();
        trainingRun.Reset();
        a2tools?.Reset();
        Manager.CompleteAndResetActiveSessions();
        History.FlushPendingSaves();
    }
    public IReadOnlyList<HistorySessionListItem> Recent() => History.GetSessionPage(take: 100);
    private bool disposed;
    public void Dispose()
    {
        // Repeated calls do nothing. The finally block disposes the container even if saving
        // throws.
        if (disposed) return;
        disposed = true;
        try
        {
            SaveCurrent();
            a2tools?.Dispose();
            Running = false;
            Manager.CompleteAndPersistActiveSessions();
            History.FlushPendingSaves();
        }
        finally
        {
            services.Dispose();
        }
    }
}
public sealed record MeterRow(long Id, string Name, string Class, long Damage, double Dps, double Share, double Critical)
{
    /// <summary>
    /// Lists and bound controls show the display name rather than the record's default text.
    /// </summary>
    public override string ToString() => DisplayName;
    public int? Deaths { get; init; }
    public int? CombatPower { get; init; }
    public uint? GearScore { get; init; }
    /// <summary>
    /// Shows "indisponible" for a null or zero gear score.
    /// </summary>
    public string GearScoreText => GearScore is > 0 ? GearScore.Value.ToString("N0") : "indisponible";
    public double PersonalDps { get; init; }
    public long? ObservedHealing { get; init; }
    public double? Hps { get; init; }
    /// <summary>
    /// Matches class id 17, or the name "Cleric" or "Clerc" compared case-insensitively.
    /// </summary>
    public bool IsCleric => ClassId == 17 || Class.Equals("Cleric", StringComparison.OrdinalIgnoreCase) || Class.Equals("Clerc", StringComparison.OrdinalIgnoreCase);
    public string HealingLabel => ObservedHealing is { } heal ? OverlayWindow.CompactNumber(heal) + " ♥" : "— ♥";
    /// <summary>
    /// Hps can be null while healing is known, and then it formats as empty.
    /// </summary>
    public string HealingTooltip => ObservedHealing is { } heal
        ? $"Soins de groupe observés : {heal:N0} · {Hps:N0} HPS sur la durée commune du combat. Les soins sur la durée, les soins personnels et le sursoin ne sont pas encore validés."
        : "Soins indisponibles pour cette source ou cet ancien combat.";
    public bool IsUser { get; init; }
    public int ClassId { get; init; }
    public System.Windows.Media.ImageSource? ClassIcon => UiAssets.ClassIcon(ClassId, Class);
    public string PersonalDpsText => MeterMath.DpsLabel(PersonalDps);
    public bool NamePending => !PlayerNames.Known(Name, Id);
    /// <summary>
    /// For example, a known user named "X" shows as "X · vous", with the labels localized, and an
    /// unknown name shows the pending label instead.
    /// </summary>
    public string DisplayName => (NamePending ? LiveLanguage.Ui("Pseudo en attente") : Name) + (IsUser ? " · " + LiveLanguage.Ui("vous") : "");
    public string DpsText => MeterMath.DpsLabel(Dps);
    public string DamageText => Damage.ToString("N0");
    public string ShareText => Share.ToString("N1") + " %";
    public string CriticalText => Critical.ToString("N1") + " %";
}
