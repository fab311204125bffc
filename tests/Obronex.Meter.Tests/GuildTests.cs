using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

/// <summary>
/// xUnit never runs tests of the same collection in parallel, which matters because these tests
/// change Regions.TestRoot.
/// </summary>
[Collection("Profile")]
public class GuildTests
{
    /// <summary>
    /// The saved portrait is set here so Apply can be checked for keeping it.
    /// </summary>
    static SiteCharacter Saved(string name = "Kaël", string classLabel = "Clerc", string server = "Siel") =>
        new("c1", name, classLabel, 40, 2100, "PvE", "Soin", 12, "r1", true, [], [], null!, null!, [], server, "https://profileimg.plaync.com/old.png");

    [Fact]
    public async Task GuildClientSendsOnlyGuildRosterAndRelayPaths()
    {
        // "guild" accepts sub-paths and query strings. "roster" is accepted only exactly, and the
        // relay path only with a query.
        Assert.True(NativeGuildClient.Allowed("/api/games/aion2/guild"));
        Assert.True(NativeGuildClient.Allowed("/api/games/aion2/guild?view=members"));
        Assert.True(NativeGuildClient.Allowed("/api/games/aion2/guild/events?guildId=g1"));
        Assert.True(NativeGuildClient.Allowed("/api/games/aion2/roster"));
        Assert.True(NativeGuildClient.Allowed("/api/guild-relay?game=aion2"));
        // The path CreateEvent used to post to, and look-alike prefixes, are refused.
        Assert.False(NativeGuildClient.Allowed("/api/games/aion2/guilds/events?guildId=g1"));
        Assert.False(NativeGuildClient.Allowed("/api/games/aion2/roster/1"));
        Assert.False(NativeGuildClient.Allowed("/api/guild-relayer"));
        var asked = 0;
        using var client = new NativeGuildClient(_ => { asked++; return Task.FromResult(JsonDocument.Parse("{}")); });
        // Request checks the path before the sender is called, so traversal, a backslash, a
        // fragment and a refused path never reach it and asked stays 0.
        foreach (var path in new[] { "/api/games/aion2/guild/../meter/profile", "/api/games/aion2/guild\\x", "/api/games/aion2/guild#x", "/api/games/aion2/guilds/events" })
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.Request(path, "GET", null, default));
        Assert.Equal(0, asked);
    }

    [Fact]
    public void GuildEventInboxUsesTheEventDayAndForgetsVanishedEvents()
    {
        // A fresh directory per run keeps the inbox file from leaking between runs.
        var path = Path.Combine(Path.GetTempPath(), "obronex-tests-" + Guid.NewGuid().ToString("N"), "inbox.json");
        // 21:30 UTC is 23:30 in Paris: 23:45 is still today there, 00:30 is tomorrow.
        var now = new DateTimeOffset(2026, 6, 1, 21, 30, 0, TimeSpan.Zero);
        var late = new GuildEventNotice("late", "Raid", now.AddMinutes(15), false);
        var nextDay = new GuildEventNotice("next", "Raid", now.AddMinutes(60), false);
        var past = new GuildEventNotice("past", "Raid", now.AddMinutes(-5), false);
        var inbox = new GuildEventInbox(path);
        // An account's first look with nothing listed records nothing and returns nothing.
        Assert.Empty(inbox.Observe("acct", [], now));
        // Only events still ahead later today in Paris time are announced. "next" falls tomorrow
        // there, and "past" has already begun.
        Assert.Equal(["late"], inbox.Observe("acct", [late, nextDay, past], now).Select(e => e.Id));
        Assert.Equal("late", inbox.LatestUnread?.Id);
        // Another account's first look only records what it sees; each account keeps its own.
        Assert.Empty(inbox.Observe("other", [late], now));
        // The unread count follows the account observed last: 0 for "other", then 1 again for
        // "acct".
        Assert.Equal(0, inbox.UnreadCount);
        // An event already announced is not returned a second time.
        Assert.Empty(inbox.Observe("acct", [late], now));
        Assert.Equal(1, inbox.UnreadCount);
        // An event that is no longer listed is no longer unread.
        Assert.Empty(inbox.Observe("acct", [], now));
        Assert.Equal(0, inbox.UnreadCount);
    }

    [Fact]
    public void SiteCharacterReadChecksItsListsAndImagesTheirHosts()
    {
        var json = """{"id":"c1","name":"Kaël","classLabel":"Clerc","equipment":[{"slot":"ring2","label":"Anneau","name":"Anneau d'or","icon":"https://cdn.questlog.gg/i.png","enchant":5,"exceed":1,"surpass":0}],"skills":[],"titles":[]}""";
        // Read requires all three lists: without titles it throws, and a blank id throws. 61
        // equipment entries are refused.
        var character = SiteCharacter.Read(JsonDocument.Parse(json).RootElement);
        Assert.Equal(5, character.Equipment[0].Enchant);
        Assert.Equal("ring2", character.Equipment[0].Slot);
        Assert.Throws<InvalidOperationException>(() => SiteCharacter.Read(JsonDocument.Parse(json.Replace(""","titles":[]""", "")).RootElement));
        Assert.Throws<InvalidOperationException>(() => SiteCharacter.Read(JsonDocument.Parse(json.Replace("\"id\":\"c1\"", "\"id\":\" \"")).RootElement));
        var many = "[" + string.Join(",", Enumerable.Repeat("""{"name":"x"}""", 61)) + "]";
        Assert.Throws<InvalidOperationException>(() => SiteCharacter.Read(JsonDocument.Parse("{\"id\":\"c1\",\"equipment\":" + many + ",\"skills\":[],\"titles\":[]}").RootElement));
        // Images need https, the exact host, no port and no user info. The profile image host is
        // accepted for portraits only, and a portrait with a 700-character path still passes.
        Assert.True(SiteCharacter.ImageAllowed("https://assets.playnccdn.com/a.png"));
        Assert.False(SiteCharacter.ImageAllowed("http://cdn.questlog.gg/a.png"));
        Assert.False(SiteCharacter.ImageAllowed("https://x.cdn.questlog.gg/a.png"));
        Assert.False(SiteCharacter.ImageAllowed("https://cdn.questlog.gg:8443/a.png"));
        Assert.False(SiteCharacter.ImageAllowed("https://u@cdn.questlog.gg/a.png"));
        Assert.False(SiteCharacter.ImageAllowed("https://obronex.fr/" + new string('a', 600)));
        Assert.False(SiteCharacter.ImageAllowed("https://profileimg.plaync.com/p.png"));
        Assert.True(SiteCharacter.PortraitAllowed("https://profileimg.plaync.com/" + new string('a', 700)));
        Assert.False(SiteCharacter.PortraitAllowed("https://cdn.questlog.gg/p.png"));
    }

    [Fact]
    public void PublicProfileAppliesOnlyToTheSameCharacter()
    {
        var readAt = DateTimeOffset.UtcNow;
        // The snapshot name " KAËL" matches "Kaël" once trimmed and without regard to case, but
        // "Kael" without the accent does not. Server 1301 matches "Siel" and "1301", and "cleric"
        // matches "Clerc".
        var snapshot = new PublicCharacterSnapshot(" KAËL", "cleric", 45, 1301, 2500, 90_000, [new("weapon", "Arme", "Masse", "", 7, 0, 0)], [], null, null, [], null, null, "p1", readAt);
        var applied = snapshot.Apply(Saved());
        Assert.Equal((45, 2500d, 90_000, "NCsoft", "—", false), (applied.Level, applied.GearScore!.Value, applied.CombatPower!.Value, applied.DataSource, applied.DaevanionSummary, applied.Incomplete));
        // The saved portrait and name are kept; level, scores and equipment come from the
        // snapshot.
        Assert.Equal("https://profileimg.plaync.com/old.png", applied.Portrait);
        Assert.Equal("Kaël", applied.Name);
        Assert.Equal("Masse", applied.Equipment.Single().Name);
        Assert.Throws<InvalidDataException>(() => snapshot.Apply(Saved(server: "Nezekan")));
        Assert.Throws<InvalidDataException>(() => snapshot.Apply(Saved(classLabel: "Aède")));
        Assert.Throws<InvalidDataException>(() => snapshot.Apply(Saved(name: "Kael")));
        // A server given by its number is the same server.
        Assert.Equal(45, snapshot.Apply(Saved(server: "1301")).Level);
    }

    [Fact]
    public void CompanionTokensAndPairingCodes()
    {
        // A token is "olm_", 36 characters, a dash and 36 more. One character short fails, and so
        // does upper case after the prefix.
        var token = "olm_" + new string('a', 36) + "-" + new string('0', 36);
        Assert.True(CompanionCredentials.Valid(token));
        Assert.False(CompanionCredentials.Valid(token[..^1]));
        Assert.False(CompanionCredentials.Valid(token.ToUpperInvariant().Replace("OLM_", "olm_")));
        Assert.False(CompanionCredentials.Valid(null));
        var (code, secret, challenge) = CompanionCredentials.Pair();
        // Pair gives three lowercase 64-digit hex values. The challenge is the SHA-256 of the
        // secret, so a holder of the challenge can check a secret.
        Assert.All(new[] { code, secret, challenge }, value => Assert.Matches("^[0-9a-f]{64}$", value));
        Assert.NotEqual(code, secret);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret))), challenge);
    }

    [Fact]
    public async Task RankingRequestsAreEscapedAndFetchedOncePerUrl()
    {
        // An empty class stays as "class=". In the query, a space becomes %20 and & becomes %26.
        var url = PublicRankingCache.PathFor(0, "power", "eu", "", "Ka Li&x");
        Assert.Equal("https://obronex.fr/api/games/aion2/rankings?source=characters&edition=global&metric=power&area=eu&page=1&class=&q=Ka%20Li%26x", url);
        var fetched = 0;
        var fail = true;
        var cache = new PublicRankingCache(async address =>
        {
            await Task.Yield();
            fetched++;
            if (fail) { fail = false; throw new HttpRequestException("down"); }
            return address + "#" + fetched;
        });
        // A failed fetch is not cached, so the next Get fetches again. A success is cached: the
        // third Get makes no fetch, and fetched stays 2.
        await Assert.ThrowsAsync<HttpRequestException>(() => cache.Get(url, default));
        var first = await cache.Get(url, default);
        Assert.Equal(first, await cache.Get(url, default));
        Assert.Equal(2, fetched);
        // Remove forces a new fetch, which gets a new counter suffix.
        cache.Remove(url);
        Assert.NotEqual(first, await cache.Get(url, default));
    }

    [Fact]
    public void LiveCharacterMatchesNameClassThenServer()
    {
        SiteCharacterChoice Choice(string id, string name, string classLabel, string server) => new() { Id = id, Name = name, ClassLabel = classLabel, Server = server };
        // Names match without regard to case, and the class matches by label or id ("Clerc" and
        // "Cleric" both match cleric). Choice 3 differs by class.
        var choices = new[] { Choice("1", "Lyra", "Clerc", "Siel"), Choice("2", "lyra", "Cleric", ""), Choice("3", "Lyra", "Aède", "Siel"), Choice("4", "Lyra", "Clerc", "Nezekan") };
        var live = new LiveCharacterIdentity("LYRA", "cleric", 40, 1301);
        // When some choice is on the live server, choices without a server are left out.
        Assert.Equal(["1"], SiteCharacterChoice.LiveMatches(choices, live, "siel").Select(c => c.Id));
        // No character on the live server: only those recorded without a server remain.
        Assert.Equal(["2"], SiteCharacterChoice.LiveMatches(choices, live, "Vaizel").Select(c => c.Id));
        // An empty live server skips the server check.
        Assert.Equal(["1", "2", "4"], SiteCharacterChoice.LiveMatches(choices, live, "").Select(c => c.Id));
        Assert.Empty(SiteCharacterChoice.LiveMatches(choices, live with { ClassId = "ranger" }, "Siel"));
    }

    [Fact]
    public void RosterDraftsAreKeptPerGuildAndUser()
    {
        // The root is redirected to a fresh directory and restored afterwards, since the whole
        // collection shares it.
        var previous = Regions.TestRoot;
        Regions.TestRoot = Path.Combine(Path.GetTempPath(), "obronex-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.True(GuildRosterDrafts.Save("g1", "u1", new Dictionary<string, object?> { ["name"] = "Raid", ["groups"] = Array.Empty<object>() }));
            Assert.Equal("Raid", GuildRosterDrafts.Load("g1", "u1").GetProperty("name").GetString());
            Assert.Equal(JsonValueKind.Undefined, GuildRosterDrafts.Load("g1", "u2").ValueKind);
            // An empty guild id and a draft over the size limit are refused and leave the saved
            // draft unchanged.
            Assert.False(GuildRosterDrafts.Save("", "u1", new { name = "x" }));
            Assert.False(GuildRosterDrafts.Save("g1", "u1", new { name = new string('x', 100_001) }));
            Assert.Equal("Raid", GuildRosterDrafts.Load("g1", "u1").GetProperty("name").GetString());
            GuildRosterDrafts.Clear("g1", "u1");
            Assert.Equal(JsonValueKind.Undefined, GuildRosterDrafts.Load("g1", "u1").ValueKind);
        }
        finally { Regions.TestRoot = previous; }
    }
}
