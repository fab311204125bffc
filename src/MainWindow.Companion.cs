/*
 * Links the meter window to the companion site, to Discord and to the game process. A one-second
 * poll reads the live player from the running capture and matches it to one of the account's saved
 * site characters. It then fetches that character's public combat metadata, reloading it no sooner
 * than a minute after a success or thirty seconds after a failure. Character and Discord cards
 * register update callbacks while they are loaded, so UpdateCharacterViews and UpdateDiscordViews
 * re-render every open card after a change. Timers drive Discord and character sync, guild event
 * polling and, when the option is on, shutdown after the game exits; CompanionCleanup stops these.
 */
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Services.Abstractions;
using AionDpsMeter.Services.Services.Roster;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services.SkillCatalog;
using AionDpsMeter.Services.Services.Site;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

public partial class MainWindow : Window
{
    internal const int LiveRefreshMilliseconds = 200;

    /// <summary>
    /// When set, this data folder override turns off PollCombatMetadata and StartGameLifecycle, and
    /// RosterPath stores the roster under it instead of under Regions.Root.
    /// </summary>
    readonly string root;
    MeterRuntime? runtime;
    HistorySessionSnapshot? current, displayedSnapshot;
    bool demo, browsing, ready;
    OverlayWindow? overlay;
    MeterPreferences preferences;
    bool verificationBusy;
    DaevaVerificationDetector? verificationDetector;
    DateTime nextVerificationScan;
    GameFrame? visibilityGame;
    DateTime nextVisibilityGame;
    bool wasAutoCombat, wasOverlayGame;
    nint menuReadWindow;
    ResourceMapCapture? menuCapture;
    GameMenuDetector? menuDetector;
    bool menuScanBusy;
    DateTime nextMenuScan, nextMenuDiagnostic;

    SiteCharacter? siteCharacter;
    bool characterRefreshing;
    /// <summary>
    /// Every change of the linked character in this file increments this counter, including
    /// unlinking and a pick in the picker.
    /// </summary>
    int characterGeneration;
    /// <summary>
    /// Earliest time of the next PollLiveCharacter pass, which caps that poll at once a second
    /// however often it is called.
    /// </summary>
    DateTime nextCharacterPoll;
    PublicCharacterSnapshot? combatMetadata;
    bool combatMetadataBusy;
    /// <summary>
    /// Earliest time LoadCombatMetadata may run again for the current key: a minute after a
    /// success, thirty seconds after a failure, and cleared when the key changes.
    /// </summary>
    DateTimeOffset combatMetadataRetry;
    CompanionOverlay? rosterOverlay, performanceOverlay;
    RosterCopy? rosterCopy;
    bool discordInitialized, discordRefreshing;
    /// <summary>
    /// The started flag keeps the lifecycle handler from being attached twice. The busy flag skips
    /// ticks while a detection is still awaited. The closed flag stops the work once the window has
    /// closed.
    /// </summary>
    bool gameLifecycleStarted, gameLifecycleBusy, gameLifecycleClosed;
    GuildEventInbox? guildInbox;
    bool guildEventBusy;
    DailyChecklistStore? dailyChecklist;
    AutoRoutineStore? automaticRoutines;
    HomeTabsView? activeHomeTabs;
    GuildWorkspaceView? activeGuildWorkspace;
    string? pendingGuildEvent;
    PersonalCombat? latestInsight;
    HistorySessionSnapshot? observedFight;
    TextBox? historySearch;
    ComboBox? historyDuration;
    CheckBox? historyFavorites;
    Button? favoriteButton;
    bool sessionHistoryRefreshing;
    Window? npcapSetup;
    SiteCharacter? publicHomeCharacter;
    bool publicHomeBusy, publicHomeForceNext;
    DateTimeOffset publicHomeRetry;
    StackPanel? farmRoutes;
    StackPanel? sessionPanel;
    ComboBox? sessionHistories;
    CaptureReceptionWindow? receptionWindow;
    bool resetInProgress;
    SettingsWindow? activeSettings;
    MeterRuntime? autosaveHistoryRuntime;
    long autosaveHistoryRevision;
    LiveRelease? pendingRelease;
    UpdateWindow? updateWindow;
    string? postponedVersion;
    bool checkingUpdate, updatesStarted;
    /// <summary>
    /// An empty token means Discord is not linked, so the connect button shows and the account
    /// actions stay hidden.
    /// </summary>
    string companionToken = "";

