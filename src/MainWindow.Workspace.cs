using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

// The workspace side of MainWindow: the overlay it creates and feeds, the live tick, the settings,
// the home pages, guild events, links and the game-window watch.
public partial class MainWindow
{
    /// <summary>The page the Session view shows instead of the routes; no route page is open here.</summary>
    FrameworkElement? primary;
    /// <summary>Cleared by the Session page's "Revenir au direct"; a picked fight is shown through browsing, so nothing reads it.</summary>
    HistorySessionSnapshot? sessionHistory;
    NativeGuildClient? guildClient;

    CompanionSite Site => Regions.WebUrl(Region);
    AutoRoutineStore Routines => automaticRoutines ??= new AutoRoutineStore(root ?? Regions.Root);

    /// <summary>
    /// Creates the overlay once and wires its requests to this controller; later calls only show it
    /// again. The toolbar always opens; the DPS meter opens only when asked.
    /// </summary>
    void ShowOverlay(bool openDps)
    {
        if (overlay is null)
        {
            var created = overlay = new OverlayWindow(preferences, root);
            created.SettingsRequested += () => OpenSettings(created.SettingsOwner ?? created);
            created.HistoryRequested += () => created.AttachToolbar().OpenModule("Session");
            created.PositionSaved += value => { preferences = value; preferences.Save(root); };
            created.TrainingDurationRequested += seconds =>
            {
                preferences.TrainingDurationSeconds = seconds;
                preferences.Save(root);
                runtime?.Configure(preferences);
            };
            created.QuitRequested += Close;
            created.PauseRequested += ToggleCapturePause;
            created.ResetRequested += () => _ = ResetCombatAsync();
            created.HomeView = BuildHome;
            created.DailyView = () => BuildDaily(true);
            created.PetCharacterView = () => SiteCharacterCard(true);
            created.SetConnectionState(companionToken is { Length: > 0 });
            if (farmRoutes is null) InitializeCompanion();
            else created.ConfigureCompanion(farmRoutes, sessionPanel!);
            created.AttachToolbar();
            RefreshGuildBadge();
            created.SetStatus(Status.Text);
            OfferNpcapUpdate();
        }
        else overlay.ShowToolbar();
        if (openDps) overlay.Show();
    }

    /// <summary>Home › Personnage, Guilde and Quotidien come from one HomeCharacterPanel.</summary>
    FrameworkElement BuildHome()
    {
        var panel = new HomeCharacterPanel { window = this };
        FrameworkElement Character()
        {
            var character = panel.Build();
            character.Loaded += panel.CharacterViewLoaded;
            character.Unloaded += panel.CharacterViewUnloaded;
            panel.sheet.Loaded += panel.SheetLoaded;
            return character;
        }
        return activeHomeTabs = new HomeTabsView(Character, panel.BuildGuildPage, panel.BuildDailyPage, panel.TabChanged);
    }

    /// <summary>The live loop: tick the capture, show the fight and hand the rest to the overlay.</summary>
    void TimerTicked(object? sender, EventArgs e)
    {
        if (!ready || runtime is not { } active) return;
        HistorySessionSnapshot? live = null;
        try { live = active.TickSnapshot(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status.Text = "Capture interrompue : " + ex.Message;
            overlay?.SetStatus(Status.Text);
        }
        if (!ReferenceEquals(runtime, active)) return;
        var running = active.Running;
        var paused = active.Manager.IsPaused;
        if (running && !demo && !browsing)
        {
            if (Status.Text != active.CaptureStatus)
            {
                Status.Text = active.CaptureStatus;
                overlay?.SetStatus(Status.Text);
            }
            Render(active.DpsDisplay(live));
            ObserveFinishedFight(live);
        }
        PollLiveCharacter();
        UpdateReceptionReminder();
        RefreshTrainingAutosave();
        var data = active.GameData;
        if (data is not null) Routines.Apply(data.Routine, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), preferences.TimerRegion);
        if (overlay is { } shown)
        {
            shown.SetNetworkPing(active.NetworkPing, active.Source == "LOCAL");
            if (active.PvpSnapshot is { } pvp) shown.SetPvpSnapshot(pvp);
            shown.RefreshPvpCooldowns(DateTime.Now);
            if (data is not null) shown.SetGameData(data);
            shown.SetGroup(active.Group, active.Source, paused);
            if (active.Radar is { } radar) shown.SetRadar(radar, active.Source, paused);
            if (radarProgressTracker.Apply(preferences, active.Pets)) shown.RefreshRadarProgress();
            var liveView = running && !paused && !demo && !browsing;
            shown.UpdateAutomaticTargetHealth(liveView, wasOverlayGame, DateTime.Now);
            shown.UpdateAutomaticPvp(liveView, wasOverlayGame, DateTime.Now);
        }
        timer.Interval = TimeSpan.FromMilliseconds(RefreshInterval(running, overlay?.SettingsOwner is not null, paused, active.Radar is not null));
    }

