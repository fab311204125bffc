using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Core;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using Microsoft.Win32;
using Ctx = AionDpsMeter.Services.Services.PacketProcessing.PacketContext;
using Log = AionDpsMeter.Core.Logging.FileLogger;
using Proc = AionDpsMeter.Services.Services.PacketProcessing.PacketProcessor;

namespace Obronex.Meter;

public partial class MainWindow : Window
{
    private async Task RefreshPublicHomeCharacter()
    {
        if (root == null && Regions.TestRoot == null && !publicHomeBusy && siteCharacter is { } saved
            && companionToken is not null)
        {
            bool force = publicHomeForceNext;
            if (!force && DateTimeOffset.UtcNow < publicHomeRetry) return;
            publicHomeForceNext = false;
            publicHomeBusy = true;
            string account = characterAccount, token = companionToken;
            long generation = characterGeneration;

            // The request is applied only if token, account, generation and selected character are
            // all still what they were at the start; any change in between discards the result.
            bool CurrentCharacterRequest() => companionToken == token && characterAccount == account
                && characterGeneration == generation && siteCharacter?.Id == saved.Id;

            // Clear the profile left over from another character or account before the fetch, so
            // the views never show a stale profile under the new name.
            if (publicHomeCharacter?.Id != saved.Id || publicHomeAccount != account)
            {
                publicHomeCharacter = null;
                publicHomeNote = "";
            }
            UpdateCharacterViews();
            try
            {
                try
                {
                    PublicCharacterSnapshot snapshot = await publicHomeReader.Get(saved, force, companionLifetime.Token);
                    if (!CurrentCharacterRequest()) return;
                    publicHomeCharacter = snapshot.Apply(saved);
                    publicHomeAccount = account;
                    publicHomeRetry = default;
                    publicHomeNote = $"Profil public NCsoft · relevé à {snapshot.ReadAt.ToLocalTime():HH:mm:ss} · actualisation automatique (1 min).";
                }
                catch (OperationCanceledException) { return; }
                catch (Exception error)
                {
                    if (CurrentCharacterRequest())
                    {
                        // A failure for the current character backs off 30 seconds; a forced
                        // refresh (publicHomeForceNext) bypasses this.
                        publicHomeRetry = DateTimeOffset.UtcNow.AddSeconds(30);
                        publicHomeNote = $"Profil public indisponible : {error.Message}"
                            + (publicHomeCharacter?.Id == saved.Id ? " · dernier relevé NCsoft conservé." : " · build Obronex affiché.");
                    }
                    return;
                }
            }
            finally
            {
                publicHomeBusy = false;
                UpdateCharacterViews();
                // A force request or generation change that arrived while busy was skipped by the
                // guard above, so it is replayed once here. The call is not awaited on purpose.
                if (publicHomeForceNext || generation != characterGeneration)
                    if (siteCharacter is not null) RefreshPublicHomeCharacter();
            }
        }
    }

    internal FrameworkElement CompanionPreview(string tab)
    {
        InitializeCompanion(false);
        return sessionPanel!;
    }