    [DllImport("user32.dll")]
    static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    static extern bool ReadMenuWindowBounds(nint hwnd, out MenuWindowBounds rect);

    void PollLiveCharacter()
    {
        if (DateTime.UtcNow < nextCharacterPoll) return;
        nextCharacterPoll = DateTime.UtcNow.AddSeconds(1);
        // Without a running, unpaused capture no live player is observed. Metadata is still polled
        // so it can follow that change.
        if (demo || runtime?.Running != true || runtime.Manager.IsPaused)
        {
            liveCharacter.Observe(null);
            PollCombatMetadata();
            return;
        }
        var player = runtime.Entities.GetCurrentUserPlayer();
        // The runtime's own identity takes precedence. Otherwise an identity is resolved from the
        // player entity, but only once that entity is identified; an unknown class is passed as 0.
        var live = runtime.LiveIdentity ?? (player is { IsIdentified: true }
            ? LiveIdentityResolver.Resolve(player.Name, player.CharacterClass?.Id ?? 0,
                player.CharacterLevel, player.ServerId) : null);
        var identity = liveCharacter.Observe(live);
        if (identity is not null) MatchSiteCharacterToLive(identity, LiveServerCatalog.Name(identity.Server));
        PollCombatMetadata();
    }

    void MatchSiteCharacterToLive(LiveCharacterIdentity identity, string? liveServer,
        Func<string, Task<JsonDocument>>? source = null)
    {
        // Without saved characters or a live class there is nothing to match against.
        if (siteCharacters.Count == 0 || identity.ClassId.Length == 0) return;
        var liveServerName = liveServer?.Trim() ?? "";
        var matches = SiteCharacterChoice.LiveMatches(siteCharacters, identity, liveServerName);
        var selected = siteCharacters.FirstOrDefault(c => c.Id == characterId);
        // Already linked to the single matching character, so the save and the refresh are
        // skipped.
        if (selected is not null && matches.Length == 1 && matches[0].Id == selected.Id) return;
        // Zero or several matches: an existing link is dropped because it is not the single match.
        // With no link there is nothing to undo.
        if (matches.Length != 1)
        {
            if (selected is null) return;
            // These are saved characters with the live name (case-insensitive) and class, whatever
            // their server; they decide which hint the note gives.
            var recorded = siteCharacters.Where(c => string.Equals(c.Name, identity.Character, StringComparison.OrdinalIgnoreCase)
                && LiveIdentityResolver.ClassLabel(c.ClassLabel) == identity.ClassId).ToArray();
            // The server label falls back from the catalog name to the given live server, then to
            // the numeric id, then to "inconnu". For example, server 0 with no names gives
            // "inconnu".
            var serverName = LiveServerCatalog.Name(identity.Server) is { Length: > 0 } exact ? exact
                : liveServerName.Length > 0 ? liveServerName : identity.Server > 0 ? identity.Server.ToString() : "inconnu";
            ++characterGeneration;
            characterId = "";
            siteCharacter = null;
            // An empty entry is saved so the dropped link is not restored from preferences later.
            preferences.SiteCharacters[characterAccount] = "";
            preferences.Save(root);
            // Hints in priority order: several matches, no saved character with this name and
            // class, saved ones without a server, then a server mismatch.
            characterNote = matches.Length > 1 ? "Plusieurs personnages possibles : sélectionne celui du serveur actuel."
                : recorded.Length == 0 ? $"Personnage détecté en jeu : {identity.Character} · serveur {serverName}. Crée ce personnage sur Obronex pour le synchroniser."
                : recorded.All(c => string.IsNullOrWhiteSpace(c.Server)) ? $"Personnage détecté en jeu : {identity.Character}. Renseigne son serveur sur Obronex pour le synchroniser."
                : $"Serveur en jeu : {serverName} · serveur enregistré : {string.Join(", ", recorded.Select(c => c.Server))}. Vérifie le serveur du personnage sur Obronex.";
            UpdateCharacterViews();
            return;
        }
        // Exactly one match, so link it, persist the choice for this account and load its data
        // without awaiting.
        var choice = matches[0];
        ++characterGeneration;
        characterId = choice.Id;
        siteCharacter = null;
        preferences.SiteCharacters[characterAccount] = characterId;
        preferences.Save(root);
        characterNote = (string.IsNullOrWhiteSpace(choice.Server) ? "Personnage reconnu par son nom et sa classe · renseigne son serveur sur Obronex · "
            : "Personnage en jeu reconnu · synchronisation de ") + choice.Label;
        UpdateCharacterViews();
        _ = RefreshSiteCharacter(source);
    }

