using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
namespace Obronex.Meter;

public partial class App : Application
{
  readonly StartupInbox startupInbox = new();
  [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string appID);
  TutorialWindow? startupTutorial;
  /// <summary>
  /// Cancelled in OnExit; it ends Listen, the capture host and the game watch.
  /// </summary>
  readonly CancellationTokenSource shutdown = new();
  Mutex? instance;
  bool workspaceStarted;
  /// <summary>
  /// Set when Windows ends the user session, so OnExit does not restart the game watcher then.
  /// </summary>
  bool sessionEnding;
  internal bool SessionIsEnding => sessionEnding;
  internal bool Updating { get; set; }
  internal bool ResetLocalProfile { get; set; }
  /// <summary>
  /// Opens a companion page in the default browser; kind only says which page it is ("discord").
  /// False when Windows could not start a browser.
  /// </summary>
  internal bool OpenCompanionUrl(string kind, string url)
  {
    // Only Win32Exception and InvalidOperationException become false; any other exception
    // propagates to the caller.
    try { BrowserLauncher.Open(url); return true; }
    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
  }
  /// <summary>
  /// Shared by the pipe and the mutex: the first 16 hex characters (8 bytes) of the SHA-256 of the
  /// user name, giving each Windows user a distinct name without embedding the raw name.
  /// </summary>
  string PipeName => "ObronexLive-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
    Encoding.UTF8.GetBytes(Environment.UserName)))[..16];
  async Task Listen()
  {
    while (!shutdown.IsCancellationRequested)
    {
      try
      {
        // One server instance per loop pass, recreated after each client; CurrentUserOnly refuses
        // clients running as another user.
        await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
          PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync(shutdown.Token);
        using var reader = new StreamReader(pipe);
        var message = await reader.ReadLineAsync(shutdown.Token);
        // Lines longer than 512 characters are dropped, and a client that sends nothing yields
        // null, which becomes "activate".
        if (message?.Length > 512) continue;
        // Handed to the UI thread because the inbox can activate windows.
        await Dispatcher.InvokeAsync(() => startupInbox.Accept(message ?? "activate"));
      }
      catch (OperationCanceledException) { break; }
      catch (IOException) { }
    }
  }
  protected override void OnStartup(StartupEventArgs e)
  {
    SetCurrentProcessExplicitAppUserModelID("AionLive.Desktop");
    FlatButtons.Install();
    LiveLocalization.Install();
    base.OnStartup(e);
    // Probe and self-test return before SessionEnding and the palette handler are hooked, so those
    // modes never get them.
    if (e.Args.Length == 2 && e.Args[0] == "--compass-terrain-probe") { ShutdownMode = ShutdownMode.OnExplicitShutdown; _ = ProbeCompass(e.Args[1]); return; }
    if (e.Args.Length == 2 && e.Args[0] == "--lean-self-test")
    {
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      // The test profile sits next to the report file, and the environment variable turns visual
      // capture off for the run.
      Regions.TestRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(e.Args[1]))!, "test-profile");
      Environment.SetEnvironmentVariable("OBRONEX_DISABLE_VISUAL_CAPTURE", "1");
      try { LeanSelfTest.Run(e.Args[1]); Shutdown(0); }
      catch (Exception ex) { File.WriteAllText(e.Args[1] + ".error", ex.ToString()); Shutdown(1); }
      return;
    }
    if (e.Args.Contains("--configure-game-startup")) { ShutdownMode = ShutdownMode.OnExplicitShutdown; _ = ConfigureLifecycle(); return; }
    if (e.Args.Contains("--stop-game-watch")) { ShutdownMode = ShutdownMode.OnExplicitShutdown; _ = StopLifecycleWatcher(); return; }
    // Update probes launched with capture disabled take their profile root from
    // OBRONEX_TEST_PROFILE before the --update-probe branch below runs.
    if (e.Args.Length == 2 && (e.Args[0] == "--update-assets-probe" || e.Args[0] == "--update-probe")
        && Environment.GetEnvironmentVariable("OBRONEX_DISABLE_VISUAL_CAPTURE") == "1")
    {
      var testRoot = Environment.GetEnvironmentVariable("OBRONEX_TEST_PROFILE");
      if (!string.IsNullOrEmpty(testRoot)) Regions.TestRoot = Path.GetFullPath(testRoot);
    }
    SessionEnding += (_, _) => sessionEnding = true;
    if (e.Args.Length == 2 && e.Args[0] == "--capture-host")
    {
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      _ = RunCaptureHost(e.Args[1], false);
      return;
    }
    // The test capture host is only accepted for pipe names starting with that prefix.
    if (e.Args.Length == 2 && e.Args[0] == "--capture-host-test" && e.Args[1].StartsWith("ObronexCaptureTest-", StringComparison.Ordinal))
    {
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      _ = RunCaptureHost(e.Args[1], true);
      return;
    }
    if (e.Args.Contains("--watch-game"))
    {
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      _ = WatchGame(e.Args.Contains("--ignore-current-game"));
      return;
    }
    // Applies the palette to every window when it loads; the headless modes above return before
    // reaching this registration.
    EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
      new RoutedEventHandler((sender, _) => LivePalette.Apply((Window)sender)));
    if (e.Args.Length == 2 && e.Args[0] == "--update-probe")
    {
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      try { LiveUpdate.Acknowledge(e.Args[1]); Shutdown(0); } catch { Shutdown(1); }
      return;
    }
    if (e.Args.Length == 2 && e.Args[0] == "--apply-update")
    {
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      _ = ApplyUpdate(e.Args[1]);
      return;
    }
    try
    {
      // first is false when another process of the same user already owns the mutex; that instance
      // receives this launch's message.
      instance = new Mutex(true, @"Local\" + PipeName, out var first);
      var initialLink = e.Args.FirstOrDefault(x => x.StartsWith("obronex-live://", StringComparison.Ordinal));
      if (!first)
      {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
        // Connect waits up to 3000 ms, and a timeout falls to the catch below, which writes
        // startup-error.json.
        client.Connect(3000); using var writer = new StreamWriter(client) { AutoFlush = true };
        writer.WriteLine(initialLink ?? "activate"); Shutdown(0); return;
      }
      startupInbox.Accept(initialLink ?? "activate");
      _ = Listen();
      startupInbox.ActivateWaiting = () =>
      {
        if (startupTutorial is not { IsVisible: true } tutorial) return;
        if (tutorial.WindowState == WindowState.Minimized) tutorial.WindowState = WindowState.Normal;
        tutorial.Activate();
      };
      // Raised when the tutorial window loads or when the workspace starts; with --update-ack it
      // then acknowledges the update at idle priority, ignoring file and access errors.
      var updateReady = new StartupReadySignal(() => { if (e.Args.Length == 2 && e.Args[0] == "--update-ack")
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => { try { LiveUpdate.Acknowledge(e.Args[1]); } catch (IOException) { } catch (UnauthorizedAccessException) { } }); });
      var normalShutdownMode = ShutdownMode;
      // Explicit shutdown keeps closing the tutorial dialog, the only window, from ending the app
      // before the main window exists; the saved mode is restored once the main window opens.
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      // Enter receives a tutorial runner and a workspace opener; the tutorial counts as finished
      // only when the dialog returns true and Completed is set, and a false result from Enter
      // shuts down with code 0.
      if (!TutorialCompletion.Enter(Regions.Root, () =>
      {
        LivePalette.Set(MeterPreferences.Load().ColorPalette);
        startupTutorial = new TutorialWindow(Regions.Root, true); MainWindow = startupTutorial;
        startupTutorial.Loaded += (_, _) => updateReady.Raise();
        var finished = startupTutorial.ShowDialog() == true && startupTutorial.Completed;
        startupTutorial = null;
        return finished;
      }, () =>
      {
        var main = new MainWindow();
        MainWindow = main; main.OpenWorkspace();
        ShutdownMode = normalShutdownMode;
        // The inbox is handed the workspace's open handlers only after the main window exists.
        startupInbox.Unlock(main.OpenWorkspace, main.OpenLiveLink);
        updateReady.Raise(); workspaceStarted = true; main.StartUpdates(); main.StartGameAutoLaunch();
        // obronex-live:// links start this executable, which hands them to the workspace above.
        try { LiveNavigation.EnableLinks(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
      })) Shutdown(0);
    }
    catch (Exception ex)
    {
      // Records the installed version, UTC time, exception type, message and stack; write failures
      // are ignored so the message box still appears.
      try { Directory.CreateDirectory(Regions.Root); File.WriteAllText(Path.Combine(Regions.Root, "startup-error.json"),
        JsonSerializer.Serialize(new { LiveUpdate.InstalledVersion, at = DateTimeOffset.UtcNow, type = ex.GetType().FullName,
          message = ex.Message, stack = ex.StackTrace })); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
      LiveMessageBox.Show("Impossible d’ouvrir AionLive : " + ex.Message, "Obronex"); Shutdown(1);
    }
  }
  async Task ProbeCompass(string report)
  {
    try
    {
      using var reader = new CompassTerrainReader();
      var result = await reader.Probe();
      File.WriteAllText(report, JsonSerializer.Serialize(result));
      Shutdown(0);
    }
    catch (Exception exception)
    {
      File.WriteAllText(report + ".error", exception.ToString());
      Shutdown(1);
    }
  }
  async Task RunCaptureHost(string pipe, bool test)
  {
    try { await CaptureContinuity.RunHost(pipe, test, shutdown.Token); Shutdown(0); }
    catch (Exception ex) { if (test) File.AppendAllText(Path.Combine(Path.GetTempPath(), pipe + ".log"), ex.ToString()); Shutdown(1); }
  }
  async Task ConfigureLifecycle()
  {
    try
    {
      var preferences = MeterPreferences.Load();
      // Both lifecycle preferences are saved as true before the launcher is configured, and any
      // failure writes its message to game-startup-error.json.
      preferences.LaunchWithGame = preferences.CloseWithGame = true;
      preferences.Save();
      await GameAutoLaunch.ConfigureAsync(true, true);
      Shutdown(0);
    }
    catch (Exception exception)
    {
      File.WriteAllText(Path.Combine(Regions.Root, "game-startup-error.json"), exception.Message);
      Shutdown(1);
    }
  }
  async Task StopLifecycleWatcher()
  {
    try { await GameAutoLaunch.StopAsync(); Shutdown(0); }
    catch (Exception) { Shutdown(1); }
  }
  async Task WatchGame(bool ignoreCurrentGame)
  {
    // Every outcome, including errors and cancellation, ends with Shutdown() and its default exit
    // code.
    try { await GameAutoLaunch.WatchAsync(shutdown.Token, ignoreCurrentGame); }
    catch (OperationCanceledException) { }
    catch (Exception) { }
    finally { Shutdown(); }
  }
  async Task ApplyUpdate(string path)
  {
    // The lifecycle watcher is stopped before the update is applied; on failure the message states
    // that the previous version is kept.
    try { await GameAutoLaunch.StopAsync(); await LiveUpdate.ApplyAsync(path); Shutdown(0); }
    catch (Exception ex) { LiveMessageBox.Show("Mise à jour interrompue : " + ex.Message + "\nL’ancienne version est conservée.", "AionLive · Mise à jour"); Shutdown(1); }
  }
  protected override void OnExit(ExitEventArgs e)
  {
    // Cancelled first so Listen and the other loops stop before cleanup.
    shutdown.Cancel();
    // During an update the lifecycle is not stopped here; an IOException from stopping is ignored.
    if (workspaceStarted && !Updating)
      try { GameAutoLaunch.StopAsync().GetAwaiter().GetResult(); } catch (IOException) { }
    instance?.Dispose();
    base.OnExit(e);
    // After a normal exit the watcher restarts if LaunchWithGame is set, except when updating,
    // resetting the profile or when the session is ending.
    if (workspaceStarted && !Updating && !ResetLocalProfile && !sessionEnding)
      try { if (MeterPreferences.Load().LaunchWithGame) GameAutoLaunch.StartWatcher(true); } catch (Exception) { }
    if (ResetLocalProfile)
      try
      {
        // Stops the lifecycle, deletes the profile root, then starts a new copy of this executable
        // from its base directory; any failure shows a message and nothing is relaunched.
        GameAutoLaunch.StopAsync().GetAwaiter().GetResult();
        LocalProfileReset.Delete(Regions.Root, Regions.Root);
        Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? throw new IOException("Exécutable introuvable."))
        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory });
      }
      catch (Exception ex)
      {
        LiveMessageBox.Show("Réinitialisation incomplète : " + ex.Message +
          "\nFerme les autres fenêtres Obronex et réessaie. Le logiciel n’a pas été relancé.", "AionLive · Réinitialisation");
      }
  }
}