    private void InitializeCompanion(bool loadRoutes = true)
    {
        if (farmRoutes is not null) return;
        farmRoutes = new StackPanel();
        ComboBox? histories = null;

        var session = sessionPanel = new StackPanel();
        session.Children.Add(OverlayUi.Heading("Session", "Tes combats et tes performances depuis cette ouverture."));
        session.Children.Add(DiscordAccountCard(null, false));
        session.Children.Add(SiteCharacterCard(false));
        if (loadRoutes) InitializeDiscordConnection();
        var totals = new UniformGrid { Columns = 3 };

        void Totals(string label, TextBlock value)
        {
            var cell = new StackPanel();
            cell.Children.Add(new TextBlock { Text = label, FontSize = 10 });
            cell.Children.Add(value);
            totals.Children.Add(cell);
        }

        Totals("COMBATS", sessionCount); Totals("DÉGÂTS", sessionDamage); Totals("DPS MOYEN", sessionDps);
        session.Children.Add(totals);
        var actions = new WrapPanel { Margin = new Thickness(0, 2, 0, 8) };
        actions.Children.Add(OverlayUi.Action("Partager · Discord / Guilde", ShareOverlayReport, primary: true));
        actions.Children.Add(OverlayUi.Action("Revenir au direct", () =>
        {
            LiveClicked(this, new RoutedEventArgs());
            sessionHistory = null;
            // histories is assigned further down; this handler runs only on click, after that
            // assignment.
            histories!.ClearValue(Selector.SelectedItemProperty);
            Status.Text = "Retour aux captures en direct.";
            UpdateCharacterViews();
            overlay?.SetStatus(Status.Text);
        }));
        actions.Children.Add(OverlayUi.Action("Performances", () => PerformanceClicked(this, new RoutedEventArgs())));
        actions.Children.Add(OverlayUi.Action("Roster", () => RosterClicked(this, new RoutedEventArgs())));
        actions.Children.Add(OverlayUi.Action("Démo", () => DemoClicked(this, new RoutedEventArgs())));
        session.Children.Add(actions);
        InstallInsights(session);

        var history = new StackPanel();
        var historyHeading = new DockPanel();
        var refresh = OverlayUi.Action("↻", () => { });
        refresh.ToolTip = "Actualiser l’historique";
        refresh.Margin = new Thickness(6, 0, 0, 0);
        DockPanel.SetDock(refresh, Dock.Right);
        historyHeading.Children.Add(refresh);
        historyHeading.Children.Add(new TextBlock
        {
            Text = "Historique des combats", Foreground = OverlayUi.Color("#EDF3FF"), FontSize = 13,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
        });
        history.Children.Add(historyHeading);
        InstallHistoryTools(history);
        histories = sessionHistories = new ComboBox
        {
            DisplayMemberPath = "Label", Tag = "Choisir un combat",
            Margin = new Thickness(0, 8, 0, 8)
        };
        OverlayUi.Input(histories);
        histories.SelectionChanged += (_, _) =>
        {
            if (!ReferenceEquals(primary, farmRoutes))
                PlacementCycle.NormalizeFor(100, false, false, currentSelected: histories.SelectedItem is not null,
                    historyExportable: ExportedJson(histories.SelectedItem) is not null);
            overlay?.SetStatus(Status.Text);
            UpdateCharacterViews();
        };
        // Picking a fight shows it in place of the live one, through HistoryView.
        histories.SelectionChanged += new HistoryView { owner = this, histories = histories, refresh = refresh, totals = totals }.HistorySelected;
        history.Children.Add(histories);
        var historyActions = new WrapPanel();
        historyActions.Children.Add(OverlayUi.Action("Exporter en JSON", Export));
        historyActions.Children.Add(OverlayUi.Action("Partager ce combat", ShareOverlayReport));
        InstallFavoriteButton(historyActions);
        history.Children.Add(historyActions);
        session.Children.Add(OverlayUi.Card(history));
        refresh.Click += (_, _) => RefreshHistory();

        RefreshHistory();
        RefreshSessionHistory();
        overlay?.ConfigureCompanion(farmRoutes, session);
        UpdateSessionSummary(current is null ? [] : MeterMath.Players(current));
    }

    private void UpdateSessionSummary(IReadOnlyList<MeterRow> players)
    {
        if (!demo && !browsing && current is not null)
        {
            // Each live combat is keyed by its session id, so repeated updates of the same combat
            // replace its sample instead of adding to the count; demo and browsed data are left
            // out.
            sessionCombats[current.SessionId] = new LiveCombatSample(
                current.SessionId.ToString(), players.Sum(p => p.Damage), current.Duration.TotalSeconds);
        }
        var totalDamage = sessionCombats.Values.Sum(c => c.Damage);
        var totalSeconds = sessionCombats.Values.Sum(c => c.Seconds);
        sessionCount.Text = sessionCombats.Count.ToString(CultureInfo.InvariantCulture);
        sessionDamage.Text = OverlayWindow.CombatValue(totalDamage);
        // Average DPS is total damage over total combat seconds, for example 600000 over 120 s
        // gives 5000; with zero seconds it shows 0 instead of dividing.
        sessionDps.Text = OverlayWindow.CombatValue(totalSeconds > 0 ? totalDamage / totalSeconds : 0);
    }

    private void ResetReceptionReminder()
    {
        receptionWindow?.Close();
        receptionReminder = new CaptureReceptionReminder();
    }