    void ClearSiteCharacter()
    {
        // Preferences are not touched, so CharacterAccount can still read back the choice saved
        // for an account.
        ClearPublicHomeCharacter();
        ++characterGeneration;
        characterAccount = characterId = "";
        siteCharacter = null;
        siteCharacters = [];
        characterNote = "Connecte ton compte Obronex pour retrouver ton personnage.";
        UpdateCharacterViews();
    }

    void CharacterAccount(string account)
    {
        // The same account keeps its current state and triggers no reload.
        if (account == characterAccount) return;
        // ClearSiteCharacter also empties characterAccount, so the new account must be assigned
        // after this call.
        ClearSiteCharacter();
        characterAccount = account;
        characterId = preferences.SiteCharacters.GetValueOrDefault(account) ?? "";
        characterNote = "Chargement de tes personnages…";
        _ = RefreshSiteCharacter();
    }

    void UpdateCharacterViews()
    {
        // The loop iterates over a copy, so callbacks can add or remove views without breaking it.
        foreach (var update in characterViews.ToArray()) update();
    }

    FrameworkElement SiteCharacterCard(bool collectionOnly = false)
    {
        var stack = new StackPanel();
        stack.Children.Add(OverlayUi.Heading("Mon personnage", collectionOnly ? "Personnage associé à cette collection." : "Équipement et build enregistrés sur Obronex."));
        ComboBox picker = new() { DisplayMemberPath="Label", SelectedValuePath="Id", Tag="Choisir mon personnage", Margin=new(0,0,0,6) };
        OverlayUi.Input(picker);
        stack.Children.Add(picker);
        var summary = new TextBlock { FontSize=12, FontWeight=FontWeights.SemiBold, Foreground=OverlayUi.Color("#EDD394"), TextWrapping=TextWrapping.Wrap, Margin=new(0,2,0,4) };
        stack.Children.Add(summary);
        var note = OverlayUi.Label(characterNote); note.FontSize = 10;
        stack.Children.Add(note);
        var actions = new WrapPanel();
        var refresh = OverlayUi.Action("↻ Synchroniser", () => _ = RefreshSiteCharacter(), false); actions.Children.Add(refresh);
        // Account and id are URL-escaped, and either may be empty.
        actions.Children.Add(OverlayUi.Action("Ouvrir sur le site", () => Open(Regions.WebUrl(Region).BaseAddress
            + $"/character?account={Uri.EscapeDataString(characterAccount)}&id={Uri.EscapeDataString(characterId)}"), false));
        var unlink = OverlayUi.Action("Délier", ClearSiteCharacter, false); actions.Children.Add(unlink);
        stack.Children.Add(actions);
        var details = new StackPanel();
        var fold = OverlayUi.Fold("Équipement & build", details);
        if (!collectionOnly) stack.Children.Add(fold);
        // This state is private to each card. The loading flag mutes the picker's own event while
        // update sets it, and the other two values record what the details fold was last built
        // from.
        var loading = false; IReadOnlyList<SiteCharacterChoice>? shownChoices = null; string? shownRevision = null;
        // A user pick links the character, persists it per account and clears shownRevision before
        // the refresh starts.
        picker.SelectionChanged += (_, _) => { if (!loading && picker.SelectedValue is string id && id.Length > 0) { characterGeneration++; characterId = id; siteCharacter = null; shownRevision = null; preferences.SiteCharacters[characterAccount] = id; preferences.Save(root); _ = RefreshSiteCharacter(); } };
        void update()
        {
            // The loading flag stops this programmatic selection from running the handler above.
            loading = true; picker.ItemsSource = siteCharacters; picker.SelectedValue = characterId; loading = false;
            var selected = siteCharacters.FirstOrDefault(c => c.Id == characterId);
            // Characters exist but none is selected, which means the link is left to live
            // matching or to the user's choice in the picker.
            var automatic = selected is null && siteCharacters.Count > 0;
            var hidden = collectionOnly && siteCharacters.Count == 0;
            var visible = !hidden && (selected is not null || automatic);
            var collection = visible && collectionOnly;
            // The picker shows only while characters exist and none is linked.
            picker.Visibility = hidden || !string.IsNullOrWhiteSpace(characterId) || siteCharacters.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            refresh.Visibility = unlink.Visibility = hidden || characterId.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            note.Text = characterNote;
            fold.Visibility = collection ? Visibility.Collapsed : Visibility.Visible;
            // Updated is in Unix milliseconds and is shown in local time as day/month hour:minute;
            // zero or less leaves it out.
            if (selected is not null) summary.Text = selected.Label + (selected.Updated <= 0 ? "" : " · enregistré le " + DateTimeOffset.FromUnixTimeMilliseconds(selected.Updated).LocalDateTime.ToString("dd/MM HH:mm"));
            else if (siteCharacters.Count == 1) summary.Text = siteCharacters[0].Label;
            else if (siteCharacters.Count > 1) summary.Text = siteCharacters.Count + " personnages disponibles";
            else summary.Text = string.IsNullOrWhiteSpace(characterAccount) ? "Compte Obronex requis." : "Aucun personnage enregistré.";
            // Details are rebuilt for the card that shows them only when a different character
            // list is bound, or when the loaded character's revision differs from the one shown.
            if (!collectionOnly && siteCharacter is not null && !ReferenceEquals(shownChoices, siteCharacters) || !collectionOnly && siteCharacter is not null && shownRevision is not null && siteCharacter.Revision != shownRevision)
            {
                shownChoices = siteCharacters; shownRevision = siteCharacter.Revision; details.Children.Clear();
                foreach (var view in SiteRosterViews.Collection(siteCharacter)) details.Children.Add(view);
            }
        }
        FrameworkElement? panel = OverlayUi.Card(stack);
        // Only loaded cards are registered with UpdateCharacterViews; the direct update call below
        // fills the card before it is loaded.
        panel.Loaded += (_, _) => { characterViews.Add(update); _ = RefreshSiteCharacter(); };
        panel.Unloaded += (_, _) => characterViews.Remove(update);
        update();
        return panel;
    }

