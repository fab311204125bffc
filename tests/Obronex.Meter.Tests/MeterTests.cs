using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

/// <summary>
/// The live meter through MeterRuntime and A2ToolsCapture, with the engine stand-in loaded in this
/// process (a custom root) and fed engine frames as the network would feed the real one. MeterRuntime
/// captures only while a process named AION2 runs: a renamed sleep stands in for the game.
/// </summary>
[Collection("Profile")]
public sealed class MeterTests : IDisposable
{
    /// <summary>
    /// A shared parent directory; each test gets its own root under it, removed in Dispose.
    /// </summary>
    static readonly string Temp = Path.Combine(Path.GetTempPath(), "obronex-meter-tests");
    readonly string root = Path.Combine(Temp, Guid.NewGuid().ToString("N"));
    readonly List<Process> games = [];
    readonly List<IDisposable> owned = [];

    /// <summary>
    /// Every test here shares one profile root; the Profile collection keeps them apart from
    /// GuildTests, which move it.
    /// </summary>
    public MeterTests() => Regions.TestRoot = Path.Combine(Temp, "profile");

    public void Dispose()
    {
        foreach (var item in owned) item.Dispose();
        // The sleep processes are killed so none lingers after the test.
        foreach (var game in games) { game.Kill(); game.WaitForExit(); game.Dispose(); }
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    void StartGame()
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "AION2");
        // A link named AION2 gives the process the name MeterRuntime looks for. It needs
        // /bin/sleep, so a Unix-like system, and 120 s outlasts a test.
        if (!File.Exists(path)) File.CreateSymbolicLink(path, "/bin/sleep");
        games.Add(Process.Start(path, "120"));
    }

    /// <summary>A runtime capturing the running game, and the engine it started.</summary>
    (MeterRuntime Runtime, A2ToolsCapture Engine) Capture()
    {
        if (games.Count == 0) StartGame();
        var runtime = new MeterRuntime("Global", root);
        owned.Add(runtime);
        runtime.Start();
        return (runtime, Engine(runtime));
    }

    /// <summary>MeterRuntime hands its engine to no one; only a test feeds it, so it is reached here.</summary>
    static A2ToolsCapture Engine(MeterRuntime runtime) =>
        (A2ToolsCapture)typeof(MeterRuntime).GetField("a2tools", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(runtime)!;

    static nuint Feed(A2ToolsCapture engine, string frame) =>
        engine.Feed(Encoding.UTF8.GetBytes(frame), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    static long Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();

    /// <summary>
    /// Started 30 s ago, to match battleTime 30000 ms in Frame.
    /// </summary>
    static readonly long Started = Ms(DateTime.Now.AddSeconds(-30));

    /// <summary>Player 7 (the user, a sorcerer) and player 8 hit target 99 for 30 s.</summary>
    static string Frame(long damage, long start = 0, string extra = "") => $$$"""
        {"localId":7,"port":1,"profile":{"name":"Moi","class":"Sorcerer","level":45,"serverId":1301},
         "dps":{"targetId":99,"targetName":"Gardien","battleTime":30000,"map":{"7":{"amount":{{{damage}}},"combatPower":3200},"8":{"amount":{{{damage / 2}}} }} },
         "details":{"startTime":{{{(start == 0 ? Started : start)}}},"skills":[
           {"actorId":7,"code":11020000,"name":"Éclair","dmg":{{{damage}}},"time":20,"crit":8,"minDmg":100,"maxDmg":900},
           {"actorId":8,"code":12010000,"name":"Frappe","dmg":{{{damage / 2}}},"time":10,"crit":1}]},
         "context":{"actors":[{"actorId":7,"jobId":15,"gearScore":2500},{"actorId":8,"jobId":11,"nickname":"Bob"}]},
         "capture":{"network":{"state":"active","packets":1}}{{{extra}}} }
        """;

    static long UserDamage(HistorySessionSnapshot? fight) => fight!.PlayerStats.Single(p => p.IsUser).TotalDamage;

    [Fact]
    public void AFrameBecomesTheFightAndItsMeterRows()
    {
        var (runtime, engine) = Capture();
        Assert.Equal("LOCAL", runtime.Source);
        Feed(engine, Frame(330000));
        var fight = runtime.TickSnapshot()!;
        Assert.Equal(("Gardien", 99, TimeSpan.FromSeconds(30)), (fight.TargetName, fight.TargetId, fight.Duration));
        Assert.Equal("LOCAL · A2Tools · combat suivi", runtime.CaptureStatus);
        var rows = MeterMath.Players(fight);
        Assert.Equal(["Moi", "Bob"], rows.Select(r => r.Name));
        var me = rows[0];
        // 330000 over 30 s is 11000 DPS, and 8 criticals in 20 hits is 40 %. Player 8 deals half,
        // so the user's share is 330000 / 495000 = 2/3.
        Assert.Equal((330000L, 11000d, 40d, 15, true), (me.Damage, me.Dps, me.Critical, me.ClassId, me.IsUser));
        Assert.Equal(200 / 3d, me.Share, 6);
        Assert.Equal(((uint?)2500, (int?)3200), (me.GearScore, me.CombatPower));
        // Player 8 has no combatPower in the map, so it stays null.
        Assert.Equal((11, (int?)null), (rows[1].ClassId, rows[1].CombatPower));
        Assert.Equal(20, fight.SkillStatsByPlayer[7].Single().HitCount);
    }

    [Fact]
    public void PauseHoldsTheFightUntilResumed()
    {
        var (runtime, engine) = Capture();
        Feed(engine, Frame(100000));
        runtime.TickSnapshot();
        runtime.SetPaused(true);
        Assert.True(runtime.Manager.IsPaused);
        // While paused, Feed takes nothing (0) and the snapshot keeps the damage from before the
        // pause.
        Assert.Equal(0u, Feed(engine, Frame(200000)));
        Assert.Equal(100000, UserDamage(runtime.TickSnapshot()));
        runtime.SetPaused(false);
        Feed(engine, Frame(200000));
        Assert.Equal(200000, UserDamage(runtime.TickSnapshot()));
    }

    [Fact]
    public void FightsAreSavedToHistoryAndLoadedBackFromCombatsDb()
    {
        var (runtime, engine) = Capture();
        // This frame starts 60 s earlier, so the next frame's different start opens a new session.
        Feed(engine, Frame(100000, Started - 60000));
        var first = runtime.TickSnapshot()!;
        // A fight with a new target or start is a new session: the finished one is saved and
        // listed at once.
        Feed(engine, Frame(250000));
        var second = runtime.TickSnapshot()!;
        Assert.NotEqual(first.SessionId, second.SessionId);
        Assert.Equal([first.SessionId], runtime.History.GetRecentSummaries(10).Select(s => s.SessionId));
        // New combat saves the current fight and clears the engine.
        runtime.NewCombat();
        Assert.Null(runtime.TickSnapshot());
        runtime.Dispose();
        using var reopened = new MeterRuntime("Global", root);
        // After reopening from disk, the newest session is listed first.
        Assert.Equal([second.SessionId, first.SessionId], reopened.History.GetRecentSummaries(10).Select(s => s.SessionId));
        Assert.Equal(2, reopened.Recent().Count);
        var loaded = reopened.History.GetSession(second.SessionId)!;
        Assert.Equal(250000, UserDamage(loaded));
        Assert.Equal("Éclair", loaded.SkillStatsByPlayer[7].Single().SkillName);
        Assert.Equal(second.SessionStart, loaded.SessionStart);
    }

    [Fact]
    public void TheJsonExportHoldsPlayersAndSkills()
    {
        using var engine = new A2ToolsCapture();
        Feed(engine, Frame(330000));
        // With groupOnly false the mode is GROUP, and "Global" becomes the source CAPTURE_GLOBAL.
        using var json = JsonDocument.Parse(MeterMath.Json(engine.Poll(new EntityTracker())!, "Global", false));
        var export = json.RootElement;
        Assert.Equal(("obronex-combat-v1", "GROUP", "CAPTURE_GLOBAL", "Gardien"),
            (export.GetProperty("Schema").GetString(), export.GetProperty("Mode").GetString(), export.GetProperty("Source").GetString(), export.GetProperty("Target").GetString()));
        var me = export.GetProperty("Players")[0];
        Assert.Equal(("Moi", 11000d, 3200), (me.GetProperty("Name").GetString(), me.GetProperty("Dps").GetDouble(), me.GetProperty("CombatPower").GetInt32()));
        var skill = me.GetProperty("Skills")[0];
        // The only skill holds 100 % of the damage; Min and Max come from minDmg and maxDmg.
        Assert.Equal(("Éclair", 100L, 900L, 100d), (skill.GetProperty("Name").GetString(), skill.GetProperty("Min").GetInt64(), skill.GetProperty("Max").GetInt64(), skill.GetProperty("Share").GetDouble()));
        Assert.Equal(20, me.GetProperty("Statistics").GetProperty("Hits").GetInt32());
    }

    /// <summary>Player 7 hits dummy 99 at the given times; player 8 hits it too.</summary>
    static string Dummy(long damage, long start, params long[] hits) => Frame(damage, start, $$"""
        ,"isDummy":true,"pvp":{"hits":[{{string.Join(",", hits.Select(at => $$"""{"actor":7,"target":99,"damage":{{damage / hits.Length}},"at":{{at}} }"""))}}]}
        """);

    [Fact]
    public void ATrainingRunIsCheckpointedIntoHistory()
    {
        var (runtime, engine) = Capture();
        var start = Ms(DateTime.Now.AddSeconds(-5));
        // The damage is split evenly over the hits. The run starts at the first hit (start +
        // 1000), not at the details start, and keeps only the user.
        Feed(engine, Dummy(40000, start, start + 1000, start + 4000));
        var run = runtime.TickSnapshot()!;
        Assert.Equal(SessionState.Active, run.State);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(start + 1000).UtcDateTime, run.SessionStart.ToUniversalTime());
        Assert.Equal([7L], run.PlayerStats.Select(p => p.PlayerId));
        // The first tick of a run writes checkpoint revision 1.
        Assert.Equal((1L, run.SessionId, 40000L), (runtime.TrainingCheckpointRevision, runtime.TrainingCheckpointId, runtime.TrainingCheckpointDamage));
        runtime.History.FlushPendingSaves();
        Assert.Equal(40000, UserDamage(runtime.History.GetSession(run.SessionId)));
        // New damage waits for the autosave interval; pausing saves the run as it stands.
        Feed(engine, Dummy(60000, start, start + 1000, start + 4500));
        runtime.TickSnapshot();
        Assert.Equal(1, runtime.TrainingCheckpointRevision);
        runtime.SetPaused(true);
        // Pausing saves at once, without waiting for the autosave interval.
        Assert.Equal((2L, 60000L), (runtime.TrainingCheckpointRevision, runtime.TrainingCheckpointDamage));
        Assert.Equal(60000, UserDamage(runtime.History.GetSession(run.SessionId)));
    }

    [Fact]
    public void PvpExchangesBecomeThePvpSnapshot()
    {
        using var engine = new A2ToolsCapture();
        var now = Ms(DateTime.Now);
        Feed(engine, Frame(1000, extra: $$"""
            ,"names":{"7":"Moi","8":"Rival"},"mobs":{"50":1234},
             "pvp":{"players":[{"id":7,"hp":9000,"maxHp":10000},{"id":8,"hp":4000,"maxHp":10000}],"hits":[
               {"actor":8,"target":7,"skill":101,"name":"Coup","damage":1200,"at":{{now - 2000}},"crit":true},
               {"actor":7,"target":8,"skill":202,"name":"Riposte","damage":800,"at":{{now - 1000}}},
               {"actor":7,"target":50,"skill":202,"name":"Riposte","damage":500,"at":{{now}} }]}
            """));
        engine.Poll(new EntityTracker());
        var pvp = engine.Pvp!;
        // The 500 on mob 50 is not PvP damage, so the user has dealt 800. Rival landed one
        // critical in one hit, 100 %. Rows are sorted by damage.
        Assert.Equal([("Rival", 1200L, 800L, 100d), ("Moi", 800L, 1200L, 0d)], pvp.Players.Select(p => (p.Name, p.Damage, p.Received, p.CriticalRate)));
        Assert.Equal((4000L, 10000L), (pvp.Players[0].HpCurrent, pvp.Players[0].HpTotal));
        // Exchanges are listed newest first.
        Assert.Equal([("Moi", "Rival", 800L), ("Rival", "Moi", 1200L)], pvp.Recent.Select(e => (e.Attacker, e.Target, e.Damage)));
        Assert.Equal("Coup", pvp.Skills[8].Single().Name);
        Assert.True(PvpPopupPolicy.Active(pvp, DateTime.Now));
    }

    [Fact]
    public void PingAndItsHistoryComeFromTheEngine()
    {
        var (runtime, engine) = Capture();
        Feed(engine, Frame(1000, extra: ""","ping":42,"pingHistory":[{"tsMs":1000,"pingMs":40},{"tsMs":2000,"pingMs":42},{"tsMs":3000,"pingMs":44}]"""));
        runtime.TickSnapshot();
        Assert.Equal(42, runtime.NetworkPing.CurrentMs);
        // Both bounds are inclusive: 1000 and 2000 are returned, 3000 is not.
        Assert.Equal([(1000L, 40), (2000L, 42)], runtime.PingHistory(1000, 2000));
    }

    [Fact]
    public void TheUserKeptForAnUpdateIsKnownAsSoonAsCaptureStartsAgain()
    {
        var (runtime, engine) = Capture();
        Feed(engine, Frame(1000));
        runtime.TickSnapshot();
        runtime.PreserveIdentityForUpdate();
        runtime.Dispose();
        var next = new MeterRuntime("Global", root);
        owned.Add(next);
        next.Start();
        // The preserved identity is known before any frame reaches the new runtime.
        Assert.Equal(("Moi", 7), (next.PlayerName, next.Entities.GetCurrentUserPlayer()!.Id));
    }

    [Fact]
    public void TheGameDecidesTheSourceAndLeavingItSavesTheFight()
    {
        var runtime = new MeterRuntime("Global", root);
        owned.Add(runtime);
        runtime.Start();
        // With no AION2 process the runtime waits and gives no snapshot.
        Assert.Equal(("WAIT", "En attente d’AION 2 sur ce PC"), (runtime.Source, runtime.CaptureStatus));
        Assert.Null(runtime.TickSnapshot());
        StartGame();
        runtime.Configure(new MeterPreferences());
        // The game starting is seen only at the next PollSource.
        runtime.PollSource();
        Assert.Equal("LOCAL", runtime.Source);
        Feed(Engine(runtime), Frame(5000));
        var fight = runtime.TickSnapshot()!;
        foreach (var game in games) { game.Kill(); game.WaitForExit(); }
        games.Clear();
        runtime.Configure(new MeterPreferences());
        runtime.PollSource();
        Assert.Equal("WAIT", runtime.Source);
        // Leaving the game clears ping, empties the ping history and saves the running fight.
        Assert.Equal(((int?)null, 0), (runtime.NetworkPing.CurrentMs, runtime.PingHistory(0, long.MaxValue).Count));
        Assert.Equal(5000, UserDamage(runtime.History.GetSession(fight.SessionId)));
    }

    /// <summary>A boss at this share of its 10 000 HP, just seen.</summary>
    static string Boss(int percent) => Frame(1000, extra: $$"""
        ,"currentHp":{{percent * 100}},"maxHp":10000,"maxHpConfirmed":true,"hpObservedAt":{{Ms(DateTime.Now)}}
        """).Replace("\"targetName\"", "\"targetIsBoss\":true,\"targetName\"");

    [Fact]
    public void BossThresholdsAnnounceEachCrossingOnce()
    {
        using var engine = new A2ToolsCapture();
        var entities = new EntityTracker();
        var gate = new BossPhaseGate();
        var preferences = new MeterPreferences { BossCustomThresholds = [75, 50] };
        BossPhase[] Observe(int percent)
        {
            Feed(engine, Boss(percent));
            var fight = engine.Poll(entities);
            return gate.Observe(fight, BossHealthPhases.For(fight, preferences), DateTime.Now, true);
        }
        // 80 % crosses nothing, 60 % crosses 75, 40 % crosses 50, and at 30 % no threshold is
        // left.
        Assert.Empty(Observe(80));
        Assert.Equal([75d], Observe(60).Select(p => p.Percent));
        Assert.Equal([50d], Observe(40).Select(p => p.Percent));
        Assert.Empty(Observe(30));
        // A confirmed maximum HP makes the thresholds exact, not approximate.
        Assert.False(BossHealthPhases.For(engine.Current, preferences).Single(p => p.Percent == 75).Approximate);
    }

    [Fact]
    public async Task TheCaptureHostServesItsClientsOverAPipe()
    {
        // A unique pipe name per run. The 60 s cancellation bounds the hosts if an await stalls.
        var pipe = "ObronexCaptureTest-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var host = CaptureContinuity.RunHost(pipe, false, stop.Token);
        var first = new CaptureContinuity(pipe, false);
        using (var capture = new A2ToolsCapture(first))
        {
            capture.Start();
            // Before any frame there is no fight, and the status reports that the stream is being
            // looked for.
            Assert.Null(capture.Poll(new EntityTracker()));
            Assert.Equal("LOCAL · A2Tools · recherche du flux AION 2", capture.Status);
            capture.SetPaused(true);
            capture.Reset();
            // A capture served by the host cannot be fed directly; the host answers a feed request
            // as unknown.
            Assert.Throws<InvalidOperationException>(() => capture.Feed([1], 0));
            Assert.Contains("inconnue", Assert.Throws<InvalidOperationException>(() => first.Request("feed")).Message);
            capture.PreserveForUpdate();
        }
        // Preserved: the host outlives its client, and the next one finds the same capture.
        await Task.Delay(200);
        Assert.False(host.IsCompleted);
        using (var second = new CaptureContinuity(pipe, false))
        {
            // The host runs inside this test process, so its process id is ours.
            Assert.Equal((first.Session, Environment.ProcessId), (second.Session, second.ProcessId));
            Assert.Equal("{}", second.Request("snapshot"));
            // Once preservation is cancelled, the host ends when this client leaves.
            second.CancelPreservation();
        }
        await host.WaitAsync(TimeSpan.FromSeconds(10));
        // A test host serves one client, kept or not.
        var test = CaptureContinuity.RunHost(pipe, true, stop.Token);
        // A test host ends after its one client even if that client asks for preservation.
        using (var client = new CaptureContinuity(pipe, false)) client.PreserveForUpdate();
        await test.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void DecodingReusesAnUnchangedFrameAndKeepsOneSessionPerTargetAndStart()
    {
        using var engine = new A2ToolsCapture();
        var entities = new EntityTracker();
        Feed(engine, Frame(1000));
        var first = engine.Poll(entities)!;
        // An unchanged frame returns the same instance and increases the reuse counter.
        Assert.Same(first, engine.Poll(entities));
        Assert.Equal(1, engine.UnchangedFramesReused);
        Feed(engine, Frame(2000));
        // Same target and start keep the session; a start 1 s later makes a new one.
        Assert.Equal(first.SessionId, engine.Poll(entities)!.SessionId);
        Feed(engine, Frame(2000, Started + 1000));
        Assert.NotEqual(first.SessionId, engine.Poll(entities)!.SessionId);
    }

    [Fact]
    public void RowsFollowThePartyTheTrustedDeathsAndTheHealers()
    {
        using var engine = new A2ToolsCapture();
        var entities = new EntityTracker();
        // A death before the fight's start is ignored, so the user counts 1. A truncation point
        // after the start leaves the deaths unknown (null).
        string Extra(long truncatedAt) => $$"""
            ,"party":[{"name":"Moi"},{"name":"Soin"}],"names":{"9":"Soin"},"deathsTruncatedAt":{{truncatedAt}},
             "deaths":[{"playerId":7,"at":{{Started + 1000}} },{"playerId":7,"at":{{Started - 5000}} }]
            """;
        // Healer 9 (class 17) heals for 60000 over 30 s, which is 2000 HPS.
        Feed(engine, Frame(30000, extra: Extra(0)).Replace("\"gearScore\":2500}", "\"gearScore\":2500},{\"actorId\":9,\"jobId\":17,\"partyHeal\":60000}"));
        var rows = MeterMath.Players(engine.Poll(entities, groupOnly: true)!);
        // groupOnly keeps the party names only; Bob returns without it.
        Assert.Equal(["Moi", "Soin"], rows.Select(r => r.Name));
        Assert.Equal(((int?)1, (long?)null), (rows[0].Deaths, rows[0].ObservedHealing));
        Assert.Equal((60000L, 2000d, true), (rows[1].ObservedHealing, rows[1].Hps, rows[1].IsCleric));
        Assert.Contains("Bob", MeterMath.Players(engine.Poll(entities)!).Select(r => r.Name));
        Feed(engine, Frame(30000, extra: Extra(Started + 1)));
        Assert.Null(MeterMath.Players(engine.Poll(entities)!)[0].Deaths);
    }

    static JsonElement Root(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void TheCaptureStatusNamesTheFirstProblemFound()
    {
        string Message(string json) => A2ToolsCapture.CaptureMessage(Root(json));
        // Problems are checked in this order: blocked capture, lost packets, no packets,
        // unrecognised stream, unidentified character, waiting for the first hit.
        Assert.Contains("Capture bloquée", Message("""{"port":1,"capture":{"network":{"state":"blocked","dropped":3}}}"""));
        Assert.Contains("Paquets perdus", Message("""{"port":1,"localId":7,"capture":{"network":{"state":"active","dropped":3,"readErrors":1}}}"""));
        Assert.Contains("aucun paquet reçu", Message("""{"capture":{"network":{"active":1,"payloads":4}}}"""));
        Assert.Contains("flux AION 2 non reconnu", Message("""{"capture":{"network":{"active":1,"packets":4,"payloads":4}}}"""));
        Assert.Contains("identification du personnage", Message("""{"port":1}"""));
        Assert.Contains("premier coup en attente", Message("""{"port":1,"localId":7}"""));
    }

    [Fact]
    public void BossThresholdsWaitForFreshReadingsOfABossAndRestartPerSession()
    {
        var gate = new BossPhaseGate();
        var now = DateTime.Now;
        var session = Guid.NewGuid();
        BossPhase[] phases = [new(75, "A"), new(50, "B")];
        HistorySessionSnapshot Boss(int percent, double age = 0, Guid? id = null) => new()
        {
            SessionId = id ?? session, TargetId = 99, TargetIsBoss = true, TargetHpCurrent = percent * 100, TargetHpTotal = 10000,
            TargetHpMaximumKnown = true, TargetHpObservedAt = now.AddSeconds(-age)
        };
        Assert.Empty(gate.Observe(Boss(80), phases, now, true));
        // A stale reading breaks the chain: the next one starts over, mid-fight, and announces nothing.
        Assert.Empty(gate.Observe(Boss(70, 6), phases, now, true));
        // At 60 % the 75 threshold has been passed, but after the break it is not announced.
        Assert.Empty(gate.Observe(Boss(60), phases, now, true));
        Assert.Equal([50d], gate.Observe(Boss(40), phases, now, true).Select(p => p.Percent));
        var next = Guid.NewGuid();
        // A new session starts over, so one reading at 45 % announces both thresholds.
        Assert.Empty(gate.Observe(Boss(90, id: next), phases, now, true));
        Assert.Equal([75d, 50d], gate.Observe(Boss(45, id: next), phases, now, true).Select(p => p.Percent));
        var marks = new MeterPreferences { BossCustomThresholds = [75] };
        // A dummy boss and a target that is not a boss get no phases.
        Assert.Empty(BossHealthPhases.For(new() { TargetIsBoss = true, TargetIsDummy = true }, marks));
        Assert.Empty(BossHealthPhases.For(new() { TargetIsBoss = false }, marks));
    }
}