    private void UpdateReceptionReminder()
    {
        if (root != null || overlay is null) return;
        // The reminder counts as listening only for a running, unpaused local capture with capture
        // active.
        bool listening = !demo && !browsing && runtime is { Running: true, Source: "LOCAL", LocalCaptureActive: true }
            && !runtime.Manager.IsPaused;
        var data = runtime?.GameData;
        if (!receptionReminder.Observe(listening, data, DateTimeOffset.UtcNow))
        {
            // Once data has been received the window is closed for good; otherwise it is only
            // hidden so it can reappear.
            if (receptionReminder.Received) receptionWindow?.Close();
            else receptionWindow?.Hide();
            return;
        }
        if (receptionWindow is null)
        {
            var popup = receptionWindow = new CaptureReceptionWindow(preferences);
            var scope = new ReceptionPopupScope { owner = this, popup = popup, overlayOwner = overlay };
            overlay.AppearanceChanged += popup.Apply;
            // Closing the main window also closes the reminder popup; closing the popup dismisses
            // the reminder and clears the field.
            Closed += scope.ClosePopup;
            popup.Closed += scope.PopupClosed;
        }
        receptionWindow.Update(data);
        if (!receptionWindow.IsVisible) receptionWindow.Show();
    }

    internal bool ResetInProgress => resetInProgress;

    private async Task RefreshHistoryAsync()
    {
        var activeRuntime = runtime;
        if (activeRuntime is null) return;

        // History is read off the UI thread; the 100 most recent summaries are taken.
        var sessions = await Task.Run(() => activeRuntime.History.GetRecentSummaries(100).ToList());
        // A stop, source switch, or application shutdown may complete while the
        // background read is in flight. Never resurrect old rows after it.
        if (!ReferenceEquals(runtime, activeRuntime) || !ready) return;
        performanceHistory = sessions;
        UpdateHistoryViews();
    }