    /// <summary>
    /// This returns a value only when the fetched metadata matches the current live character, and
    /// null otherwise.
    /// </summary>
    SiteCharacter? LivePublicCharacter => PersonalCombatMetadata.Matches(liveCharacter.Current, combatMetadata)
        ? combatMetadata!.Apply(PersonalCombatMetadata.Descriptor(liveCharacter.Current!)) : null;

    void PollCombatMetadata()
    {
        // Any data folder override or test root turns metadata lookups off entirely.
        if (root is not null || Regions.TestRoot is not null) return;
        // There is no identity in demo or browsing mode, or unless the runtime is running on the
        // LOCAL source.
        var identity = demo || browsing || runtime is not { Running: true, Source: "LOCAL" }
            ? null : liveCharacter.Current;
        // A character without a known server gives an empty key, which clears the metadata and
        // stops fetching.
        var key = identity?.Server > 0 ? LiveIdentityResolver.Key(identity) : "";
        // A new key discards the previous character's metadata and its retry delay at once.
        if (key != combatMetadataKey)
        {
            combatMetadataKey = key;
            combatMetadata = null;
            combatMetadataRetry = default;
            UpdateCharacterViews();
        }
        // At most one load runs at a time, and none runs before the retry time.
        if (key.Length == 0 || combatMetadataBusy || DateTimeOffset.UtcNow < combatMetadataRetry) return;
        _ = LoadCombatMetadata(identity!, key);
    }

