/*
 * Runs three asynchronous jobs of the main window. The first syncs the chosen companion-site
 * character by paging through the character list and then fetching one character. The second
 * resets the combat off the UI thread. The third reads one game-window capture to detect an open
 * menu and, when due, hands that same frame to the verification scan. Busy flags
 * (characterRefreshing, resetInProgress, menuScanBusy, verificationBusy) keep each job from
 * overlapping with itself. Each job rechecks ready or a captured snapshot after every await, and
 * when ready is false the finally blocks dispose the capture and detectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Interop;
using OpenCvSharp;

namespace Obronex.Meter;

public partial class MainWindow
{
    /// <summary>
    /// A non-null source replaces CompanionRequest for both the paged list and the character fetch.
    /// The refresh=1 flag from forcePublic is only appended on the CompanionRequest path.
    /// </summary>
    private async Task RefreshSiteCharacter(Func<string, Task<JsonDocument>>? source = null, bool forcePublic = false)
    {
        // Skips silently when a refresh is already running, there is no companion token, the
        // account is empty or the companion lifetime is cancelled.
        if (characterRefreshing || companionToken == null || characterAccount.Length == 0 || companionLifetime.IsCancellationRequested)
            return;
        characterRefreshing = true;
        // Token, generation and account are captured here so IsCurrent can reject any result that
        // arrives after one of them changed during an await.
        string token = companionToken;
        int generation = characterGeneration;
        string account = characterAccount;
        // Called after characterRefreshing is set, so the views can show the refresh in progress.
        UpdateCharacterViews();

        bool IsCurrent() =>
            !companionLifetime.IsCancellationRequested &&
            companionToken == token &&
            characterGeneration == generation &&
            characterAccount == account;

        try
        {
            List<SiteCharacterChoice> choices = new();
            // Paging starts at offset 0 and follows nextOffset, for example 0, then 50, then null
            // to stop. An offset that does not grow, or that exceeds 100000, throws instead of
            // looping.
            int offset = 0;
            do
            {
                using JsonDocument page = await (source == null
                    ? CompanionRequest("characters?offset=" + offset, null, default)
                    : source("characters?offset=" + offset));
                if (!IsCurrent()) return;
                // A JSON null for items adds nothing rather than failing.
                choices.AddRange(JsonSerializer.Deserialize<SiteCharacterChoice[]>(page.RootElement.GetProperty("items"), SiteCharacter.JsonOptions)
                    ?? Array.Empty<SiteCharacterChoice>());
                JsonElement next = page.RootElement.GetProperty("nextOffset");
                if (next.ValueKind == JsonValueKind.Null) break;
                int nextOffset = next.GetInt32();
                if (nextOffset <= offset || nextOffset > 100000)
                    throw new InvalidOperationException("Page de personnages invalide.");
                offset = nextOffset;
            } while (IsCurrent());

            // The whole list is stored before any selection, so the list is up to date even when
            // no character gets selected below.
            siteCharacters = choices;
            LiveCharacterIdentity? live = liveCharacter.Current;
            if (live is not null)
            {
                // Matching to the live in-game character can change state, so IsCurrent is checked
                // again right after.
                MatchSiteCharacterToLive(live, LiveServerCatalog.Name(live.Server), null);
                if (!IsCurrent()) return;
            }

            // Only an account with no saved choice gets a default. That default is the first
            // active character, or else the first one. It is saved only when an id was found, and
            // an empty list leaves characterId as "".
            if (!preferences.SiteCharacters.ContainsKey(account))
            {
                characterId = (choices.FirstOrDefault(c => c.Active) ?? choices.FirstOrDefault())?.Id ?? "";
                if (characterId.Length > 0)
                {
                    preferences.SiteCharacters[account] = characterId;
                    preferences.Save(root);
                }
            }

            if (characterId.Length == 0)
            {
                siteCharacter = null;
                characterNote = choices.Count == 0
                    ? "Aucun personnage enregistré. Crée-le dans Mon personnage sur Obronex."
                    : "Choisis ton personnage pour le synchroniser.";
                return;
            }

            // A saved id that no longer appears in the list clears the character instead of
            // requesting it.
            if (!choices.Any(c => c.Id == characterId))
            {
                siteCharacter = null;
                characterNote = "Le personnage sélectionné a été supprimé. Choisis-en un autre.";
                return;
            }

            using JsonDocument document = await (source == null
                ? CompanionRequest("character?id=" + Uri.EscapeDataString(characterId) + (forcePublic ? "&refresh=1" : ""), null, default)
                : source("character?id=" + Uri.EscapeDataString(characterId)));
            if (!IsCurrent()) return;
            SiteCharacter received = SiteCharacter.Read(document.RootElement);
            // A mismatched id lands in the general catch below, which keeps the previous
            // siteCharacter.
            if (received.Id != characterId)
                throw new InvalidOperationException("Le personnage reçu ne correspond pas à ta sélection.");
            siteCharacter = received;
            characterNote = "Synchronisé à " + DateTime.Now.ToString("HH:mm:ss") + " · actualisation toutes les 30 s";
        }
        catch (OperationCanceledException)
        {
        }
        catch (CompanionHttpException exception) when (exception.Status == 404)
        {
            // A 404 clears the character only if the session is still current. Otherwise the
            // response belongs to a stale selection and is dropped.
            if (IsCurrent())
            {
                siteCharacter = null;
                characterNote = "Ce personnage n’est plus disponible. Actualise ou choisis-en un autre.";
            }
        }
        catch (Exception exception)
        {
            // Other failures keep the last siteCharacter and only update the note.
            if (IsCurrent())
                characterNote = "Synchronisation indisponible · " + exception.Message + (siteCharacter != null ? " · dernière copie conservée" : "");
        }
        finally
        {
            characterRefreshing = false;
            UpdateCharacterViews();
            if (IsCurrent()) RefreshPublicHomeCharacter();
            // If the generation changed while this run was in flight, another non-forced refresh
            // starts once this one has finished. It is fire-and-forget and passes the same source.
            if (!companionLifetime.IsCancellationRequested && companionToken != null && generation != characterGeneration && characterAccount.Length > 0)
                _ = RefreshSiteCharacter(source, false);
        }
    }

    /// <summary>
    /// The timer state and runtime instance are captured first, so the timer is restored as before
    /// and a runtime swapped in during the await is detected.
    /// </summary>
    private async Task ResetCombatAsync()
    {
        if (resetInProgress) return;
        resetInProgress = true;
        bool timerWasEnabled = timer.IsEnabled;
        MeterRuntime? resetRuntime = runtime;
        // The timer is stopped so ticks do not render the old fight while NewCombat runs on the
        // thread pool.
        timer.Stop();
        overlay?.SetResetting(true);
        try
        {
            demo = browsing = false;
            observedFight = null;
            Render(null);
            Status.Text = "Réinitialisation du combat…";
            overlay?.SetStatus(Status.Text);
            if (resetRuntime != null) await Task.Run(resetRuntime.NewCombat);
            // If the runtime was replaced or the window stopped being ready during NewCombat, the
            // history refresh and final status are skipped.
            if (!ReferenceEquals(runtime, resetRuntime) || !ready) return;
            await RefreshHistoryAsync();
            Status.Text = "Nouveau combat · En attente de dégâts.";
            overlay?.SetStatus(Status.Text);
        }
        catch (Exception exception)
        {
            Status.Text = "Réinitialisation impossible : " + exception.Message;
            overlay?.SetStatus(Status.Text);
        }
        finally
        {
            resetInProgress = false;
            overlay?.SetResetting(false);
            // The timer restarts only if it was running before and the window is still ready.
            if (timerWasEnabled && ready) timer.Start();
        }
    }

    /// <summary>
    /// The focus generation is captured before any await so menuFocus.Accept can discard results
    /// once focus changed.
    /// </summary>
    private async Task RefreshMenuState(GameFrame game)
    {
        menuScanBusy = true; int generation = menuFocus.Generation;
        const double verificationScanIntervalMs = 900;
        // Verification reads are throttled. A read at time t blocks the next one until t plus 900
        // ms, and none happen while a scan is running or alerts are off.
        bool readVerification = preferences.DaevaAlerts && !verificationBusy && DateTime.UtcNow >= nextVerificationScan;
        if (readVerification) nextVerificationScan = DateTime.UtcNow.AddMilliseconds(verificationScanIntervalMs);
        // The process is read before the capture and travels with the frame to the scan.
        VerifiedGameProcess? verificationProcess = readVerification ? VerifiedGameTermination.Read(game.Handle) : null;
        try
        {
            // This app's own visible windows are mapped through MenuCheck.MenuRectangle into
            // rectangles for menuDetector.Read. Zero handles and empty rectangles are dropped.
            OpenCvSharp.Rect[] overlays = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                .Where(WindowPresentation.ContributesPixels)
                .Select(w => new WindowInteropHelper(w).Handle)
                .Where(h => h != IntPtr.Zero)
                .Select(new MenuCheck { game = game, window = this }.MenuRectangle)
                .Where(r => r.Width > 0 && r.Height > 0)
                .ToArray();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Un seul frame ScreenCapture est converti en niveaux de gris pour les deux détecteurs.
            (bool? menuOpen, var verificationImage) = await Task.Run<(bool?, Mat?)>(() =>
            {
                // The result is null when the capture fails or no menu detector exists. That null
                // means unknown, not closed.
                bool? menu = CompassCaptureGate.TryCapture(game.Handle, out Mat capture, out _) && menuDetector != null
                    ? menuDetector.Read(capture, overlays) : null;
                // When a verification read is due, the same frame goes on to the scan, which
                // disposes it; otherwise it is released here.
                if (readVerification && GameTrackerCapture.TryGetWindowsCaptureInFront(game.Handle))
                    return (menu, capture);
                capture?.Dispose();
                return (menu, null);
            });
            if (menuOpen is null && ready && menuFocus.Accept(generation, GameTrackerCapture.GetForegroundWindow() == game.Handle)) menuVisibility.Observe(null);
            // When the generation or the foreground game changed, the frame is disposed here
            // because no scan will take ownership of it.
            if (!menuFocus.Accept(generation, GameTrackerCapture.GetForegroundWindow() == game.Handle)) { verificationImage?.Dispose(); return; }
            if (verificationImage != null)
            {
                // ScanDaevaVerification takes ownership of the frame and disposes it. Every other
                // path disposes the frame here.
                if (ready && preferences.DaevaAlerts && !verificationBusy) _ = ScanDaevaVerification(verificationImage, game.Handle, verificationProcess);
                else verificationImage.Dispose();
            }
            // Only a definite result taken while the game is in the foreground updates
            // menuVisibility and CompassCaptureGate.MenuOpen.
            if (ready && GameTrackerCapture.GetForegroundWindow() == game.Handle && menuOpen is { } exactlyVisible)
            {
                menuVisibility.Observe(exactlyVisible);
                CompassCaptureGate.MenuOpen = exactlyVisible;
                // The diagnostic file is written at most once per second on success. The error
                // path below waits 5 seconds instead. IO and access errors are ignored.
                if (DateTime.UtcNow >= nextMenuDiagnostic)
                {
                    nextMenuDiagnostic = DateTime.UtcNow.AddSeconds(1);
                    try
                    {
                        File.WriteAllText(
                            Path.Combine(AppContext.BaseDirectory, "Diagnostic-menus-AionLive.json"),
                            JsonSerializer.Serialize(new
                            {
                                generatedUtc = DateTime.UtcNow,
                                buildVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(),
                                captureVisible = exactlyVisible,
                                menuConfirmed = menuVisibility.IsOpen,
                                windowCaptureActive = menuCapture?.WindowCaptureActive ?? false,
                                overlays = overlays.Length,
                                borderScore = menuDetector?.LastScore,
                                borderMatch = menuDetector?.LastMatch,
                                elapsedMs = stopwatch.Elapsed.TotalMilliseconds
                            }));
                    }
                    catch (IOException)
                    {
                        // Le service de diagnostic n'a pas la priorité.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // On failure, an accepted scan is recorded as unknown (null) rather than as closed.
            if (menuFocus.Accept(generation, GameTrackerCapture.GetForegroundWindow() == game.Handle))
                menuVisibility.Observe(null);
            if (DateTime.UtcNow >= nextMenuDiagnostic)
            {
                nextMenuDiagnostic = DateTime.UtcNow.AddSeconds(5);
                try
                {
                    File.WriteAllText(
                        Path.Combine(AppContext.BaseDirectory, "Diagnostic-menus-AionLive.json"),
                        JsonSerializer.Serialize(new
                        {
                            generatedUtc = DateTime.UtcNow,
                            buildVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(),
                            result = "error",
                            detectorValid = (bool?)null,
                            menuConfirmed = menuVisibility.IsOpen,
                            exception = exception.GetType().Name,
                            error = exception.Message,
                            captureVisible = menuCapture?.WindowCaptureActive ?? false
                        }));
                }
                catch (Exception diagnosticException)
                    when (diagnosticException is IOException or UnauthorizedAccessException)
                {
                    // Le service de diagnostic n'a pas la priorité.
                }
            }
        }
        finally
        {
            // When not ready, the verification detector is left alone while a scan is running,
            // because that scan disposes it in its own finally.
            menuScanBusy = false;
            if (!ready)
            {
                menuCapture?.Dispose(); menuDetector?.Dispose();
                if (!verificationBusy) verificationDetector?.Dispose();
            }
        }
    }

    /// <summary>
    /// Owns the frame and always disposes it in finally. verificationBusy blocks new verification
    /// reads until it returns.
    /// </summary>
    private async Task ScanDaevaVerification(Mat image, IntPtr game, VerifiedGameProcess? verificationProcess)
    {
        verificationBusy = true;
        try
        {
            bool matched = await Task.Run(() =>
            {
                (bool Matched, MatchTemplateHeatmap? Heatmap) = verificationDetector?.FindWithHeatmap(image, game) ?? default;
                // A template miss gets one more try on a focused frame, but only when the capture
                // is in front of the game window.
                bool result = Matched
                    || GameTrackerCapture.TryGetWindowsCaptureInFront(game) && RerunDaevaVerificationFocusedFrame(game, out result);
                // A heatmap is saved only for a positive result, and only when DaevaDiagnostics is
                // on.
                if (result && preferences.DaevaDiagnostics && Heatmap is { } detection)
                    SaveDaevaDiagnostic(detection, "scan-positif");
                return result;
            });
            // verificationGate decides, from the match and the tick count, whether this
            // observation raises the alert. The alert also needs ready, alerts enabled and the
            // game still in the foreground.
            if (ready && preferences.DaevaAlerts && GameTrackerCapture.GetForegroundWindow() == game
                && verificationGate.Observe(matched, Environment.TickCount64))
                HandleDaevaVerification(verificationProcess);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { overlay?.SetStatus("Alerte captcha indisponible : " + exception.Message); }
        finally { image.Dispose(); verificationBusy = false; if (!ready) verificationDetector?.Dispose(); }
    }

    /// <summary>
    /// Holds four integer edges in left, top, right, bottom order.
    /// </summary>
    private struct MenuWindowBounds
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
