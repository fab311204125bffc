using System.Text.Json;
using AionDpsMeter.Core.GameData.Services;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Entity;
using AionDpsMeter.Services.Services.Session;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class CombatRulesTests
{
    /// <summary>
    /// A fixed UTC start keeps every duration and window in these assertions a whole number of
    /// seconds.
    /// </summary>
    static readonly DateTime Start = new(2026, 6, 1, 20, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every player hits from Start to Start + 10 s, so a player's DPS is its damage divided by 10.
    /// </summary>
    static PlayerStats Player(long id, long damage, bool user = false) =>
        new() { PlayerId = id, PlayerName = "P" + id, IsUser = user, TotalDamage = damage, FirstHit = Start, LastHit = Start.AddSeconds(10) };

    /// <summary>
    /// Each player gets one skill that carries all of its damage, with 4 hits and 1 critical. A
    /// null dummy flag leaves the target kind unknown.
    /// </summary>
    static HistorySessionSnapshot Fight(bool? dummy, params PlayerStats[] players) => new()
    {
        SessionId = Guid.NewGuid(), TargetId = 99, TargetName = "Cible", TargetIsDummy = dummy, SessionStart = Start, SessionEnd = Start.AddSeconds(10),
        PlayerStats = players,
        SkillStatsByPlayer = players.ToDictionary(p => p.PlayerId, p => (IReadOnlyCollection<SkillStats>)[new SkillStats { SkillId = 1, TotalDamage = p.TotalDamage, HitCount = 4, CriticalHits = 1 }])
    };

    [Fact]
    public void ServerNamesAndCodesComeFromTheCatalog()
    {
        Assert.Equal("Israphel", LiveServerCatalog.Name(2301));
        Assert.Equal("ISR", LiveServerCatalog.Code(2301));
        Assert.Equal("ZEM", LiveServerCatalog.Canonical("ZEN"));
    }

    [Fact]
    public void NamesFollowProfileThenNamesThenNicknamesThenTracker()
    {
        using var frame = JsonDocument.Parse("""{"profile":{"name":"Moi"},"names":{"2":"Bob","3":"#3"}}""");
        using var actor = JsonDocument.Parse("""{"nickname":"Pseudo"}""");
        var entities = new EntityTracker();
        entities.SetSessionPlayerName(4, "Connu", 0, "", false);
        var root = frame.RootElement;
        // Player 1 is the id passed as local, so the profile name wins. Player 2 comes from names.
        // Player 3's names entry "#3" is passed over in favour of the actor nickname. Player 4 is
        // known only to the tracker. Player 5 falls back to Player_<id>.
        Assert.Equal("Moi", PlayerNames.Resolve(1, 1, root, actor.RootElement, default, entities));
        Assert.Equal("Bob", PlayerNames.Resolve(2, 1, root, actor.RootElement, default, entities));
        Assert.Equal("Pseudo", PlayerNames.Resolve(3, 1, root, actor.RootElement, default, entities));
        Assert.Equal("Connu", PlayerNames.Resolve(4, 1, root, default, default, entities));
        Assert.Equal("Player_5", PlayerNames.Resolve(5, 1, root, default, default, entities));
    }

    [Fact]
    public void GroupOnlyKeepsTheSessionPlayersAndTheirData()
    {
        var entities = new EntityTracker();
        entities.ConfirmCurrentUserSession(1);
        entities.GetOrCreateSessionPlayer(2, GameDataProvider.Instance.Classes.GetById(17));
        var fight = Fight(false, Player(1, 100, true), Player(2, 50), Player(3, 70));
        // Without groupOnly the same instance comes back. With it, player 3, unknown to the
        // tracker, is dropped together with its skills, and the session id is kept.
        Assert.Same(fight, DpsRoster.Filter(fight, entities));
        var group = DpsRoster.Filter(fight, entities, groupOnly: true)!;
        Assert.Equal([1L, 2L], group.PlayerStats.Select(p => p.PlayerId));
        Assert.Equal([1L, 2L], group.SkillStatsByPlayer.Keys.Order());
        Assert.Equal(fight.SessionId, group.SessionId);
    }

    [Fact]
    public void DummyKeepsOnlyTheSingleUser()
    {
        var other = Player(2, 50);
        // On a dummy only the user row is kept. Two rows flagged as user leave nothing rather than
        // a guess. A non-dummy fight is returned as is.
        Assert.Equal([1L], TrainingPersonalScope.Filter(Fight(true, Player(1, 100, true), other))!.SkillStatsByPlayer.Keys);
        var twoUsers = TrainingPersonalScope.Filter(Fight(true, Player(1, 100, true), Player(2, 50, true)))!;
        Assert.Empty(twoUsers.PlayerStats);
        Assert.Empty(twoUsers.SkillStatsByPlayer);
        var group = Fight(false, Player(1, 100, true), other);
        Assert.Same(group, TrainingPersonalScope.Filter(group));
    }

    [Fact]
    public void TrainingRunFreezesSixtySecondsAfterTheFirstUserDamage()
    {
        var run = new TrainingRun();
        // Zero damage gives a snapshot but starts no run, so Current stays null.
        Assert.Equal(0, run.Observe(Fight(true, Player(1, 0, true)), Start, 60)!.PlayerStats.Sum(p => p.TotalDamage));
        Assert.Null(run.Current);
        var fight = Fight(true, Player(1, 500, true));
        Assert.Equal(SessionState.Active, run.Observe(fight, Start.AddSeconds(20), 60)!.State);
        // The user's first hit is at Start, so at +61 s the 60 s limit has passed. The run freezes
        // with a 60 s duration and copied stats, and later frames get the frozen instance back.
        var frozen = run.Observe(fight, Start.AddSeconds(61), 60)!;
        Assert.True(run.Paused);
        Assert.Equal(SessionState.Ended, frozen.State);
        Assert.Equal(TimeSpan.FromSeconds(60), frozen.Duration);
        Assert.Equal(500, frozen.SkillStatsByPlayer[1].Single().TotalDamage);
        Assert.NotSame(fight.PlayerStats.Single(), frozen.PlayerStats.Single());
        Assert.Same(frozen, run.Observe(Fight(true, Player(1, 900, true)), Start.AddSeconds(70), 60));
    }

    [Fact]
    public void RollingTrainingDpsCoversThreeSeconds()
    {
        var meter = new TrainingMeter();
        var fight = Fight(true, Player(1, 0, true));
        // The total is cumulative and the rate is its rise over the last 3 s divided by 3: 600 / 3
        // = 200, 900 / 3 = 300. At +4 s only the rise since the +1 s sample counts, (900 − 600) /
        // 3 = 100. A total below the previous one reads as 0.
        Assert.Equal(0, meter.Observe(fight, 1, 0, Start));
        Assert.Equal(200, meter.Observe(fight, 1, 600, Start.AddSeconds(1)));
        Assert.Equal(300, meter.Observe(fight, 1, 900, Start.AddSeconds(2)));
        Assert.Equal(100, meter.Observe(fight, 1, 900, Start.AddSeconds(4)));
        Assert.Equal(0, meter.Observe(fight, 1, 100, Start.AddSeconds(5)));
    }

    [Fact]
    public void PvpPopupNeedsAnotherPlayerAndARecentHitOnTheUser()
    {
        var now = DateTime.Now;
        PvpSessionSnapshot Pvp(DateTime at, params PvpPlayerSnapshot[] players) =>
            new(1, TimeSpan.FromSeconds(5), players, [new PvpExchangeSnapshot(at, "Rival", "Moi", 1200)]);
        var me = new PvpPlayerSnapshot(1, "Moi", true, 0, 1200, 0, 0);
        var rival = new PvpPlayerSnapshot(2, "Rival", false, 1200, 0, 240, 0);
        // The popup needs another player and a hit on the user within 30 s: 5 s ago passes, 31 s
        // ago fails. Last still gives the latest exchange when the user is alone.
        Assert.True(PvpPopupPolicy.Active(Pvp(now.AddSeconds(-5), me, rival), now));
        Assert.False(PvpPopupPolicy.Active(Pvp(now.AddSeconds(-31), me, rival), now));
        Assert.False(PvpPopupPolicy.Active(Pvp(now.AddSeconds(-5), me), now));
        Assert.Equal(now.AddSeconds(-5), PvpPopupPolicy.Last(Pvp(now.AddSeconds(-5), me)));
    }

    [Fact]
    public void VisualLogEstimatesTheNewDamageLinesAndSavesTheFight()
    {
        var saved = new List<HistorySessionSnapshot>();
        var session = new VisualCombatSession(saved.Add);
        var log = new VisualLogTracker();
        session.Target("Gardien");
        // The first capture only sets the baseline: lines already on screen are not counted as
        // hits.
        Assert.Empty(log.Observe("Vous infligez 900 points de dégâts", Start));
        var lines = "Vous infligez 900 points de dégâts\nVous infligez 1 200 dégâts critiques avec Frappe\nVous avez reçu 300 dégâts";
        // Only the critical line is new. "1 200" reads as 1200, and "reçu" is damage taken, not
        // dealt.
        foreach (var hit in log.Observe(lines, Start.AddSeconds(1))) session.Accept(hit);
        // Nine seconds without a hit end the fight. It is saved as Completed, with the target name
        // marked as an estimate and the player under id -9001.
        session.Tick(Start.AddSeconds(10));
        var fight = Assert.Single(saved);
        Assert.Equal("[GFN · estimation] Gardien", fight.TargetName);
        Assert.Equal(SessionState.Completed, fight.State);
        var player = Assert.Single(fight.PlayerStats);
        Assert.Equal((1200, 1, 1), (player.TotalDamage, player.HitCount, player.CriticalHits));
        Assert.Equal("Frappe", fight.SkillStatsByPlayer[-9001].Single().SkillName);
        // A capture with the HUD hidden, then the whole log shown again: old lines are no new hits.
        Assert.Empty(log.Observe("", Start.AddSeconds(20)));
        Assert.Empty(log.Observe(lines, Start.AddSeconds(21)));
    }
}