    private void OpenSettings(Window owner)
    {
        if (activeSettings is { IsVisible: true })
        {
            activeSettings.Activate();
            return;
        }

        try
        {
            OpenSettingsCore(owner);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            activeSettings?.Close();
            try
            {
                var directory = root ?? Regions.Root;
                Directory.CreateDirectory(directory);
                File.WriteAllText(
                    Path.Combine(directory, "settings-error.json"),
                    JsonSerializer.Serialize(new
                    {
                        version = LiveUpdate.InstalledVersion,
                        at = DateTimeOffset.UtcNow,
                        type = error.GetType().FullName,
                        message = error.Message,
                        stack = error.StackTrace
                    }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Status.Text = "Ouverture des paramètres interrompue · la capture reste active.";
            // Under a test root the error is rethrown after logging, so tests see the failure.
            if (Regions.TestRoot is not null) throw;
            if (overlay?.SettingsOwner is { } visibleOwner)
                LiveMessageBox.Show(visibleOwner,
                    "Les paramètres n’ont pas pu s’ouvrir. La capture reste active. Le diagnostic local settings-error.json contient le détail de l’erreur.",
                    "AionLive · Paramètres", MessageBoxButton.OK, MessageBoxImage.Information);
            else
                LiveMessageBox.Show(
                    "Les paramètres n’ont pas pu s’ouvrir. La capture reste active. Le diagnostic local settings-error.json contient le détail de l’erreur.",
                    "AionLive · Paramètres", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally { activeSettings = null; }
    }

    private bool autosaveHistoryRefreshing;

    private async void RefreshTrainingAutosave()
    {
        var active = runtime;
        if (active == null || autosaveHistoryRefreshing) return;
        if (ReferenceEquals(autosaveHistoryRuntime, active)
            && autosaveHistoryRevision == active.TrainingCheckpointRevision) return;
        // Revision 0 means no checkpoint exists yet, so there is nothing to confirm.
        if (active.TrainingCheckpointRevision == 0) return;
        autosaveHistoryRefreshing = true;
        long revision = active.TrainingCheckpointRevision;
        Guid sessionId = active.TrainingCheckpointId;
        long damage = active.TrainingCheckpointDamage;
        try
        {
            var sessions = await Task.Run(() =>
            {
                active.History.FlushPendingSaves();
                var durable = active.History.GetSession(sessionId);
                // The save counts as confirmed only if the stored session is found and its summed
                // damage is at least the checkpoint damage; otherwise a retry is scheduled below.
                if (durable is null || durable.PlayerStats.Sum(p => p.TotalDamage) < damage)
                    throw new IOException("La session n’a pas été confirmée dans l’historique local.");
                return active.History.GetRecentSummaries(100).ToList();
            });
            if (!ready || !ReferenceEquals(runtime, active)) return;
            performanceHistory = sessions;
            UpdateHistoryViews();
            autosaveHistoryRuntime = active;
            autosaveHistoryRevision = revision;
            trainingAutosaveStatus.Text = $"Mannequin · session enregistrée automatiquement à {DateTime.Now:HH:mm:ss}.";
        }
        catch (Exception error)
        {
            // On failure the revision is still recorded, so the same revision is not re-read on
            // every tick; RetryTrainingCheckpoint is what asks for a new attempt.
            if (ready && ReferenceEquals(runtime, active))
            {
                autosaveHistoryRuntime = active;
                autosaveHistoryRevision = revision;
                active.RetryTrainingCheckpoint(DateTime.Now);
                trainingAutosaveStatus.Text = "Sauvegarde mannequin à vérifier : " + error.Message;
            }
        }
        finally
        {
            autosaveHistoryRefreshing = false;
        }
    }

    internal static bool RecentCombat(DateTime now, DateTime last) => last > now.AddSeconds(-12);

    private bool UpdateCombatBusy()
    {
        if (runtime?.Running != true || runtime.Manager.IsPaused) return false;
        var active = runtime.TickSnapshot();
        var pvp = runtime.PvpSnapshot;
        if (active == null || !RecentCombat(DateTime.Now, active.SessionEnd))
        {
            // With no recent PvE tick, a PvP hit within the last 12 seconds still counts as
            // combat.
            return pvp?.Recent.Any(hit => RecentCombat(DateTime.Now, hit.At)) == true;
        }
        return true;
    }

    internal void StartUpdates()
    {
        if (root != null || updatesStarted) return;
        updatesStarted = true;
        _ = Task.Run(LiveUpdate.CleanCompletedDownloads);

        updateTimer.Tick += async (_, _) =>
        {
            if (DateTime.UtcNow >= nextUpdateCheck)
            {
                // Update checks are spaced 15 minutes apart, while the timer keeps re-offering a
                // pending release on every tick.
                nextUpdateCheck = DateTime.UtcNow.AddMinutes(15);
                await CheckForUpdate(false);
            }
            OfferPendingUpdate();
        };
        updateTimer.Start();

        Closed += (_, _) =>
        {
            // Shutdown cancels any download in progress. Installing is cleared first so the update
            // window will close.
            updateShutdown.Cancel();
            updateTimer.Stop();
            if (updateWindow is not null)
            {
                updateWindow.Installing = false;
                updateWindow.Close();
            }
        };
    }

    private void OfferPendingUpdate()
    {
        // The offer is held back while a dialog is open, during combat, or while a settings window
        // is shown, so it never pops up over those.
        if (!ready || pendingRelease is null || pendingRelease.Version == postponedVersion
            || updateWindow is not null || UpdateCombatBusy()
            || Application.Current.Windows.OfType<SettingsWindow>().Any())
            return;
        ShowUpdate(pendingRelease);
    }

    private void ShowUpdate(LiveRelease? release, string? message = null)
    {
        if (updateWindow is not null)
        {
            updateWindow.Activate();
            return;
        }
        var dialog = new UpdateWindow(release, message)
        {
            Owner = VisiblePopupOwner(),
            Topmost = preferences.AlwaysOnTop
        };
        updateWindow = dialog;
        dialog.Closed += (_, _) =>
        {
            // Closing the dialog in any way marks this version as postponed, so OfferPendingUpdate
            // will not reopen it for the same release.
            if (release != null) postponedVersion = release.Version;
            updateWindow = null;
        };
        if (release is { })
        {
            // The install path runs in a fixed order: stop auto-launch, check the executable is
            // writable, download, wait out combat, write the plan, save state, start the helper,
            // wait out combat again, save state once more, then drop the "go" file and shut down.
            // Each wait re-checks UpdateCombatBusy so the swap never lands mid-fight.
            dialog.OnUpdate(async () =>
            {
                string? folder = null;
                Process? helper = null;
                // handedOff becomes true only once the "go" file exists and shutdown has begun;
                // the finally block uses it to decide whether to undo everything (restart
                // auto-launch, kill the helper, delete the staged files).
                var handedOff = false;
                try
                {
                    await GameAutoLaunch.StopAsync();
                    var target = Environment.ProcessPath ?? throw new IOException();
                    LiveUpdate.ProbeWritable(target);
                    var nonce = Guid.NewGuid().ToString("N");
                    folder = Path.Combine(LiveUpdate.UpdateRoot, nonce);
                    Directory.CreateDirectory(folder);
                    var payload = Path.Combine(folder, "update.exe");
                    dialog.Downloading();
                    using var linkedDownload = CancellationTokenSource.CreateLinkedTokenSource(
                        dialog.Cancellation.Token, updateShutdown.Token);
                    await LiveUpdate.DownloadAsync(release, payload,
                        new Progress<double>(dialog.Progress), linkedDownload.Token);

                    // Combat can start during the download, so the install is held back until no
                    // hit is recent (12 seconds by RecentCombat), polling once per second and
                    // still cancellable.
                    while (UpdateCombatBusy())
                    {
                        dialog.Waiting();
                        await Task.Delay(1000, linkedDownload.Token);
                    }
                    linkedDownload.Token.ThrowIfCancellationRequested();

                    using var parent = Process.GetCurrentProcess();
                    // The plan carries the parent's process id together with its UTC start ticks,
                    // so a reused process id cannot be mistaken for this process.
                    var plan = new UpdatePlan(target, payload, release.Sha256, release.Size,
                        parent.Id, parent.StartTime.ToUniversalTime().Ticks, nonce);
                    var planPath = LiveUpdate.PlanPath(nonce);
                    File.WriteAllText(planPath, JsonSerializer.Serialize(plan));

                    // Early save protects settings/identity if the later helper
                    // wait is interrupted. Final save happens after combat ends,
                    // just before the helper swaps in the verified executable.
                    runtime?.History.FlushPendingSaves();
                    runtime?.PreserveIdentityForUpdate();
                    overlay?.SavePosition();
                    preferences.Save(root!);
                    helper = await LiveUpdate.StartHelperAsync(planPath, linkedDownload.Token);

                    // A second combat wait is needed because a fight may have started while the
                    // helper was launching.
                    while (UpdateCombatBusy())
                    {
                        dialog.Waiting();
                        await Task.Delay(1000, linkedDownload.Token);
                    }
                    linkedDownload.Token.ThrowIfCancellationRequested();
                    // If the helper exited during the wait, the handoff cannot happen, so this
                    // surfaces as an install error instead of shutting down with no installer
                    // running.
                    if (helper.HasExited) throw new IOException("La préparation a expiré. Réessaie après ton combat.");

                    // Final save, just before the swap, so anything recorded during the combat
                    // waits is also kept; capture state is preserved only at this last step.
                    runtime?.History.FlushPendingSaves();
                    runtime?.PreserveIdentityForUpdate();
                    overlay?.SavePosition();
                    preferences.Save(root!);
                    runtime?.PreserveCaptureForUpdate();

                    dialog.Installing = true;
                    dialog.Ready();
                    // Writing "go" is the handoff signal; nothing after it may fail before
                    // shutdown, because from here the helper owns the swap.
                    File.WriteAllText(Path.Combine(folder, "go"), nonce);
                    handedOff = true;
                    ((App)Application.Current).Updating = true;
                    Application.Current.Shutdown();
                }
                catch (OperationCanceledException)
                {
                    // Only a timeout reaches the message: a user cancel or window shutdown cancels
                    // silently.
                    if (!dialog.Cancellation.IsCancellationRequested
                        && !updateShutdown.IsCancellationRequested)
                        dialog.Error("Le téléchargement a pris trop de temps. Réessaie plus tard.");
                }
                catch (Exception error)
                {
                    dialog.Installing = false;
                    dialog.Error(error is UnauthorizedAccessException
                        ? "Ce dossier ne permet pas la mise à jour. Place AionLive dans un dossier où tu peux écrire, puis réessaie."
                        : "Mise à jour impossible : " + error.Message);
                }
                finally
                {
                    if (!handedOff && ready) StartGameAutoLaunch();
                    if (helper is not null)
                    {
                        // The helper is killed only when the handoff never happened; after a
                        // handoff it must keep running to replace the executable.
                        if (!handedOff && !helper.HasExited)
                        {
                            helper.Kill(entireProcessTree: true);
                            await helper.WaitForExitAsync();
                        }
                        helper.Dispose();
                    }
                    if (!handedOff && folder is not null)
                    {
                        // Only the known staged files are deleted, then the folder;
                        // Directory.Delete fails on a non-empty folder, and that failure is
                        // ignored.
                        foreach (var leftover in new[] { "update.exe", "plan.json", "ready" })
                            try { File.Delete(Path.Combine(folder, leftover)); }
                            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        try { Directory.Delete(folder); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                }
            });
        }
        dialog.Show();
    }

    private async Task<string> RepairAionLive()
    {
        try
        {
            await Task.Run(() => CaptureContinuity.StageHost(true));
            return "Moteur local reconstruit et fichiers vérifiés. Il sera utilisé au prochain démarrage de la capture. "
                + "Tes données sont conservées et le jeu reste ouvert.";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return "Réparation impossible : " + error.Message
                + " Réinstalle AionLive depuis obronex.fr si un fichier installé est manquant.";
        }
    }

    private async Task<string> TestDaevaVerification(int volume, bool discord)
    {
        CaptchaAlarmSound.Play(volume);
        if (!discord)
            return "Test sonore effectué · le jeu reste ouvert. Active les messages privés pour tester Discord.";
        if (companionToken is null)
            return "Test sonore effectué · connecte ton compte Obronex pour tester le MP Discord. Le jeu reste ouvert.";
        try
        {
            using var data = await CompanionRequest("verification-alert",
                new { challengeId = Guid.NewGuid().ToString(), characterName = "daeva-verification-test" });
            return data.RootElement.TryGetProperty("delivery", out var delivery)
                && delivery.GetString() == "sent"
                ? "Son joué et MP de TEST envoyé · le jeu reste ouvert."
                : "Son joué · attends une minute avant un nouveau MP de test. Le jeu reste ouvert.";
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            return "Son joué · MP de test indisponible : " + error.Message + " Le jeu reste ouvert.";
        }
    }

    internal async Task<JsonDocument> CompanionRequest(string path, object? data = null, CancellationToken cancellationToken = default)
    {
        if (companionToken is null) throw new InvalidOperationException("Connecte ton compte depuis Session → Connecter à Obronex.");
        using var request = new HttpRequestMessage(data is null ? HttpMethod.Get : HttpMethod.Post,
            "https://obronex.fr/api/games/aion2/meter/" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", companionToken);
        if (data is not null) request.Content = new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(companionLifetime.Token, cancellationToken);
        var requestToken = companionToken;
        using var response = await companionHttp.SendAsync(request, linked.Token);
        // The body is parsed before the status check because error responses carry an "error"
        // field; a non-JSON body throws here.
        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(linked.Token));
        if (!response.IsSuccessStatusCode)
        {
            // The session is cleared only if the token is still the one this request sent, so a
            // 401 for an old token cannot log out a newer login.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && companionToken == requestToken)
            {
                companionToken = null;
                ClearSiteCharacter();
                CompanionCredentials.Clear(root);
                discordName = discordAvatar = discordDestination = "";
                UpdateDiscordViews();
                overlay?.SetConnectionState(false);
            }
            string? message = document.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "Service indisponible";
            // The caller owns the returned document on success; on failure it is disposed here
            // before throwing.
            document.Dispose();
            throw new CompanionHttpException((int)response.StatusCode, message ?? "Service indisponible");
        }
        return document;
    }

    internal void StartGameAutoLaunch()
    {
        if (root != null) return;
        StartGameLifecycle();
        _ = ApplyLaunchWithGame();
    }

    public void OpenWorkspace()
    {
        ShowOverlay(preferences.OpenDpsOnStart);
        StartOverlayVisibility();
        if (runtime?.Running != true) StartClicked(this, new RoutedEventArgs());
        overlay?.SetStatus(Status.Text);
    }
}