    async Task LoadCombatMetadata(LiveCharacterIdentity identity, string key)
    {
        combatMetadataBusy = true;
        try
        {
            var value = await publicHomeReader.Get(PersonalCombatMetadata.Descriptor(identity), false, companionLifetime.Token);
            // The result is dropped if the app is shutting down or if the key or the live
            // character changed during the await.
            if (companionLifetime.IsCancellationRequested || key != combatMetadataKey ||
                liveCharacter.Current is null || LiveIdentityResolver.Key(liveCharacter.Current) != key) return;
            combatMetadata = value;
            combatMetadataRetry = DateTimeOffset.UtcNow.AddMinutes(1);
            runtime?.RefreshPersonalMetadata();
            UpdateCharacterViews();
            // The live snapshot is re-rendered so the new metadata appears without waiting for the
            // next frame.
            if (!demo && !browsing && runtime?.Running == true) Render(runtime.Snapshot());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failure delays the retry only if the key is still current, so a newer character is
            // not held back.
            if (key == combatMetadataKey) combatMetadataRetry = DateTimeOffset.UtcNow.AddSeconds(30);
        }
        finally { combatMetadataBusy = false; }
    }

    string RosterPath => Path.Combine(root ?? Regions.Root, "roster.json");

    void CompanionCleanup()
    {
        StopGuildEvents();
        // Cancelling the companion lifetime aborts metadata loads that are still in flight.
        companionLifetime.Cancel(); discordSyncTimer.Stop(); characterSyncTimer.Stop();
        rosterOverlay?.Close(); performanceOverlay?.Close();
    }

    void RefreshPerformance() => performanceOverlay?.Performance(current, Players.SelectedItem as MeterRow, performanceHistory, Region, demo);
    void PerformanceClicked(object sender, RoutedEventArgs e)
    {
        // Only one overlay exists at a time. Closing it clears the field, so the next click
        // creates a new one.
        if (performanceOverlay is null) { performanceOverlay = new("Performances", "performance-overlay", preferences, root); performanceOverlay.Closed += (_, _) => performanceOverlay = null; performanceOverlay.Show(); }
        else performanceOverlay.Activate();
        RefreshPerformance();
    }

