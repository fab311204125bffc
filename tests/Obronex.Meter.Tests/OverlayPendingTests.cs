using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

// The overlay's rules whose files are not in the real build yet (they need MeterPreferences,
// OverlayWindow.4.cs, Placement.cs and LiveLevelGuide.cs): run with `oracle.py <checkout> --test`.
public class OverlayPendingTests
{
    static readonly TimeSpan Paris = TimeSpan.FromHours(1);

    /// <summary>A Paris wall time in January, as the PC clock reads it.</summary>
    static DateTime At(int hour, int minute, int second = 0) => new DateTimeOffset(2026, 1, 5, hour, minute, second, Paris).LocalDateTime;

    [Fact]
    public void EventCountersAndAlertsKeepTheTimerCatalogueSchedule()
    {
        foreach (var (label, id) in new[] { ("Faille", "rift"), ("Shugo", "festival"), ("Beritra", "invasion") })
        {
            var entry = LiveEvents.All.Single(e => e.Label == label);
            var schedule = OverlaySchedules.Entries("Europe", 1).Single(e => e.Id == id);
            foreach (var now in new[] { At(10, 26), At(11, 5), At(10, 40), new DateTimeOffset(2026, 7, 6, 14, 20, 0, TimeSpan.FromHours(2)).LocalDateTime })
            {
                var planned = OverlaySchedules.Window(schedule, "Europe", now);
                var (active, remaining) = LiveEvents.Window(entry, now, "Europe");
                Assert.Equal(planned.Active, active);
                Assert.Equal((active ? planned.End : planned.Start) - new DateTimeOffset(now), remaining);
            }
        }
    }

    [Fact]
    public void AnAlertWarnsBeforeTheOpeningThenAgainWhenItOpensOnlyOnce()
    {
        var settings = new MeterPreferences { EventLeadMinutes = 5, TimerRegion = "Europe" };
        var gate = new EventAlertGate();
        var soon = Assert.Single(gate.Poll(At(10, 26), settings));
        Assert.Equal(("Beritra", false, At(10, 30)), (soon.Entry.Label, soon.Started, soon.Opening));
        Assert.Empty(gate.Poll(At(10, 27), settings));
        var started = Assert.Single(gate.Poll(At(10, 30, 10), settings));
        Assert.Equal(("Beritra", true, At(10, 30)), (started.Entry.Label, started.Started, started.Opening));
        Assert.Empty(gate.Poll(At(10, 30, 20), settings));
        // Disabled events and, unless asked for, the shop reset stay silent; a lead of 0 only
        // announces openings.
        settings.DisabledEvents.Add("Shugo");
        settings.DisabledEvents.Add("Faille");
        Assert.Empty(gate.Poll(At(10, 57), settings));
        settings.ShugoShopResetAlert = true;
        settings.EventLeadMinutes = 0;
        Assert.Empty(gate.Poll(At(11, 57), settings));
        Assert.Equal(["Reset boutique shugo"], gate.Poll(At(12, 0, 30), settings).Select(n => n.Entry.Label));
    }

    static HistorySessionSnapshot Fight(DateTime lastHit, bool? boss = true, long? hp = 2_500, bool maximumKnown = true) => new()
    {
        SessionId = Guid.NewGuid(), TargetId = 7, TargetName = "Boss", TargetIsBoss = boss, TargetIsDummy = false,
        TargetHpCurrent = hp, TargetHpTotal = 10_000, TargetHpMaximumKnown = maximumKnown,
        SessionStart = lastHit.AddSeconds(-20), SessionEnd = lastHit, State = SessionState.Capturing, LastPersonalHit = lastHit,
        PlayerStats = [new PlayerStats { PlayerId = 1, PlayerName = "Moi", IsUser = true, TotalDamage = 5000, LastHit = lastHit }]
    };

    [Fact]
    public void CombatPanelsShowOnlyDuringTheUsersOwnRecentFight()
    {
        var now = new DateTime(2026, 1, 5, 20, 0, 0, DateTimeKind.Utc);
        Assert.True(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(-29)), now));
        Assert.False(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(-30)), now));
        // A small clock skew is tolerated, a larger one is not.
        Assert.True(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(2)), now));
        Assert.False(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(3)), now));
        var bystander = Fight(now);
        bystander.PlayerStats = [new PlayerStats { PlayerId = 2, PlayerName = "Autre", TotalDamage = 9000, LastHit = now }];
        Assert.False(OverlayVisibilityPolicy.Combat(bystander, now));
        Assert.False(OverlayVisibilityPolicy.Combat(null, now));

        // The boss HP popup needs a boss, and a percentage to show.
        Assert.True(TargetHealthPopupPolicy.Active(Fight(now), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now, boss: false), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now, maximumKnown: false), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now, hp: null), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now.AddMinutes(-1)), now));
    }

    static readonly LevelGuideData Guide = new()
    {
        Class = "Assassin", Version = "1.0",
        Steps = [new() { Id = "s1", Track = "skills", Level = 1, Cost = 2 }, new() { Id = "d1", Track = "daevanion", Level = 1, Cost = 1 },
                 new() { Id = "s2", Track = "skills", Level = 10, Cost = 3 }]
    };

    [Fact]
    public void LevelGuideStepsFollowLevelAndPointsPerClass()
    {
        var state = new LevelGuideState { Version = "1.0" };
        state.Points["skills"] = 4;
        Assert.True(state.Complete(Guide, "skills"));
        Assert.Equal(("s2", 2), (state.Next(Guide, "skills").Id, state.Points["skills"]));
        // Step s2 opens at level 10 and costs more than the points left.
        Assert.False(state.Complete(Guide, "skills"));
        state.Level = 10;
        Assert.False(state.Complete(Guide, "skills"));
        // Without a known budget the daevanion track is not counted.
        Assert.True(state.Complete(Guide, "daevanion"));
        Assert.True(state.Undo(Guide, "skills"));
        Assert.Equal(4, state.Points["skills"]);
        Assert.Equal(["d1"], state.Completed);
        Assert.False(state.Complete(new LevelGuideData { Class = "Clerc", Version = "1.0", Steps = Guide.Steps }, "skills"));

        state.SwitchClass("Clerc", "2.0");
        Assert.Equal(("2.0", 1, 0), (state.Version, state.Level, state.Completed.Count));
        state.SwitchClass("Assassin", "2.0");
        Assert.Equal(("1.0", 10, "d1"), (state.Version, state.Level, state.Completed.Single()));

        var reading = new LevelObservation();
        Assert.Null(reading.Observe("Lv. 12"));
        Assert.Null(reading.Observe("Niveau 12"));
        Assert.Equal(12, reading.Observe("level:12"));
        Assert.Null(reading.Observe("Lv. 12 · bonus 50%  Lv. 13"));
        Assert.Equal(7, LevelObservation.ParseSelection(" 7 "));
        Assert.Null(LevelObservation.Parse("niveau 46"));
    }
}