    /// <summary>
    /// Shows a fight, or clears the view for null, in the named controls and the overlay. The
    /// selected player row is kept across refreshes.
    /// </summary>
    void Render(HistorySessionSnapshot? snapshot)
    {
        current = displayedSnapshot = snapshot;
        var rows = snapshot is null ? new List<MeterRow>() : MeterMath.Players(snapshot);
        var shown = preferences.Visible(rows);
        var selection = new RowSelection { selected = (Players.SelectedItem as MeterRow)?.Id };
        Players.ItemsSource = shown;
        Players.SelectedItem = shown.FirstOrDefault(selection.IsSelected);
        Target.Text = snapshot is null ? "Aucun combat" : FrenchTargetNames.Display(snapshot.TargetName);
        Duration.Text = snapshot is null ? "00:00" : snapshot.Duration.ToString(@"mm\:ss");
        Total.Text = OverlayWindow.CombatValue(rows.Sum(RowDamage)) + " dégâts";
        var user = rows.FirstOrDefault(r => r.IsUser);
        Identity.Text = user?.DisplayName ?? "Personnage en attente";
        var inspected = Players.SelectedItem as MeterRow ?? user ?? rows.FirstOrDefault();
        SkillHeading.Text = inspected is null ? "Compétences" : "Compétences · " + inspected.DisplayName;
        Skills.ItemsSource = inspected is null || snapshot is null ? null
            : snapshot.SkillStatsByPlayer.GetValueOrDefault(inspected.Id)?.OrderByDescending(SkillDamage).Select(SkillSummary)
                .Select(s => new { s.Name, s.Damage, s.Hits, s.CriticalRate }).ToList();
        MetricAvailability.Text = preferences.ShowAdjustedDps ? "aDPS / rDPS · pas encore de calcul validé." : "";
        UpdateSessionSummary(rows);
        var state = demo ? "Démonstration" : browsing ? "Historique" : runtime?.Running != true ? "Arrêté"
            : runtime.Manager.IsPaused ? "En pause" : "En direct";
        overlay?.SetSnapshot(snapshot);
        overlay?.Refresh(shown, Target.Text, state, Region, Duration.Text, Identity.Text);
        RefreshPerformance();
    }

    /// <summary>
    /// A live fight is finished once the capture moves to another session; its personal result
    /// then fills the insights, once per fight, and the overlay's end-of-fight summary.
    /// </summary>
    void ObserveFinishedFight(HistorySessionSnapshot? live)
    {
        if (observedFight is { } finished && finished.SessionId != live?.SessionId && finishedInsights.Add(finished.SessionId)
            && PersonalCombat.From(finished) is { } fight)
        {
            combatInsight.Text = fight.Summary(latestInsight);
            overlay?.NotifyCombat(combatInsight.Text);
            if (fight.Dummy && preferences.TrainingMode)
            {
                trainingInsight.Text = fight.Summary(trainingAttempts.LastOrDefault(fight.Comparable));
                trainingAttempts.Add(fight);
            }
            latestInsight = fight;
        }
        observedFight = live;
    }

    Window? VisiblePopupOwner(Window? preferred = null) => CombatExport.VisibleOwner(preferred, overlay?.SettingsOwner);