    void RosterClicked(object sender, RoutedEventArgs e)
    {
        // A modal dialog centred on the visible owner; its actions are added to the same stack.
        var dialog = new Window { Title = "Roster de guilde", Owner = VisiblePopupOwner(), Width = 440, Height = 290,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Background, Foreground = Foreground, Icon = UiAssets.Brand };
        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock { Text = "Télécharge ton roster sur Obronex, puis importe sa copie ici. Les groupes restent consultables hors ligne.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        void Action(string text, Action action) => stack.Children.Add(OverlayUi.Action(text, action, false));
        var roster = new RosterDialog { stack = stack, window = this, dialog = dialog };
        Action("1 · Ouvrir mes rosters sur Obronex", () => Open(Site.WebUrl(Region) + "/roster"));
        Action("2 · Importer / actualiser le roster", roster.ImportRoster);
        Action("Afficher le roster enregistré", roster.LoadRoster);
        dialog.Content = stack; dialog.ShowDialog();
    }

    void ShowRoster()
    {
        if (rosterOverlay is null)
        {
            rosterOverlay = new CompanionOverlay("Roster de guilde", "roster-overlay", preferences, root);
            rosterOverlay.Closed += (_, _) => rosterOverlay = null;
            rosterOverlay.Show();
        }
        rosterOverlay.Roster(rosterCopy);
        rosterOverlay.Activate();
    }

    void DiscordClicked(object sender, RoutedEventArgs e)
    {
        ShareOverlayReport();
    }

    FrameworkElement DiscordAccountCard(Window? owner = null, bool compact = false)
    {
        var stack = new StackPanel();
        var identity = new DockPanel();
        var avatar = new Image { Width = 32, Height = 32, Margin = new(0, 0, 10, 0) };
        DockPanel.SetDock(avatar, Dock.Left); identity.Children.Add(avatar);
        var name = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = OverlayUi.Color("#EDF3FF"), TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center }; identity.Children.Add(name);
        stack.Children.Add(identity);
        var destination = OverlayUi.Label(""); stack.Children.Add(destination);
        var actions = new WrapPanel();
        // The connect flow starts a link on the site, opens its URL, waits for the code, then
        // loads the stored token and refreshes.
        var connect = OverlayUi.Action("Connecter à Obronex", async () => {
            try
            {
                var connection = await DiscordLink.Begin(Site);
                // A false return is turned into an exception so the catch below resets the card.
                if (!(App.Current as App)!.OpenCompanionUrl("discord", connection.Url))
                    throw new InvalidOperationException("Navigateur Windows indisponible");
                await DiscordLink.WaitForConnection(Site, connection.Code);
                companionToken = CompanionCredentials.Load(root);
                InitializeDiscordConnection();
                await RefreshDiscordAccount();
            }
            catch { UpdateDiscordViews(); }
        }, true);
        actions.Children.Add(connect);
        var refresh = OverlayUi.Action("↻", () => _ = RefreshDiscordAccount(), false);
        refresh.ToolTip = "Synchroniser mon compte Discord et le salon choisi sur le site"; actions.Children.Add(refresh);
        var choose = OverlayUi.Action("Choisir le salon", () => ChooseDiscordDestination(owner), false);
        actions.Children.Add(choose);
        // Errors from the site call are ignored, and the local disconnect runs anyway.
        var unlink = OverlayUi.Action("Déconnecter", async () => {
            try { await DiscordLink.Disconnect(Site, companionToken); }
            catch { }
            new DiscordAccountView { window = this }.Disconnect();
        }, false); actions.Children.Add(unlink);
        stack.Children.Add(actions);
        FrameworkElement panel = OverlayUi.Card(stack);
        // Registered only while loaded, so UpdateDiscordViews touches live cards alone.
        panel.Loaded += (_, _) => { discordViews.Add(UpdateViews); RefreshDiscordAccount(); };
        panel.Unloaded += (_, _) => discordViews.Remove(UpdateViews);
        void UpdateViews()
        {
            // Linking is judged only by a non-empty token. The account view may still be null, and
            // then the generic label and hint are shown.
            var linked = companionToken is { Length: > 0 };
            var account = DiscordLink.FreshView(Site, companionToken);
            connect.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
            choose.Visibility = refresh.Visibility = unlink.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
            avatar.Visibility = account?.Avatar.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // A bitmap is built only from a non-empty avatar URL.
            avatar.Source = account?.Avatar.Length > 0 ? new System.Windows.Media.Imaging.BitmapImage(new(account.Avatar)) : null;
            name.Text = account?.Label ?? "Obronex";
            name.Foreground = account is null ? OverlayUi.Color("#EDF3FF") : OverlayUi.Color("#5865F2");
            destination.Text = account?.Destination ?? "Associe ton compte Discord pour utiliser les courses et le roster ici.";
            destination.Visibility = destination.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Compact cards keep the destination on one line, trimmed to 300 pixels.
            destination.TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap;
            destination.TextTrimming = compact ? TextTrimming.CharacterEllipsis : TextTrimming.None;
            destination.MaxWidth = compact ? 300 : double.PositiveInfinity;
        }
        UpdateViews(); return panel;
    }
    void UpdateDiscordViews() { foreach (var update in discordViews.ToArray()) update(); }
    void InitializeDiscordConnection()
    {
        // This runs only once: a second call would attach another Tick handler to each timer and
        // double every sync.
        if (discordInitialized) return;
        discordInitialized = true;
        StartGuildEvents();
        companionToken = CompanionCredentials.Load(root);
        discordSyncTimer.Tick += (_, _) => { if (companionToken != null) _ = RefreshDiscordAccount(); };
        discordSyncTimer.Start();
        characterSyncTimer.Tick += (_, _) => _ = RefreshSiteCharacter();
        characterSyncTimer.Start();
        // The first refresh runs immediately instead of waiting for the first timer tick.
        if (companionToken != null) _ = RefreshDiscordAccount();
    }

