using System.Text.Json;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class ShellRulesTests
{
    [Fact]
    public void TutorialUnlocksOnlyAfterEveryPageWasVisited()
    {
        var root = TestFolders.TempDir();
        var session = new TutorialSession();
        // Page 2 cannot be visited before page 1. The loop starts at 1, so page 0 needs no visit.
        Assert.False(session.Visit(2));
        // Completing before every page was visited throws.
        Assert.Throws<InvalidOperationException>(() => TutorialCompletion.Complete(root, session));
        for (var i = 1; i < TutorialGuide.Pages.Length; i++) Assert.True(session.Visit(i));
        Assert.True(session.CanFinish);
        var opened = 0;
        // Before completion Enter returns false and leaves the open action uncalled.
        Assert.False(TutorialCompletion.Enter(root, () => false, () => opened++));
        TutorialCompletion.Complete(root, session);
        Assert.True(TutorialCompletion.Enter(root, () => false, () => opened++));
        // After completion Enter returns true and runs the open action exactly once.
        Assert.Equal(1, opened);
    }

    [Fact]
    public void TutorialReceiptWithOtherStepsIsRefused()
    {
        var root = TestFolders.TempDir();
        var steps = TutorialGuide.Pages.Select(p => p.Id).ToArray();
        File.WriteAllText(TutorialCompletion.PathFor(root), JsonSerializer.Serialize(new TutorialReceipt(TutorialGuide.Revision, true, DateTimeOffset.UtcNow, steps[..^1])));
        // A receipt missing the last step is refused.
        Assert.False(TutorialCompletion.IsComplete(root));
        File.WriteAllText(TutorialCompletion.PathFor(root), JsonSerializer.Serialize(new TutorialReceipt(TutorialGuide.Revision, true, DateTimeOffset.UtcNow, [.. steps, "collection"])));
        // Extra steps beyond the guide's pages do not refuse the receipt.
        Assert.True(TutorialCompletion.IsComplete(root));
        File.WriteAllText(TutorialCompletion.PathFor(root), "{");
        // A broken receipt file reads as not complete rather than throwing.
        Assert.False(TutorialCompletion.IsComplete(root));
    }

    [Fact]
    public void GameExitFiresAfterGraceOnlyOnceTheGameWasSeen()
    {
        var state = new GameExitState();
        // The game has not been seen yet, so its absence raises nothing.
        Assert.False(state.Observe(false, 0));
        Assert.False(state.Observe(true, 100));
        Assert.False(state.Observe(false, 10_000));
        Assert.False(state.Observe(null, 10_500));
        Assert.False(state.Observe(false, 11_000));
        // Absent since 10 000 with one unknown reading between, the exit fires at 12 500 and not
        // earlier at 11 000.
        Assert.True(state.Observe(false, 12_500));
    }

    [Fact]
    public void RosterCopyParsesTheExportAndRejectsBrokenOnes()
    {
        var json = """{"format":"obronex-roster-v1","name":"Raid","exportedAt":"2026-01-01T00:00:00Z","groups":[{"number":1,"slots":[{"name":"A","className":"Clerc","role":"heal"}]}],"reserve":[]}""";
        var roster = RosterCopy.Parse(json);
        Assert.Equal("heal", roster.Groups[0].Slots[0].Role);
        // A different format marker is refused.
        Assert.Throws<InvalidDataException>(() => RosterCopy.Parse(json.Replace("obronex-roster-v1", "v0")));
        // An export with no groups is refused, as is a slot without a class name.
        Assert.Throws<InvalidDataException>(() => RosterCopy.Parse(json.Replace("\"groups\":[{\"number\":1,\"slots\":[{\"name\":\"A\",\"className\":\"Clerc\",\"role\":\"heal\"}]}]", "\"groups\":[]")));
        Assert.Throws<InvalidDataException>(() => RosterCopy.Parse(json.Replace("\"className\":\"Clerc\"", "\"className\":null")));
    }

    // The first look and the event-day rules are in GuildTests; here, what survives a restart.
    [Fact]
    public void GuildEventInboxKeepsUnreadEventsAcrossARestartUntilRead()
    {
        var path = Path.Combine(TestFolders.TempDir(), "inbox.json");
        var now = new DateTimeOffset(2026, 6, 1, 8, 0, 0, TimeSpan.Zero);
        var a = new GuildEventNotice("a", "Raid", now.AddHours(2), false);
        var b = new GuildEventNotice("b", "Sortie", now.AddHours(3), false);
        var inbox = new GuildEventInbox(path);
        inbox.Observe("acct", [a], now);
        inbox.Observe("acct", [a, b], now);
        var reloaded = new GuildEventInbox(path);
        // The reloaded inbox already knows a and b, so nothing is announced again.
        Assert.Empty(reloaded.Observe("acct", [a, b], now));
        // a came with the first look and b after it; only b is still unread after the restart.
        Assert.Equal(1, reloaded.UnreadCount);
        reloaded.Acknowledge();
        Assert.Equal(0, reloaded.UnreadCount);
    }

    [Fact]
    public void LiveIdentityTakesTheManualClassOnlyForTheSameCharacter()
    {
        var manual = new LiveCharacterIdentity("Lyra", "cleric", 40, 2);
        Assert.Equal("ranger", LiveIdentityResolver.Resolve("Kael", 14, 30, 2, manual, null, null)!.ClassId);
        Assert.Equal("cleric", LiveIdentityResolver.Resolve("LYRA", 0, 30, 2, manual, null, null)!.ClassId);
        // With no live class and another character's name, nothing resolves.
        Assert.Null(LiveIdentityResolver.Resolve("Kael", 0, 30, 2, manual, null, null));
        // With no live name, the manual identity is returned as is.
        Assert.Same(manual, LiveIdentityResolver.Resolve(null, 0, 0, 0, manual, null, null));
        Assert.Null(LiveIdentityResolver.Resolve(" ", 0, 0, 3, manual, null, null));
        // The label is trimmed before it is mapped.
        Assert.Equal("fighter", LiveIdentityResolver.ClassLabel(" Pugiliste "));
    }

    [Fact]
    public void PingPairsARequestWithItsReply()
    {
        var tracker = new NetworkPingTracker();
        var request = new byte[12]; request[0] = 0x0F;
        var reply = new byte[13]; reply[0] = 0x10; reply[1] = 3; reply[2] = 0x36;
        BitConverter.GetBytes(5L).CopyTo(reply, 5);
        Assert.Equal(1, NetworkPingTracker.CountRequests(request));
        // The request arrives split into two chunks, at 1000 and 1010.
        tracker.ObserveClientStreamAt(request[..5], 1000, 1000);
        tracker.ObserveClientStreamAt(request[5..], 1010, 1010);
        tracker.ObserveServerFrameAt(reply, 1040, 1040, 0);
        var snapshot = tracker.SnapshotAt(1040);
        // The reply at 1040 gives 40 ms, measured from the first chunk at 1000 rather than the
        // second at 1010.
        Assert.Equal(40, snapshot.CurrentMs);
        // 15 001 ms after the sample, the current ping is unknown.
        Assert.Null(tracker.SnapshotAt(1040 + 15001).CurrentMs);
        tracker.SetPaused(true);
        tracker.ObserveClientPayloadAt(request, 2000, 2000);
        tracker.ObserveServerFrameAt(reply, 2050, 2050, 0);
        // While paused, the request and reply add no sample; the count stays at 1.
        Assert.Equal(1, tracker.SnapshotAt(2050).Samples);
    }
}
