using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using System.Text.Json;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class OverlayTests
{
    /// <summary>
    /// Looks up a schedule entry by id for a region and match group; Single throws if the id is
    /// absent or repeated, so a renamed id fails here first.
    /// </summary>
    static OverlaySchedule Entry(string id, string region = "Europe", int group = 1) =>
        OverlaySchedules.Entries(region, group).Single(e => e.Id == id);

    [Fact]
    public void TimersFollowTheRegionClockAndResetsGiveTheNextOne()
    {
        // 10:30 UTC in January is 11:30 in Paris: the rift of 11:00 Paris is open until 12:00.
        var now = new DateTimeOffset(2026, 1, 5, 10, 30, 0, TimeSpan.Zero);
        var rift = OverlaySchedules.Window(Entry("rift"), "Europe", now);
        Assert.True(rift.Active);
        Assert.Equal(new DateTimeOffset(2026, 1, 5, 10, 0, 0, TimeSpan.Zero), rift.Start);
        // The rift ends at 11:00 UTC and now is 10:30 UTC, so 30 minutes remain; under an hour
        // this is written as minutes and seconds.
        Assert.Equal("30:00", OverlaySchedules.Remaining(rift.End - now));
        // In July Paris is two hours ahead, so the same rift opens at 09:00 UTC.
        var summer = OverlaySchedules.Window(Entry("rift"), "Europe", new DateTimeOffset(2026, 7, 6, 9, 30, 0, TimeSpan.Zero));
        Assert.Equal(new DateTimeOffset(2026, 7, 6, 9, 0, 0, TimeSpan.Zero), summer.Start);
        // A reset lasts no time: it is never open and its window is the next one.
        var daily = OverlaySchedules.Window(Entry("daily"), "Europe", now);
        Assert.False(daily.Active);
        Assert.Equal(new DateTimeOffset(2026, 1, 6, 7, 0, 0, TimeSpan.Zero), daily.Start);
        // From 10:30 UTC on the 5th to 07:00 UTC on the 6th is 20 h 30 min; longer spans are
        // written in hours and minutes, not as a clock.
        Assert.Equal("20 h 30 min", OverlaySchedules.Remaining(daily.Start - now));
        // Korean match group 3 moves the siege to 22:20, Korean time, on Wednesdays and Saturdays.
        var siege = OverlaySchedules.Window(Entry("siege", "Corée", 3), "Corée", now);
        // 5 January 2026 is a Monday, so the next Wednesday is the 7th; 22:20 at +09:00 is 13:20
        // UTC.
        Assert.Equal(new DateTimeOffset(2026, 1, 7, 22, 20, 0, TimeSpan.FromHours(9)), siege.Start);
    }

    /// <summary>
    /// +01:00 holds only in winter, which is why At builds its times in January.
    /// </summary>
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
            // The last instant is 14:20 at +02:00, Paris summer time. LocalDateTime turns each
            // instant into the machine's own zone, so both paths must agree whatever zone the PC
            // uses.
            foreach (var now in new[] { At(10, 26), At(11, 5), At(10, 40), new DateTimeOffset(2026, 7, 6, 14, 20, 0, TimeSpan.FromHours(2)).LocalDateTime })
            {
                var planned = OverlaySchedules.Window(schedule, "Europe", now);
                var (active, remaining) = LiveEvents.Window(entry, now, "Europe");
                Assert.Equal(planned.Active, active);
                // The remaining time runs to the end of an open window and to the start of a
                // closed one.
                Assert.Equal((active ? planned.End : planned.Start) - new DateTimeOffset(now), remaining);
            }
        }
    }

    [Fact]
    public void EachOpeningIsAnnouncedOnce()
    {
        var settings = new MeterPreferences { EventLeadMinutes = 5, TimerRegion = "Europe" };
        var gate = new EventAlertGate();
        // With a 5 minute lead, 10:26 is inside the lead before the 10:30 opening, so exactly one
        // notice comes, and it is not yet started.
        var soon = Assert.Single(gate.Poll(At(10, 26), settings));
        Assert.Equal(("Beritra", false, At(10, 30)), (soon.Entry.Label, soon.Started, soon.Opening));
        Assert.Empty(gate.Poll(At(10, 27), settings));
        // Once its notice has gone out, neither a later poll nor the opening itself repeats it.
        Assert.Empty(gate.Poll(At(10, 30, 10), settings));
        // Disabled events and, unless asked for, the shop reset stay silent; a lead of 0 only
        // announces openings.
        settings.DisabledEvents.Add("Shugo");
        settings.DisabledEvents.Add("Faille");
        Assert.Empty(gate.Poll(At(10, 57), settings));
        settings.ShugoShopResetAlert = true;
        settings.EventLeadMinutes = 0;
        // With a lead of 0, nothing is said at 11:57 ahead of an opening.
        Assert.Empty(gate.Poll(At(11, 57), settings));
        // At 12:00:30 the shop reset has just opened and is announced on its own.
        Assert.Equal(["Reset boutique shugo"], gate.Poll(At(12, 0, 30), settings).Select(n => n.Entry.Label));
    }

    [Fact]
    public void PartyIsDecodedFromTheEngineFrame()
    {
        using var frame = JsonDocument.Parse("""
            {"partyObservedAt": 1767607200000, "party": [
              {"name": " Zed ", "class": "Clerc", "level": 45, "combatPower": 0, "gearScore": 3100, "serverId": 2001, "slot": 2},
              {"name": "Ana", "class": "gladiator", "level": 44, "combatPower": 52000, "serverId": 2001, "slot": 1},
              {"name": "Zed", "class": "Clerc", "level": 45, "combatPower": 9, "serverId": 2001, "slot": 0},
              {"name": "   ", "slot": 3}, "junk"]}
            """);
        var group = LiveGroup.Read(frame.RootElement);
        Assert.Equal(1767607200000, group.ObservedAt);
        // The blank name and the non-object "junk" entry are dropped. " Zed " is trimmed and
        // merges with the later "Zed" row.
        Assert.Equal(["Ana", "Zed"], group.Members.Select(m => m.Name));
        var zed = group.Members[1];
        // The first row of a name and server wins; a zero power stays unknown, not 0.
        Assert.Equal(("cleric", 2, (long?)null, (long?)3100), (zed.Class, zed.Slot, zed.Power, zed.Gear));
        Assert.Equal(52000, group.Members[0].Power);
        // A party given as an object rather than an array yields no members and no exception.
        using var empty = JsonDocument.Parse("""{"party": {}}""");
        Assert.Empty(LiveGroup.Read(empty.RootElement).Members);
    }

    /// <summary>
    /// The $$ raw string needs double braces around interpolations, so the JSON's single braces
    /// stay literal. A null result means the frame was refused.
    /// </summary>
    static LiveRoutine? Routine(string body, string name = "Moi", long localId = 5)
    {
        using var frame = JsonDocument.Parse($$"""{"localId": {{localId}}, "profile": {"name": "{{name}}", "serverId": 2001}, "routine": {{body}}}""");
        return LiveRoutine.Read(frame.RootElement);
    }

    [Fact]
    public void RoutineIsReadOnlyForTheCharacterSignedIn()
    {
        var routine = Routine("""
            {"ownerName": "Moi", "ownerServer": 2001, "revision": 7, "dutyCompleted": 3, "dutyAt": 100,
             "counters": {"101": {"left": 12, "charged": 2, "at": 90}, "x": {"left": 1}, "3": {"left": -4, "timeLeftMs": 5000}},
             "gains": {"kinahToday": {"value": 25000, "limit": 0, "at": 80}},
             "arenas": {"1": {"wins": 3, "losses": 1, "at": 70}, "4": {"wins": 1, "losses": 0}, "2": {"wins": 300, "losses": 0}}}
            """)!;
        // The profile key is the server id, then the owner name in upper case.
        Assert.Equal("2001:MOI", routine.Profile);
        Assert.Equal((7L, 3L, 100L), (routine.Revision, routine.DutyCompleted!.Value, routine.ObservedAt));
        Assert.Equal(12, routine.Counter(101));
        // A bad field leaves the counter known but the value unknown; a bad key drops the counter.
        Assert.Null(routine.Counter(3));
        Assert.Equal(5000, routine.Counters[3].TimeLeftMs);
        // The non-numeric key "x" is dropped, which leaves only 101 and 3.
        Assert.Equal(2, routine.Counters.Count);
        // A limit of 0 is read as no known limit.
        Assert.Equal((25000L, (long?)null), (routine.Gains["kinahToday"].Value!.Value, routine.Gains["kinahToday"].Limit));
        // Arena 4 and arena 2, with its 300 wins, are both rejected, so only arena 1 is kept.
        Assert.Equal([1], routine.Arenas!.Keys);
        // Another character's report, a server out of range or no local id is refused whole.
        Assert.Null(Routine("""{"ownerName": "Autre", "ownerServer": 2001}"""));
        // The owner name must match the profile name with the same case, although the profile key
        // is upper-cased.
        Assert.Null(Routine("""{"ownerName": "moi", "ownerServer": 2001}"""));
        Assert.Null(Routine("""{"ownerName": "Moi", "ownerServer": 2001}""", localId: 0));
        // An ownerLocal that differs from the frame's localId of 5 refuses the report.
        Assert.Null(Routine("""{"ownerName": "Moi", "ownerServer": 2001, "ownerLocal": 6}"""));
    }

    [Fact]
    public void ArenaRewardsAreCreditedFromTheWeeksBaselineAndSurviveACounterReset()
    {
        var root = TestFolders.TempDir();
        var store = new AutoRoutineStore(root);
        var now = DateTimeOffset.UtcNow;
        // The next weekly reset after now, less seven days, is the reset that opened the current
        // week.
        var reset = OverlaySchedules.Window(Entry("weekly"), "Europe", now.AddTicks(1)).Start.AddDays(-7);
        // Readings 1 to 4 sit at quarters between that reset and now, so reading 4 falls at now.
        var step = (now - reset) / 4;
        long At(int n) => (reset + step * n).ToUnixTimeMilliseconds();
        LiveRoutine Reading(int n, int wins, int losses) => Routine($$"""
            {"ownerName": "Moi", "ownerServer": 2001, "revision": {{n}}, "arenasAt": {{At(n)}},
             "arenas": {"1": {"wins": {{wins}}, "losses": {{losses}}, "at": {{At(n)}} } } }
            """)!;
        var duelWins = RoutineActivities.All.Single(r => r.Key == "duelWins");

        // The first reading of the week is the baseline: nothing is credited yet.
        Assert.True(store.Apply(Reading(1, 4, 1), now.ToUnixTimeMilliseconds()));
        Assert.Equal(0, store.Current!.Gains["arenaSolitude"].Value);
        Assert.True(store.Current.Gains["arenaSolitude"].Estimated);
        Assert.True(store.Apply(Reading(2, 6, 2), now.ToUnixTimeMilliseconds()));
        // From 4-1 to 6-2: 2 wins and 3 matches (2 wins plus 1 loss) are credited.
        Assert.Equal((2L, 3L), (store.Current.Gains["arenaSolitude"].Value!.Value, store.Current.Gains["arenaSolitudeMatches"].Value!.Value));
        // The same reading again changes nothing.
        Assert.False(store.Apply(Reading(2, 6, 2), now.ToUnixTimeMilliseconds()));
        // The game's counters start again lower: what was credited is carried, not lost.
        Assert.True(store.Apply(Reading(3, 1, 0), now.ToUnixTimeMilliseconds()));
        Assert.Equal((2L, 3L), (store.Current.Gains["arenaSolitude"].Value!.Value, store.Current.Gains["arenaSolitudeMatches"].Value!.Value));
        Assert.True(store.Apply(Reading(4, 3, 1), now.ToUnixTimeMilliseconds()));
        // From 1-0 to 3-1: 2 more wins and 3 more matches, so 4 wins and 6 matches in total.
        Assert.Equal((4L, 6L), (store.Current.Gains["arenaSolitude"].Value!.Value, store.Current.Gains["arenaSolitudeMatches"].Value!.Value));
        // The daily page shows the rewards still to win this week.
        Assert.Equal("≈ 26 / 30", RoutineActivities.Display(duelWins, store.Current, "Europe", now).Summary);

        // Forcing the flush writes the state to disk, so a new store on the same folder can read
        // it.
        store.Flush(now.ToUnixTimeMilliseconds(), force: true);
        var reloaded = new AutoRoutineStore(root);
        Assert.Equal(4, reloaded.ForProfile("2001:MOI")!.Gains["arenaSolitude"].Value);
        // A reading from before this week's reset counts nothing for this week.
        Assert.Equal("Pas encore lu", RoutineActivities.Display(duelWins, reloaded.Current, "Europe", now.AddDays(7)).Summary);
    }

    [Fact]
    public void QuestTextIsMatchedToAQuestAndStepThenConfirmedAfterThreeSightings()
    {
        var dir = TestFolders.TempDir();
        // The catalogue is read from a file with exactly this name in the folder.
        File.WriteAllText(Path.Combine(dir, "aion2_asmodian_mythic_quests_lvl1-45.json"), """
            {"quests": [
              {"id": "q1", "title": "Le secret de la forge", "recommendedLevel": 12, "routeIndex": 2,
               "steps": [{"id": "s1", "title": "Parler au forgeron Hadrin"}, {"id": "s2", "title": "Rapporter le marteau ancien"}]},
              {"id": "q2", "title": "Les ombres du marais", "routeIndex": 1, "steps": []},
              {"id": "q1", "title": "Doublon ignoré"},
              {"id": "q3", "title": ""}]}
            """);
        var catalog = new QuestCatalog(dir);
        // The second "q1" and the quest with an empty title are ignored, and quests are ordered by
        // routeIndex: q2 (1) comes before q1 (2).
        Assert.Equal(["q2", "q1"], catalog.Quests.Select(q => q.Id));
        var local = new QuestLocalData();
        var match = catalog.Match("Quête : Le Secret de la Forge — Rapporter le marteau ancien (niv. 12)", local)!;
        // The title matches without regard to case, and Step 1 is the zero-based index of "s2".
        Assert.Equal(("q1", 1), (match.Quest.Id, match.Step));
        // Neither title is in the text: no guess.
        Assert.Null(catalog.Match("Rapporter le marteau ancien", local));
        // An alias the player added counts like the title.
        local.Aliases["q2"] = ["brume sur les tourbieres"];
        Assert.Equal("q2", catalog.Match("Brume sur les tourbières", local)!.Quest.Id);

        var confirmation = new QuestConfirmation();
        Assert.Null(confirmation.Observe(match));
        Assert.Null(confirmation.Observe(match));
        // The same match seen a third time in a row is confirmed and returned.
        Assert.Same(match, confirmation.Observe(match));
        Assert.Null(confirmation.Observe(null));
        // A later null sighting returns nothing but leaves the confirmed match in place.
        Assert.Same(match, confirmation.Confirmed);
    }

    [Fact]
    public void RouteGuideNeedsNamedSteps()
    {
        var route = LiveRoute.Parse("""
            {"points": [{"name": "Forêt d’Elten", "x": 1520.5, "y": -88, "entity": {"type": "npcs", "id": "210123"}}, {"name": "Retour au village"}]}
            """);
        Assert.Equal(2, route.Points.Count);
        Assert.Equal(("npcs", "210123", 1520.5, -88d), (route.Points[0].Entity!.Type, route.Points[0].Entity!.Id, route.Points[0].X, route.Points[0].Y));
        Assert.Null(route.Points[1].Entity);
        // An empty route, a step with a blank name and text that is not JSON each throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LiveRoute.Parse("""{"points": []}"""));
        Assert.Throws<InvalidDataException>(() => LiveRoute.Parse("""{"points": [{"name": " "}]}"""));
        Assert.Throws<InvalidDataException>(() => LiveRoute.Parse("<html>erreur</html>"));
    }

    /// <summary>
    /// Builds a fight on a boss in which the user, the only player, last hit at lastHit; the target
    /// is at 25% HP unless overridden.
    /// </summary>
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
        // A last hit 29 s old still shows; at 30 s the panel hides.
        Assert.False(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(-30)), now));
        // A small clock skew is tolerated, a larger one is not.
        Assert.True(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(2)), now));
        // A last hit up to 2 s in the future still counts; at 3 s it does not.
        Assert.False(OverlayVisibilityPolicy.Combat(Fight(now.AddSeconds(3)), now));
        var bystander = Fight(now);
        bystander.PlayerStats = [new PlayerStats { PlayerId = 2, PlayerName = "Autre", TotalDamage = 9000, LastHit = now }];
        // A fight with no player marked IsUser stays hidden even when it is recent.
        Assert.False(OverlayVisibilityPolicy.Combat(bystander, now));
        Assert.False(OverlayVisibilityPolicy.Combat(null, now));

        // The boss HP popup needs a boss, and a percentage to show.
        Assert.True(TargetHealthPopupPolicy.Active(Fight(now), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now, boss: false), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now, maximumKnown: false), now));
        Assert.False(TargetHealthPopupPolicy.Active(Fight(now, hp: null), now));
        // A boss fight whose last hit was a minute ago no longer shows the popup.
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
        // s1 costs 2 of the 4 skill points, which leaves 2, and s2 is next.
        Assert.Equal(("s2", 2), (state.Next(Guide, "skills").Id, state.Points["skills"]));
        // Step s2 opens at level 10 and costs more than the points left.
        Assert.False(state.Complete(Guide, "skills"));
        state.Level = 10;
        Assert.False(state.Complete(Guide, "skills"));
        // Without a known budget the daevanion track is not counted.
        Assert.True(state.Complete(Guide, "daevanion"));
        Assert.True(state.Undo(Guide, "skills"));
        // Undo refunds the 2 points of s1, and the daevanion step stays done.
        Assert.Equal(4, state.Points["skills"]);
        Assert.Equal(["d1"], state.Completed);
        // A guide for another class is refused.
        Assert.False(state.Complete(new LevelGuideData { Class = "Clerc", Version = "1.0", Steps = Guide.Steps }, "skills"));

        state.SwitchClass("Clerc", "2.0");
        // A class seen for the first time starts at level 1 with nothing done, under the version
        // given.
        Assert.Equal(("2.0", 1, 0), (state.Version, state.Level, state.Completed.Count));
        state.SwitchClass("Assassin", "2.0");
        // Switching back restores the earlier class's own version, level and steps, and ignores
        // the version passed in.
        Assert.Equal(("1.0", 10, "d1"), (state.Version, state.Level, state.Completed.Single()));

        var reading = new LevelObservation();
        Assert.Null(reading.Observe("Lv. 12"));
        Assert.Null(reading.Observe("Niveau 12"));
        // 12 is returned only at the third call; the two calls before it return null.
        Assert.Equal(12, reading.Observe("level:12"));
        // Text that names two levels gives no level.
        Assert.Null(reading.Observe("Lv. 12 · bonus 50%  Lv. 13"));
        Assert.Equal(7, LevelObservation.ParseSelection(" 7 "));
        Assert.Null(LevelObservation.Parse("niveau 46"));
    }

    [Fact]
    public void TheReceptionReminderWaitsForHalfAMinuteOfListeningWithoutGameData()
    {
        var reminder = new CaptureReceptionReminder();
        var start = new DateTimeOffset(2026, 1, 5, 20, 0, 0, TimeSpan.Zero);
        Assert.False(reminder.Observe(true, null, start));
        // After 30 s of listening with no game data, the reminder shows.
        Assert.True(reminder.Observe(true, null, start.AddSeconds(30)));
        // A pause in listening starts the wait again.
        Assert.False(reminder.Observe(false, null, start.AddSeconds(31)));
        Assert.False(reminder.Observe(true, null, start.AddSeconds(32)));
        // Listening resumed at 32 s, so the reminder shows again only at 62 s.
        Assert.True(reminder.Observe(true, null, start.AddSeconds(62)));
        // Closed by the player, it stays closed.
        reminder.Dismiss();
        Assert.False(reminder.Observe(true, null, start.AddSeconds(90)));
        // Game data ends it for good.
        var received = new CaptureReceptionReminder();
        received.Observe(true, null, start);
        // Any game data, even with empty tables, ends the reminder.
        Assert.False(received.Observe(true, new LiveGameData(1, null, 0, new Dictionary<ushort, int>(), 0, new Dictionary<long, IReadOnlyDictionary<int, long>>(), 0), start.AddSeconds(30)));
        Assert.False(received.Observe(true, null, start.AddSeconds(60)));
        Assert.True(received.Received);
    }
}
