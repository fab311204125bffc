using System.Text.Json;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class MeterRulesTests
{
    /// <summary>
    /// A local-kind time, unlike the UTC start in CombatRulesTests.
    /// </summary>
    static readonly DateTime Start = new(2026, 6, 1, 20, 0, 0);

    /// <summary>
    /// One user row for player 7. The id defaults to Guid.Empty, so runs count as the same session
    /// unless an id is given.
    /// </summary>
    static HistorySessionSnapshot Run(bool dummy, long damage, Guid? id = null) => new()
    {
        SessionId = id ?? Guid.Empty, TargetIsDummy = dummy,
        PlayerStats = [new PlayerStats { PlayerId = 7, IsUser = true, TotalDamage = damage }]
    };

    [Fact]
    public void TrainingAutosaveWaitsForTheIntervalAndNewDamageAndRetriesAFailedSave()
    {
        var autosave = new TrainingAutosave();
        // No run, a run on something other than a dummy, and a zero-damage run are never due. With
        // both flags false nothing is due, and either flag alone makes the first save due.
        Assert.False(autosave.Due(null, Start, true, true));
        Assert.False(autosave.Due(Run(false, 100), Start, true, true));
        Assert.False(autosave.Due(Run(true, 0), Start, true, true));
        Assert.False(autosave.Due(Run(true, 100), Start, false, false));
        Assert.True(autosave.Due(Run(true, 100), Start, false, true));
        Assert.True(autosave.Due(Run(true, 100), Start, true, false));
        // After a save at Start, +9 s is too soon even with more damage. At +11 s, the same damage
        // and id are not due, but a new session id or more damage is.
        autosave.Saved(Run(true, 100), Start);
        Assert.False(autosave.Due(Run(true, 200), Start.AddSeconds(9), true, false));
        Assert.False(autosave.Due(Run(true, 100), Start.AddSeconds(11), true, false));
        Assert.True(autosave.Due(Run(true, 100, Guid.NewGuid()), Start.AddSeconds(11), true, false));
        Assert.True(autosave.Due(Run(true, 200), Start.AddSeconds(11), true, false));
        // A failure at +12 s holds retries for 5 s: +16 s is not due, +17 s is.
        autosave.Failed(Start.AddSeconds(12));
        Assert.False(autosave.Due(Run(true, 100), Start.AddSeconds(16), true, false));
        Assert.True(autosave.Due(Run(true, 100), Start.AddSeconds(17), true, false));
    }

    static JsonElement Root(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void VitalsBelongToTheLocalCharacterAndAnUnchangedReadingKeepsTheGameData()
    {
        // A negative flight value reads as null, and an absent flightAt reads as 0.
        const string frame = """{"localId":7,"gameData":{"revision":3},"vitals":{"stamina":55000,"staminaMax":80000,"staminaAt":1000,"flight":-5}}""";
        var first = LiveGameData.Read(Root(frame));
        var vitals = first.Vitals;
        Assert.Equal((55000L, 80000L, 1000L, (long?)null, 0L), (vitals.Stamina, vitals.StaminaMax, vitals.StaminaAt, vitals.Flight, vitals.FlightAt));
        // An identical frame returns the previous instance; any changed reading builds a new one.
        Assert.Same(first, LiveGameData.Read(Root(frame), first));
        Assert.NotSame(first, LiveGameData.Read(Root(frame.Replace("55000", "45000")), first));
        // Vitals match only a LOCAL source, the false flag and the same local id.
        Assert.True(vitals.Matches("LOCAL", false, 7));
        Assert.False(vitals.Matches("LOCAL", false, 8));
        Assert.False(vitals.Matches("LOCAL", true, 7));
        Assert.False(vitals.Matches("WAIT", false, 7));
        // A local id of 0 yields no vitals.
        Assert.Null(LiveVitals.Read(Root("""{"localId":0,"vitals":{"stamina":1}}""")));
        // 55000 / 80000 = 0.6875. A value over the maximum caps at 1, and a zero maximum gives
        // null.
        Assert.Equal(0.6875, LiveVitals.Ratio(vitals.Stamina, vitals.StaminaMax));
        Assert.Equal(1d, LiveVitals.Ratio(90, 80));
        Assert.Null(LiveVitals.Ratio(90, 0));
    }

    /// <summary>
    /// Summon 900 belongs to player 8.
    /// </summary>
    static string Pvp(string hits, string players = """{"id":7},{"id":8}""", long resetAt = 0) =>
        $$$"""{"localId":7,"names":{"7":"Moi","8":"Rival"},"pvp":{"resetAt":{{{resetAt}}},"summons":{"900":8},"players":[{{{players}}}],"hits":[{{{hits}}}]} }""";

    static string Hit(int actor, int target, long damage, DateTime at) =>
        $$"""{"actor":{{actor}},"target":{{target}},"skill":1,"name":"Coup","damage":{{damage}},"at":{{new DateTimeOffset(at).ToUnixTimeMilliseconds()}} }""";

    [Fact]
    public void PvpCountsSummonsForTheirOwnerHoldsUnlistedPlayersAndSplitsSessions()
    {
        var tracker = new NativePvpTracker();
        var now = DateTime.Now;
        // The rival is not listed yet: the hit waits, then counts once the rival is listed.
        tracker.Update(Root(Pvp(Hit(8, 7, 500, now.AddSeconds(-20)), """{"id":7}""")));
        Assert.Empty(tracker.Current!.Players);
        Assert.Equal(1, tracker.Current.PendingHits);
        // The summon's 300 counts for its owner 8: 500 + 300 = 800. Rows are sorted by damage.
        tracker.Update(Root(Pvp(Hit(900, 7, 300, now.AddSeconds(-19)))));
        Assert.Equal([("Rival", 800L), ("Moi", 0L)], tracker.Current.Players.Select(p => (p.Name, p.Damage)));
        // Over 30 s after the last counted hit, a new session starts.
        tracker.Update(Root(Pvp(Hit(7, 8, 100, now.AddSeconds(15)))));
        Assert.Equal([("Moi", 100L), ("Rival", 0L)], tracker.Current.Players.Select(p => (p.Name, p.Damage)));
        // A new reset marker also starts one.
        tracker.Update(Root(Pvp("", resetAt: 5)));
        Assert.Empty(tracker.Current.Players);
    }
}