    void ChooseDiscordDestination(Window? owner = null)
    {
        // A topmost modal dialog; destinations load after it is shown.
        var dialog = new Window
        {
            Title = "AionLive · Mon Discord", Icon = UiAssets.Brand, Owner = VisiblePopupOwner(owner),
            Width = 440, Height = 380, MinWidth = 360,
            Background = Background, Foreground = Foreground, Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var stack = new StackPanel { Margin = new(16) }; dialog.Content = stack;
        stack.Children.Add(OverlayUi.Heading("Mon Discord", "Serveurs partagés avec le bot Obronex."));
        var picker = new DiscordDestinationPicker(this);
        stack.Children.Add(picker.View);
        dialog.Loaded += async (_, _) => await picker.Load();
        dialog.ShowDialog();
    }

    void StartGameLifecycle()
    {
        // This runs only with the default data root, and only the first time.
        if (root is not null || gameLifecycleStarted) return;
        gameLifecycleStarted = true;
        gameLifecycleTimer.Tick += async (_, _) =>
        {
            // A tick is skipped while the previous detection is still awaited, after the window
            // closes, or during an app update.
            if (gameLifecycleBusy || gameLifecycleClosed || App.Current is App { Updating: true }) return;
            // With the option off, the exit tracker is reset so turning it back on starts from a
            // clean state.
            if (!preferences.CloseWithGame)
            {
                gameExit.Reset();
                return;
            }
            gameLifecycleBusy = true;
            try
            {
                // The process check runs on a worker thread. Known lookup errors become null,
                // meaning an unknown result, rather than false.
                var detected = await Task.Run(() =>
                {
                    try { return (bool?)GameWindowCapture.LocalProcessDetected(); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                    { return null; }
                });
                // These conditions are rechecked after the await because the window may have
                // closed, the option changed or an update started in the meantime.
                if (gameLifecycleClosed || !preferences.CloseWithGame || App.Current is App { Updating: true })
                    return;
                // The tracker decides from the detection and a millisecond tick whether the game
                // has exited, and only then does the app shut down.
                if (gameExit.Observe(detected, Environment.TickCount64))
                    Application.Current.Shutdown();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Unexpected errors are reported to the tracker as an unknown result.
                gameExit.Observe(null, Environment.TickCount64);
            }
            finally
            {
                gameLifecycleBusy = false;
            }
        };
        // Closing the window stops the timer and makes any tick still in flight stop after its
        // await.
        Closed += (_, _) =>
        {
            gameLifecycleClosed = true;
            gameLifecycleTimer.Stop();
        };
        gameLifecycleTimer.Start();
    }

    void StartGuildEvents()
    {
        // In this file only InitializeDiscordConnection calls this method, and its guard keeps the
        // handler from being attached twice.
        guildEventTimer.Tick += (_, _) => PollGuildEvents();
        guildEventTimer.Start();
        // The first poll runs at once instead of waiting for the first tick.
        PollGuildEvents();
    }

    void StopGuildEvents()
    {
        guildEventTimer.Stop();
        GuildEventSound.Stop();
    }

    void RefreshGuildBadge()
    {
        // The badge shows zero without an inbox. A click opens the latest unread event, whose id
        // is null when there is none.
        overlay?.SetGuildNotifications(guildInbox?.UnreadCount ?? 0,
            () => OpenGuildEvent(guildInbox?.LatestUnread?.Id));
    }
}
