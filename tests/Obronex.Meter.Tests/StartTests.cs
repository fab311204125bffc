using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class StartTests
{
    /// <summary>
    /// Before Unlock, links queue and an "activate" only nudges the waiting window. Unlock replays
    /// the queued links in arrival order and drops the earlier activate; after that, both go
    /// straight through.
    /// </summary>
    [Fact]
    public void LaterLaunchesWaitInTheInboxUntilTheWorkspaceUnlocksIt()
    {
        var inbox = new StartupInbox();
        var waiting = 0;
        inbox.ActivateWaiting = () => waiting++;
        inbox.Accept("obronex-live://route/a");
        inbox.Accept("activate");
        inbox.Accept("obronex-live://route/b");
        // Links never reach ActivateWaiting; only the one activate did.
        Assert.Equal(1, waiting);
        var opened = new List<string>();
        var activated = 0;
        inbox.Unlock(() => activated++, opened.Add);
        Assert.Equal(["obronex-live://route/a", "obronex-live://route/b"], opened);
        // The activate received while locked is not replayed on Unlock.
        Assert.Equal(0, activated);
        inbox.Accept("activate");
        inbox.Accept("obronex-live://route/c");
        Assert.Equal(1, activated);
        Assert.Equal("obronex-live://route/c", opened[^1]);
        // Once unlocked, ActivateWaiting is no longer called.
        Assert.Equal(1, waiting);
        var ready = 0;
        var signal = new StartupReadySignal(() => ready++);
        signal.Raise();
        // A second Raise does not call the callback again.
        signal.Raise();
        Assert.Equal(1, ready);
    }

    [Fact]
    public void TheGameWatcherSeesTheSingleInstanceOfThisUser()
    {
        // This must match the name the app builds: the session-local namespace, then the first 16
        // upper-case hex digits of SHA-256 over the UTF-8 user name. That gives each user their
        // own instance.
        var name = @"Local\ObronexLive-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName)))[..16];
        // This assumes no instance of the app runs for this user during the tests.
        Assert.False(GameAutoLaunch.LiveRunning());
        using (new Mutex(true, name)) Assert.True(GameAutoLaunch.LiveRunning());
        // Disposing closed the only handle, so the named mutex no longer exists.
        Assert.False(GameAutoLaunch.LiveRunning());
    }

    // Normalising checks the palette id through LivePalette, whose type holds WPF brushes, so a
    // load that parses and every save can only run where WPF does; the fallbacks run here.
    [Fact]
    public void PreferencesFallBackToTheDefaultsForAMissingOrBrokenFile()
    {
        var root = TestFolders.TempDir();
        Assert.Equal(.9, MeterPreferences.Load(root).Opacity);
        // A truncated JSON document falls back to the defaults instead of throwing.
        File.WriteAllText(MeterPreferences.FilePath(root), "{");
        Assert.Equal(.9, MeterPreferences.Load(root).Opacity);
    }

    [Fact]
    public void NpcapIsOfferedOnlyForAKnownOlderVersionOnce()
    {
        Assert.Equal(new Version(1, 79), NpcapUpdates.ParseVersion("1.79 (build)"));
        Assert.Equal(new Version(1, 80, 1), NpcapUpdates.ParseVersion(" 1.80.1"));
        // A prefix or a single component gives no version, and with no version the offer stays
        // off.
        Assert.Null(NpcapUpdates.ParseVersion("v1.79"));
        Assert.Null(NpcapUpdates.ParseVersion("1"));
        var old = new Version(1, 79);
        Assert.True(NpcapUpdates.ShouldOffer(old, "Local", "LOCAL", ""));
        Assert.False(NpcapUpdates.ShouldOffer(new Version(1, 90), "Local", "LOCAL", ""));
        Assert.False(NpcapUpdates.ShouldOffer(null, "Local", "LOCAL", ""));
        // A cloud-gaming marker blocks the offer, whether in the first string or the second.
        Assert.False(NpcapUpdates.ShouldOffer(old, "GeForce NOW", "LOCAL", ""));
        Assert.False(NpcapUpdates.ShouldOffer(old, "Local", "GFN", ""));
        // Passing Recommended as the last argument suppresses the offer, so it is made once.
        Assert.False(NpcapUpdates.ShouldOffer(old, "Local", "LOCAL", NpcapUpdates.Recommended));
        Assert.Equal("Npcap 1.79 installé · mise à jour 1.90 disponible", NpcapUpdates.Status(old, true));
        Assert.Equal("Npcap détecté · version non renseignée", NpcapUpdates.Status(null, true));
        Assert.Equal("Npcap non détecté", NpcapUpdates.Status(null, false));
    }

    [Fact]
    public void TheUpdatedPlayerIdentityIsTakenOnceAndOnlyForTheSameGame()
    {
        var saved = DateTimeOffset.UtcNow;
        var identity = new UpdatePlayerIdentity(42, 1000, 7, "Lyra", saved);
        Assert.True(identity.Matches((42, 1000), saved.AddMinutes(1)));
        Assert.False(identity.Matches((42, 1001), saved));
        Assert.False(identity.Matches(null, saved));
        // The match window after saving ends between one and three minutes, and a time before the
        // save never matches.
        Assert.False(identity.Matches((42, 1000), saved.AddMinutes(3)));
        Assert.False(identity.Matches((42, 1000), saved.AddSeconds(-1)));
        Assert.False((identity with { Name = "L" }).Matches((42, 1000), saved));
        Assert.False((identity with { SessionId = 0 }).Matches((42, 1000), saved));
        // No game runs here, so the saved identity no longer matches, and it is consumed anyway.
        var root = TestFolders.TempDir();
        File.WriteAllText(UpdatePlayerIdentity.FilePath(root), JsonSerializer.Serialize(identity));
        // Take deletes the file even when it returns null, so a stale identity cannot reach a
        // later launch.
        Assert.Null(UpdatePlayerIdentity.Take(root));
        Assert.False(File.Exists(UpdatePlayerIdentity.FilePath(root)));
    }

    [Fact]
    public void TheInstallFolderIsSwappedAndRolledBackOrCompleted()
    {
        var dir = TestFolders.TempDir();
        var app = Path.Combine(dir, "AionLive");
        Directory.CreateDirectory(app);
        var exe = Path.Combine(app, "AionLive.exe");
        File.WriteAllText(exe, "old");
        File.WriteAllText(Path.Combine(app, "unins000.dat"), "uninstall");
        File.WriteAllText(Path.Combine(app, "stale.dll"), "stale");
        var payload = Path.Combine(dir, "update.exe");
        File.WriteAllText(payload, "new");
        var nonce = Guid.NewGuid().ToString("N");
        // An executable outside the expected install folder gets no swap.
        Assert.Null(CleanUpdateFolder.Prepare(exe, payload, nonce, Path.Combine(dir, "elsewhere")));
        // A nonce that climbs out of the staging location is refused before anything moves.
        Assert.Throws<IOException>(() => CleanUpdateFolder.Prepare(exe, payload, "../escape", app));
        var swap = CleanUpdateFolder.Prepare(exe, payload, nonce, app)!;
        // Install replaces the folder with the payload but carries the uninstaller data over.
        swap.Install();
        Assert.Equal("new", File.ReadAllText(exe));
        Assert.Equal("uninstall", File.ReadAllText(Path.Combine(app, "unins000.dat")));
        Assert.False(File.Exists(Path.Combine(app, "stale.dll")));
        // Rollback restores the old executable and the files the install removed.
        swap.Rollback();
        Assert.Equal("old", File.ReadAllText(exe));
        Assert.True(File.Exists(Path.Combine(app, "stale.dll")));
        swap.CleanStaging();
        var second = Guid.NewGuid().ToString("N");
        var complete = CleanUpdateFolder.Prepare(exe, payload, second, app)!;
        complete.Install();
        complete.Complete();
        complete.CleanStaging();
        Assert.Equal("new", File.ReadAllText(exe));
        // After Complete and CleanStaging, including for the rolled-back attempt, only the install
        // folder remains beside the payload.
        Assert.Equal([app], Directory.GetDirectories(dir));
    }

    [Fact]
    public async Task TheUpdateHelperAcceptsOnlyItsOwnPlanAndWaitsForGo()
    {
        var dir = TestFolders.TempDir();
        var nonce = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(dir, nonce);
        Directory.CreateDirectory(folder);
        var payload = Path.Combine(folder, "update.exe");
        File.WriteAllBytes(payload, [1, 2, 3]);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(payload)));
        var target = Path.Combine(dir, "AionLive.exe");
        string Write(UpdatePlan written)
        {
            var path = Path.Combine(folder, "plan.json");
            File.WriteAllText(path, JsonSerializer.Serialize(written));
            return path;
        }
        // 3 is the payload size in bytes that Verify checks.
        var plan = new UpdatePlan(target, payload, sha, 3, int.MaxValue, 0, nonce);
        Assert.Equal(plan, LiveUpdate.ReadPlan(Write(plan)));
        // The payload must sit in the plan's own folder, the nonce must be that folder's name, and
        // a bare relative target is refused.
        Assert.Throws<InvalidDataException>(() => LiveUpdate.ReadPlan(Write(plan with { Payload = Path.Combine(dir, "update.exe") })));
        Assert.Throws<InvalidDataException>(() => LiveUpdate.ReadPlan(Write(plan with { Nonce = Guid.NewGuid().ToString("N") })));
        Assert.Throws<InvalidDataException>(() => LiveUpdate.ReadPlan(Write(plan with { Target = "AionLive.exe" })));
        // A wrong size is refused, and so is a same-size change in content.
        Assert.Throws<InvalidDataException>(() => LiveUpdate.Verify(payload, sha, 4));
        File.WriteAllBytes(payload, [1, 2, 4]);
        Assert.Throws<InvalidDataException>(() => LiveUpdate.Verify(payload, sha, 3));
        // The good bytes are restored so that only the missing "go" can stop the apply.
        File.WriteAllBytes(payload, [1, 2, 3]);
        // The parent app is gone without writing "go": the helper gives up before touching the install.
        await Assert.ThrowsAsync<IOException>(() => LiveUpdate.ApplyAsync(Write(plan)));
        // The helper signals "ready" in the plan folder before it waits.
        Assert.True(File.Exists(Path.Combine(folder, "ready")));
        Assert.False(File.Exists(target));
        // Versions compare numerically per component: 1.10 is newer than 1.9, a trailing .0 is not
        // newer, and unreadable text never is.
        Assert.True(LiveUpdate.Newer("1.10", "1.9"));
        Assert.False(LiveUpdate.Newer("1.2", "1.2.0"));
        Assert.False(LiveUpdate.Newer("bêta", "1.0"));
    }

    [Fact]
    public void ProfileResetDeletesOnlyTheAllowedFolder()
    {
        var allowed = TestFolders.TempDir();
        Directory.CreateDirectory(Path.Combine(allowed, "Global"));
        File.WriteAllText(Path.Combine(allowed, "Global", "combats.db"), "fights");
        var other = TestFolders.TempDir();
        // A folder other than the allowed one is refused and left in place.
        Assert.Throws<IOException>(() => LocalProfileReset.Delete(other, allowed));
        Assert.True(Directory.Exists(other));
        LocalProfileReset.Delete(allowed, allowed);
        Assert.False(Directory.Exists(allowed));
        // Deleting a folder that is already gone does nothing.
        LocalProfileReset.Delete(allowed, allowed);
    }
}