    void OpenSettingsCore(Window owner)
    {
        var settings = activeSettings = new SettingsWindow(preferences)
        {
            Owner = VisiblePopupOwner(owner), Topmost = preferences.AlwaysOnTop, PositionLocked = preferences.PositionLocked
        };
        overlay?.AttachPopupDock(settings);
        var reset = false;
        settings.ConnectRequested += () => ConnectOverlay(settings);
        settings.UpdateRequested += () => _ = CheckForUpdate(true);
        settings.ResetProfileRequested += () =>
        {
            if (LiveMessageBox.Show(settings, "Effacer l’historique, les réglages et la connexion de ce PC, puis relancer AionLive ?",
                    "AionLive · Réinitialisation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            reset = true;
            settings.DialogResult = false;
        };
        settings.OpacityPreview += value => { if (overlay is not null) LiveGlass.SetOpacity(overlay, value); };
        settings.VerificationTestRequested = TestDaevaVerification;
        settings.RepairRequested = RepairAionLive;
        settings.SetConnectionState(companionToken is { Length: > 0 });
        if (settings.ShowDialog() != true)
        {
            // A cancel keeps the saved preferences; only the live previews are undone.
            if (overlay is not null) LiveGlass.SetOpacity(overlay, preferences.Opacity);
            CaptchaAlarmSound.SetVolume(preferences.DaevaVolume);
            if (reset && Application.Current is App app)
            {
                app.ResetLocalProfile = true;
                app.Shutdown();
            }
            return;
        }
        var previous = preferences;
        preferences = settings.Result;
        preferences.Save(root);
        runtime?.Configure(preferences);
        overlay?.Apply(preferences);
        if (previous.LaunchWithGame != preferences.LaunchWithGame) _ = ApplyLaunchWithGame();
        UpdateHistoryViews();
        if (!browsing) Render(current);
    }

    /// <summary>
    /// The 50 ms watch of the game window: it hides the overlays when the game is left
    /// (HideOutsideGame) or behind an in-game menu (HideInGameMenus), and schedules the menu and
    /// captcha scans while the game is in front.
    /// </summary>
    void StartOverlayVisibility()
    {
        if (overlayVisibilityTimer.IsEnabled) return;
        overlayVisibilityTimer.Tick += OverlayVisibilityTicked;
        overlayVisibilityTimer.Start();
        Closed += (_, _) =>
        {
            overlayVisibilityTimer.Stop();
            overlayVisibilityMask.Dispose();
        };
    }

    void OverlayVisibilityTicked(object? sender, EventArgs e)
    {
        if (!ready) return;
        var now = DateTime.UtcNow;
        // The game window is looked up at most once a second; a closed one is dropped at once.
        if (visibilityGame is { } known && !IsWindow(known.Handle)) visibilityGame = null;
        if (now >= nextVisibilityGame)
        {
            nextVisibilityGame = now.AddSeconds(1);
            visibilityGame = GameWindowCapture.Find();
        }
        var game = visibilityGame;
        var foreground = GameTrackerCapture.GetForegroundWindow();
        var gameInFront = game is not null && foreground == game.Handle;
        GetWindowThreadProcessId(foreground, out var owner);
        wasOverlayGame = gameInFront || owner == Environment.ProcessId;
        menuFocus.Observe(gameInFront);
        menuVisibility.Expire();
        // Menu evidence belongs to one game window; a new window starts over.
        if (game is not null && game.Handle != menuReadWindow)
        {
            menuReadWindow = game.Handle;
            menuVisibility.Reset();
        }
        if (gameInFront && !menuScanBusy && now >= nextMenuScan && (preferences.HideInGameMenus || preferences.DaevaAlerts))
        {
            nextMenuScan = now.AddMilliseconds(GameMenuVisibilityState.MenuScanIntervalMs);
            if (preferences.HideInGameMenus) menuDetector ??= new GameMenuDetector(null);
            if (preferences.DaevaAlerts) verificationDetector ??= new DaevaVerificationDetector();
            _ = RefreshMenuState(game!);
        }
        var outside = preferences.HideOutsideGame && game is not null && !wasOverlayGame;
        var behindMenu = preferences.HideInGameMenus && gameInFront && menuVisibility.IsOpen;
        overlayVisibilityMask.Apply(Application.Current.Windows.OfType<Window>().Where(w => !ReferenceEquals(w, this)), _ => outside || behindMenu);
    }

    /// <summary>A second look at the captcha on a fresh frame of the game window in front.</summary>
    bool RerunDaevaVerificationFocusedFrame(nint game, out bool matched)
    {
        matched = false;
        if (verificationDetector is null || !CompassCaptureGate.TryCapture(game, out OpenCvSharp.Mat frame, out _)) return false;
        using (frame) matched = verificationDetector.FindWithHeatmap(frame, game).Matched;
        return matched;
    }

    /// <summary>Beside the menu diagnostic, in the install folder; failures are ignored.</summary>
    void SaveDaevaDiagnostic(MatchTemplateHeatmap heatmap, string tag)
    {
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "Diagnostic-daeva-AionLive.json"), JsonSerializer.Serialize(new
            {
                generatedUtc = DateTime.UtcNow,
                buildVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString(),
                tag,
                detection = (object)heatmap
            }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException) { }
    }

    /// <summary>The driver is there even when its version cannot be read.</summary>
    internal static bool NpcapInstalled() => File.Exists(Path.Combine(Environment.SystemDirectory, "Npcap", "wpcap.dll"));

    /// <summary>Offers the recommended Npcap once, when the installed one is older.</summary>
    void OfferNpcapUpdate()
    {
        if (root is not null || npcapSetup is not null || !NpcapUpdates.ShouldOffer(NpcapUpdates.InstalledVersion(),
                preferences.CaptureMode, runtime?.Source, preferences.NpcapUpdateOfferedVersion)) return;
        preferences.NpcapUpdateOfferedVersion = NpcapUpdates.Recommended;
        preferences.Save(root);
        var dialog = npcapSetup = new Window
        {
            Title = "AionLive · Npcap", Icon = UiAssets.Brand, Owner = VisiblePopupOwner(), Width = 440, SizeToContent = SizeToContent.Height,
            Background = Background, Foreground = Foreground, Topmost = preferences.AlwaysOnTop, WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(OverlayUi.Heading("Npcap " + NpcapUpdates.Recommended, "Une version plus récente du pilote de capture locale est disponible."));
        stack.Children.Add(NpcapUpdates.Settings(Open));
        dialog.Content = stack;
        dialog.Closed += (_, _) => npcapSetup = null;
        dialog.Show();
    }

    void Open(string url)
    {
        try { BrowserLauncher.Open(url); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Status.Text = "Navigateur indisponible : " + ex.Message;
            overlay?.SetStatus(Status.Text);
        }
    }

    /// <summary>obronex-live://route/… links open the route they name.</summary>
    internal async void OpenLiveLink(string link)
    {
        try
        {
            var route = await LiveNavigation.FromLink(link);
            var navigation = new LiveNavigation(route, root, () => current?.TargetName ?? "",
                () => current is null ? null : sessionCombats.GetValueOrDefault(current.SessionId)) { Owner = VisiblePopupOwner() };
            navigation.Show();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Status.Text = "Lien AionLive impossible : " + ex.Message;
            overlay?.SetStatus(Status.Text);
        }
    }

    /// <summary>
    /// Every 15 s while connected: today's new guild events raise a notification and the badge.
    /// The first look at an account only records what exists.
    /// </summary>
    async void PollGuildEvents()
    {
        if (guildEventBusy || companionToken is null || characterAccount.Length == 0 || !preferences.GuildEventAlerts
            || root is not null || Regions.TestRoot is not null) return;
        guildEventBusy = true;
        var token = companionToken;
        var account = characterAccount;
        try
        {
            // The guild API takes a browser session of the account, so the client changes with it.
            if (guildEventAccount != account || guildClient is null)
            {
                guildClient?.Dispose();
                guildClient = new NativeGuildClient(cancel => CompanionRequest("browser-session", new EmptyBody(), cancel));
                guildEventAccount = account;
                guildInbox?.ClearAccount();
            }
            var live = await guildClient.Request("/api/games/aion2/guild?view=events", "GET", null, companionLifetime.Token);
            if (token != companionToken || account != characterAccount) return;
            var notices = new List<GuildEventNotice>();
            if (live.TryGetProperty("guild", out var guild) && guild.ValueKind == JsonValueKind.Object
                && guild.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
                foreach (var entry in events.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.Object || !DateTimeOffset.TryParse(GameArtwork.Text(entry, "date"), out var date)) continue;
                    var signedUp = entry.TryGetProperty("signups", out var signups) && signups.ValueKind == JsonValueKind.Array
                        && signups.EnumerateArray().Any(s => s.ValueKind == JsonValueKind.Object && s.TryGetProperty("isMe", out var me) && me.ValueKind == JsonValueKind.True);
                    notices.Add(new GuildEventNotice(GameArtwork.Text(entry, "id"), GameArtwork.Text(entry, "name"), date, signedUp));
                }
            guildInbox ??= new GuildEventInbox(Path.Combine(root ?? Regions.Root, "guild-events.json"));
            var fresh = guildInbox.Observe(account, notices, DateTimeOffset.UtcNow);
            foreach (var entry in fresh) overlay?.GuildNotification(entry, () => OpenGuildEvent(entry.Id));
            if (fresh.Length > 0 && preferences.GuildEventSound) GuildEventSound.Play(preferences.GuildEventVolume);
            RefreshGuildBadge();
        }
        // A failed poll waits for the next tick.
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        finally { guildEventBusy = false; }
    }

    /// <summary>Opens Home › Guilde on the event and marks the guild notifications read.</summary>
    void OpenGuildEvent(string? id)
    {
        pendingGuildEvent = id;
        guildInbox?.Acknowledge();
        RefreshGuildBadge();
        if (overlay is null) return;
        overlay.AttachToolbar();
        overlay.OpenHome();
        activeHomeTabs?.Select("Guilde");
        activeGuildWorkspace?.ShowEvent(id ?? "");
    }

    void ClearPublicHomeCharacter()
    {
        publicHomeCharacter = null;
        publicHomeAccount = publicHomeNote = "";
        publicHomeRetry = default;
    }

    /// <summary>
    /// A forced refresh reloads the site character (with the public profile refresh) and skips the
    /// public profile's back-off; otherwise the public profile is read again when it is due.
    /// </summary>
    void RefreshHomeCharacter(bool force)
    {
        if (force) publicHomeForceNext = true;
        if (force || siteCharacter is null) _ = RefreshSiteCharacter(null, force);
        else _ = RefreshPublicHomeCharacter();
    }

    string PublicHomeNote => publicHomeNote.Length > 0 ? publicHomeNote : characterNote;

    /// <summary>The public NCsoft profile of the selected character, else its Obronex build, else the live character.</summary>
    SiteCharacter? HomeCharacterForDisplay => publicHomeCharacter is { } read && read.Id == siteCharacter?.Id
        ? read : siteCharacter ?? LivePublicCharacter;

    /// <summary>
    /// The Quotidien page: each activity of the day, the week and the events as last read in the
    /// game; what the game does not report is ticked by hand.
    /// </summary>
    FrameworkElement BuildDaily(bool standalone)
    {
        var stack = new StackPanel();
        if (standalone) stack.Children.Add(OverlayUi.Heading("Quotidien", "Activités journalières, hebdomadaires et d’événement lues dans le jeu."));
        var note = OverlayUi.Label("");
        stack.Children.Add(note);
        var cards = new StackPanel();
        stack.Children.Add(cards);
        var checklist = dailyChecklist ??= new DailyChecklistStore(root ?? Regions.Root);
        void Update()
        {
            var value = Routines.Current;
            var now = DateTimeOffset.UtcNow;
            note.Text = value is null ? "Connecte ton personnage en jeu : les activités apparaissent après les premiers échanges."
                : $"{value.Name} · relevé à {DateTimeOffset.FromUnixTimeMilliseconds(value.ObservedAt).LocalDateTime:HH:mm}";
            cards.Children.Clear();
            foreach (var period in RoutineActivities.All.GroupBy(a => a.Period))
            {
                var card = new StackPanel();
                card.Children.Add(new TextBlock
                {
                    Text = period.Key switch { "daily" => "AUJOURD’HUI", "weekly" => "CETTE SEMAINE", _ => "ÉVÉNEMENTS" },
                    FontSize = 9, Foreground = OverlayUi.Color("#91A7C2"), Margin = new Thickness(0, 0, 0, 6)
                });
                foreach (var activity in period)
                {
                    var (summary, fraction, hasProgress) = RoutineActivities.Display(activity, value, preferences.TimerRegion, now);
                    var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                    var icon = RoutineVisuals.Icon(activity.Key);
                    DockPanel.SetDock(icon, Dock.Left); line.Children.Add(icon);
                    var amount = new TextBlock { Text = summary, FontSize = 11, Foreground = OverlayUi.Color(hasProgress ? "#EDD394" : "#91A7C2") };
                    DockPanel.SetDock(amount, Dock.Right); line.Children.Add(amount);
                    // What the game does not report is ticked by hand, until the row's next reset.
                    if (!hasProgress)
                    {
                        var tick = new CheckBox { IsChecked = checklist.Done(activity, preferences.TimerRegion, now), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                        tick.Click += (_, _) => checklist.Set(activity, tick.IsChecked == true, DateTimeOffset.UtcNow);
                        DockPanel.SetDock(tick, Dock.Right); line.Children.Add(tick);
                    }
                    line.Children.Add(new TextBlock { Text = activity.Label, FontSize = 11, Foreground = OverlayUi.Color("#EDF3FF"), TextTrimming = TextTrimming.CharacterEllipsis });
                    card.Children.Add(line);
                    if (fraction is { } done) card.Children.Add(new ProgressBar { Minimum = 0, Maximum = 1, Value = done, Height = 3, Margin = new Thickness(21, 0, 0, 4) });
                }
                var framed = OverlayUi.Card(card);
                framed.Margin = new Thickness(0, 0, 0, 8);
                cards.Children.Add(framed);
            }
        }
        stack.Loaded += (_, _) => { Routines.Changed += Update; Update(); };
        stack.Unloaded += (_, _) => Routines.Changed -= Update;
        return stack;
    }
}
