/*
 * Manages a per-user background watcher that starts the live meter when the game process appears.
 * ConfigureAsync stops any watcher first, then writes or removes a Run registry entry and settings
 * values, and may spawn a new watcher. WatchAsync runs inside that watcher: it holds a named
 * mutex, polls every 750 ms, and launches the meter on a not-running-to-running transition.
 * Processes find each other only through named mutexes and a stop event whose names carry a hash
 * of the user name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Obronex.Meter;

internal static class GameAutoLaunch
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string SettingsKey = @"Software\Obronex\AionLive";
    internal const string RunName = "Obronex Live · AION 2";
    /// <summary>
    /// The first 16 hex characters of a SHA-256 of the user name keep the named objects distinct
    /// per user in the Local namespace.
    /// </summary>
    private static string UserKey => Convert.ToHexString(System.Security.Cryptography.SHA256
        .HashData(Encoding.UTF8.GetBytes(Environment.UserName))).Substring(0, 16);
    private static string WatchMutex => @"Local\ObronexGameWatch-" + UserKey;
    private static string StopEvent => @"Local\ObronexGameWatchStop-" + UserKey;

    internal static string Command(string exe)
        => "\"" + Path.GetFullPath(exe) + "\" --watch-game";

    /// <summary>
    /// The meter counts as running while its named mutex exists; the handle is opened only to check
    /// and is then closed.
    /// </summary>
    internal static bool LiveRunning()
    {
        if (!Mutex.TryOpenExisting(@"Local\ObronexLive-" + UserKey, out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    internal static bool Running()
    {
        if (!Mutex.TryOpenExisting(WatchMutex, out var mutex)) return false;
        mutex.Dispose();
        return true;
    }

    /// <summary>
    /// Sets the stop event and re-checks every 100 ms, for up to 40 tries (about 4 s), until the
    /// watcher's mutex disappears; throws if it is still held.
    /// </summary>
    internal static async Task StopAsync()
    {
        for (var attempt = 0; attempt < 40 && Running(); attempt++)
        {
            if (EventWaitHandle.TryOpenExisting(StopEvent, out var stop)) using (stop) stop.Set();
            await Task.Delay(100).ConfigureAwait(false);
        }
        if (Running()) throw new IOException("Le démarrage automatique est encore en cours de fermeture.");
    }

    internal static async Task ConfigureAsync(bool enabled, bool ignoreCurrentGame = false)
    {
        await StopAsync();
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        using var settings = Registry.CurrentUser.CreateSubKey(SettingsKey);
        if (!enabled)
        {
            run.DeleteValue(RunName, false);
            settings.DeleteValue("WatcherStopEvent", false);
            settings.DeleteValue("Executable", false);
            return;
        }
        var exe = Environment.ProcessPath ?? throw new IOException("Exécutable Obronex introuvable.");
        // Under a dotnet host or a non-.exe path nothing is written, and any existing Run and
        // settings values are left as they were.
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return;
        run.SetValue(RunName, Command(exe));
        settings.SetValue("WatcherStopEvent", StopEvent);
        settings.SetValue("Executable", Path.GetFullPath(exe));
        // No watcher is started while the meter runs, because WatchAsync would exit on its first
        // tick after seeing it.
        if (!LiveRunning()) StartWatcher(ignoreCurrentGame);
    }

    internal static void StartWatcher(bool ignoreCurrentGame)
    {
        var exe = Environment.ProcessPath ?? throw new IOException("Exécutable Obronex introuvable.");
        if (Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return;
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add("--watch-game");
        if (ignoreCurrentGame) start.ArgumentList.Add("--ignore-current-game");
        using var _ = Process.Start(start);
    }

    internal static async Task WatchAsync(CancellationToken token,
        bool ignoreCurrentGame = false, string? isolatedWatchKey = null)
    {
        // Only the process that creates the mutex watches; others return at once. An isolated key
        // replaces both the mutex name and the stop-event name.
        using var mutex = new Mutex(true, isolatedWatchKey ?? WatchMutex, out var owner);
        if (!owner) return;
        using var signal = new EventWaitHandle(false, EventResetMode.ManualReset,
            isolatedWatchKey is null ? StopEvent : isolatedWatchKey + "-stop");
        // The event may already exist and still be set from an earlier StopAsync, so it is cleared
        // before the loop checks it.
        signal.Reset();
        // With ignoreCurrentGame, a game already running counts as seen, so only a later start
        // triggers a launch.
        var state = new GameLaunchState(ignoreCurrentGame && GameWindowCapture.LocalProcessDetected());
        var nextPreferences = DateTime.MinValue;
        var enabled = true;
        while (!token.IsCancellationRequested && !signal.WaitOne(0))
        {
            // Preferences are reread at most every 15 seconds, so disabling LaunchWithGame ends
            // the loop within that delay.
            if (DateTime.UtcNow >= nextPreferences)
            {
                enabled = MeterPreferences.Load().LaunchWithGame;
                nextPreferences = DateTime.UtcNow.AddSeconds(15);
            }
            if (!enabled || LiveRunning()) break;
            // Returns after a successful launch; IO, Win32 and invalid-state errors skip only this
            // tick. Cancelling the token makes Task.Delay throw out of the method.
            try { if (state.Observe(GameWindowCapture.LocalProcessDetected()) && LaunchLive()) return; }
            catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or InvalidOperationException) { }
            await Task.Delay(750, token);
        }
    }

    private static bool LaunchLive()
    {
        if (LiveRunning()) return false;
        var exe = Environment.ProcessPath ?? throw new IOException("Exécutable Obronex introuvable.");
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory
        };
        start.ArgumentList.Add("--game-launched");
        using var process = Process.Start(start);
        return process is not null;
    }
}

/// <summary>
/// Returns true only on a false-to-true edge: observing running twice in a row gives true, then
/// false.
/// </summary>
internal sealed class GameLaunchState(bool initiallyRunning = false)
{
    private bool wasRunning = initiallyRunning;

    internal bool Observe(bool running)
    {
        var launched = running && !wasRunning;
        wasRunning = running;
        return launched;
    }
}
