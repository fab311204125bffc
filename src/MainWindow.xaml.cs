/*
 * Runs the meter's capture lifecycle from the main window and builds its companion dialogs in
 * code. A shared MeterRuntime is created for the selected region, configured from saved
 * preferences, then started, paused, or disposed and replaced. The demo and browsing flags decide
 * whether live snapshots may replace what is on screen. Start, stop, region change and pause each
 * finish by re-syncing button states, the status text and the overlay. The connection and share
 * dialogs take cancellation sources linked to companionLifetime, so cancelling that source also
 * cancels their pending work.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

public partial class MainWindow : Window
{
    private sealed partial class ConnectionPrompt
    {
        public MainWindow owner;
        public Window dialog;
        public CancellationTokenSource cancel;
        public TextBlock status;
        public Button open;
        public PasswordBox codeField;
        public Button save;
    }

    private sealed partial class SharePrompt
    {
        public MainWindow owner;
        public bool loadConnection;
        public bool sharedDemo;
        public HistorySessionSnapshot shared;
        public Window dialog;
        public OverlayWindow appearanceOwner;
        public CheckBox group;
        public DiscordDestinationPicker destinationPicker;
        public TextBlock note;
        public Button discord;
        public Button guild;
        public bool sending;
        public string requestId;
        public CancellationTokenSource lifetime;
        public bool closed;
        public string synchronizedToken;
        public bool initializedConnection;
    }

    /// <summary>
    /// When capture is not running, this starts it instead of pausing. Otherwise it flips the pause
    /// state and redraws the live view.
    /// </summary>
    private void ToggleCapturePause()
    {
        // The null-conditional comparison treats a missing runtime and a stopped one the same way.
        // Reaching the try block therefore guarantees runtime is non-null.
        if (runtime?.Running != true)
        {
            StartClicked(this, new RoutedEventArgs());
            return;
        }
        string failure = null;
        try
        {
            // The new state is always the opposite of the manager's current one, so calling this
            // twice returns to where it began.
            runtime.SetPaused(!runtime.Manager.IsPaused);
            // While history or demo data is shown, the live snapshot is not rendered, so the
            // displayed fight stays in place.
            if (!browsing && !demo)
            {
                var snapshot = runtime.Snapshot();
                if (snapshot != null)
                {
                    Render(snapshot);
                }
            }
            RefreshTrainingAutosave();
        }
        catch (Exception ex)
        {
            // Exceptions from the pause change, the render or the autosave refresh all land here.
            // The message is kept so the overlay can show the same text below.
            failure = "Sauvegarde du mannequin à vérifier : " + ex.Message;
            Status.Text = failure;
        }
        finally
        {
            // This runs after a failure too, so the overlay's pause indicator always mirrors the
            // manager's actual state rather than the requested one.
            overlay?.SetPaused(runtime.Manager.IsPaused);
            if (failure != null)
            {
                overlay?.SetStatus(failure);
            }
        }
    }

    /// <summary>
    /// Builds and modally shows a connection dialog with two routes: opening the site to authorize,
    /// or pasting a private code inside a fold. The optional window becomes the dialog's owner
    /// through VisiblePopupOwner.
    /// </summary>
    private void ConnectOverlay(Window connectionOwner = null)
    {
        // The prompt object holds the dialog and its controls so that its handler methods,
        // attached as method groups, can reach them later.
        var prompt = new CompanionDialogScope { owner = this };
        prompt.dialog = new Window
        {
            Title = "AionLive · Connexion",
            Icon = UiAssets.Brand,
            Owner = VisiblePopupOwner(connectionOwner),
            Width = 470,
            Height = 360,
            MinWidth = 380,
            Background = this.Background,
            Foreground = this.Foreground,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var content = new StackPanel { Margin = new Thickness(16) };
        prompt.dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        content.Children.Add(OverlayUi.Heading("Ton compte Obronex", "Autorise AionLive depuis le site pour retrouver ton Discord et tes salons."));
        // The linked source is cancelled by either the prompt itself or companionLifetime, so
        // closing the main window also stops an in-progress pairing.
        prompt.cancel = CancellationTokenSource.CreateLinkedTokenSource(companionLifetime.Token);
        try
        {
            // The close handler is attached before ShowDialog, so any way of closing the dialog
            // cancels pairing.
            prompt.dialog.Closed += prompt.CancelPairing;
            prompt.status = OverlayUi.Label("");
            // The action passed here does nothing. The real behaviour comes from the Click handler
            // attached a few lines below.
            prompt.open = OverlayUi.Action("Ouvrir Obronex et autoriser", () => { }, true);
            content.Children.Add(prompt.open);
            content.Children.Add(prompt.status);
            prompt.open.Click += prompt.OpenClicked;
            var codePanel = new StackPanel();
            codePanel.Children.Add(OverlayUi.Label("Tu peux aussi coller un code privé créé sur la page AionLive."));
            prompt.code = new PasswordBox { Height = 34 };
            OverlayUi.Input(prompt.code);
            codePanel.Children.Add(prompt.code);
            prompt.save = OverlayUi.Action("Connecter avec ce code", () => { }, false);
            prompt.save.Click += prompt.SaveClicked;
            codePanel.Children.Add(prompt.save);
            content.Children.Add(OverlayUi.Fold("Connexion par code", codePanel));
            // ShowDialog blocks until the dialog closes. Only after that does the finally block
            // dispose the linked source, and it also does so if building the UI threw.
            prompt.dialog.ShowDialog();
        }
        finally
        {
            prompt.cancel?.Dispose();
        }
    }

    /// <summary>
    /// Refuses to share when no combat exists. Otherwise it prefers the snapshot currently
    /// displayed and falls back to the current one.
    /// </summary>
    private void ShareOverlayReport()
    {
        if (current == null)
        {
            overlay?.SetStatus("Aucun combat à partager.");
            return;
        }
        BuildShareReportWindow(displayedSnapshot ?? current, demo, true).ShowDialog();
    }

    /// <summary>
    /// Returns the window without showing it, so the caller decides how to show it. The snapshot
    /// passes through TrainingPersonalScope.Filter first, and every label below reads the filtered
    /// copy.
    /// </summary>
    internal Window BuildShareReportWindow(HistorySessionSnapshot snapshot, bool sharedDemo, bool loadConnection = true)
    {
        var share = new ShareDialogScope
        {
            owner = this,
            loadConnection = loadConnection,
            sharedDemo = sharedDemo,
            shared = TrainingPersonalScope.Filter(snapshot)
        };
        var dialog = new Window
        {
            Title = "AionLive · Partage",
            Icon = UiAssets.Brand,
            Owner = VisiblePopupOwner(null),
            Width = 520
        };
        // The height is clamped between 440 and 620. For example, a 1040-pixel work area gives
        // 980, capped to 620, while a 400-pixel work area gives 340, raised to 440.
        dialog.Height = Math.Min(620, Math.Max(440, SystemParameters.WorkArea.Height - 60));
        dialog.MinWidth = 400;
        dialog.MinHeight = 440;
        // WPF allows a transparent window only without a system border. The visible shape
        // therefore comes from the rounded Border set as content below.
        dialog.WindowStyle = WindowStyle.None;
        dialog.AllowsTransparency = true;
        dialog.Background = Brushes.Transparent;
        dialog.Foreground = OverlayUi.Color("#EDF3FF");
        dialog.FontFamily = new FontFamily("Segoe UI");
        dialog.FontSize = 12;
        dialog.ShowInTaskbar = false;
        dialog.ResizeMode = ResizeMode.CanResizeWithGrip;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The dialog follows the user's always-on-top preference, so it is not hidden behind a
        // topmost overlay.
        dialog.Topmost = preferences.AlwaysOnTop;
        share.dialog = dialog;

        var layout = new DockPanel { Margin = new Thickness(12) };
        share.dialog.Content = new Border
        {
            Child = layout,
            CornerRadius = new CornerRadius(16),
            Background = LiveGlass.Surface("#121D2F", 240)
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        // With the window chrome removed, this button and the draggable title below are the only
        // built-in ways to close or move the dialog.
        var close = OverlayUi.Action("×", share.dialog.Close, false);
        close.ToolTip = "Fermer le partage";
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var title = new TextBlock
        {
            Text = "Partager un combat",
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.SizeAll
        };
        header.Children.Add(title);
        OverlayWidget.Drag(share.dialog, title, () => false, null);
        LiveGlass.Configure(share.dialog, true, true, false);

        // The dialog follows later overlay appearance changes, gets the current preferences
        // applied once immediately, and drops the subscription on close. Without that, the
        // overlay's event would keep calling into a closed dialog.
        share.appearanceOwner = overlay;
        if (share.appearanceOwner != null)
        {
            share.appearanceOwner.AppearanceChanged += share.ApplyAppearance;
        }
        share.ApplyAppearance(preferences);
        share.dialog.Closed += share.DetachAppearance;

        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition());
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.Children.Add(body);

        var cards = new StackPanel();
        body.Children.Add(new ScrollViewer
        {
            Content = cards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 12)
        });
        cards.Children.Add(OverlayUi.Label("Un bilan en image : avatar, GS, puissance et compétences détaillées."));

        var combat = new StackPanel();
        combat.Children.Add(new TextBlock
        {
            Text = "COMBAT SÉLECTIONNÉ",
            FontSize = 9,
            Foreground = OverlayUi.Color("#91A7C2"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        combat.Children.Add(new TextBlock
        {
            Text = FrenchTargetNames.Display(share.shared.TargetName),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = OverlayUi.Color("#EDF3FF")
        });
        // The subtitle joins an optional demo prefix, the duration as minutes and seconds (83
        // seconds shows as 01:23), and the combat kind.
        combat.Children.Add(OverlayUi.Label(
            (share.sharedDemo ? "Démonstration · " : "")
            + share.shared.Duration.ToString(@"mm\:ss")
            + (share.shared.TargetIsDummy == true ? " · Mannequin personnel" : " · Combat")));
        // TargetIsDummy is a nullable flag, and only an explicit true counts as a dummy. In that
        // case the group option is hidden and unchecked, while null or false shows it checked.
        share.group = new CheckBox
        {
            Content = "Inclure tout le groupe",
            IsChecked = share.shared.TargetIsDummy != true,
            Visibility = share.shared.TargetIsDummy == true ? Visibility.Collapsed : Visibility.Visible,
            Margin = new Thickness(0, 6, 0, 0)
        };
        combat.Children.Add(share.group);
        cards.Children.Add(OverlayUi.Card(combat));
        // The Discord account card is built against this dialog, so its own prompts are owned by
        // the share window.
        cards.Children.Add(DiscordAccountCard(share.dialog, true));

        var destination = new StackPanel();
        destination.Children.Add(new TextBlock
        {
            Text = "DESTINATION DISCORD",
            FontSize = 9,
            Foreground = OverlayUi.Color("#91A7C2"),
            Margin = new Thickness(0, 0, 0, 10)
        });
        // The picker receives the main window, and only its View is placed into the card.
        share.destinationPicker = new DiscordDestinationPicker(this);
        destination.Children.Add(share.destinationPicker.View);
        cards.Children.Add(OverlayUi.Card(destination));

        var footer = new StackPanel();
        Grid.SetRow(footer, 1);
        body.Children.Add(footer);
        share.note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = OverlayUi.Color("#BACDE6"),
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8)
        };
        footer.Children.Add(share.note);

        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        footer.Children.Add(actions);
        // Both buttons start with empty actions. Their click behaviour is wired through the share
        // object's handlers further down.
        share.discord = OverlayUi.Action("Envoyer sur Discord", () => { }, true);
        share.guild = OverlayUi.Action("Publier à ma guilde", () => { }, false);
        // Chained assignments give both buttons the same height and alignment, so the two grid
        // columns look symmetrical.
        share.discord.MinHeight = share.guild.MinHeight = 38;
        share.discord.HorizontalAlignment = share.guild.HorizontalAlignment = HorizontalAlignment.Stretch;
        share.discord.HorizontalContentAlignment = share.guild.HorizontalContentAlignment = HorizontalAlignment.Center;
        share.discord.Margin = new Thickness(0, 0, 5, 0);
        share.guild.Margin = new Thickness(5, 0, 0, 0);
        Grid.SetColumn(share.guild, 1);
        actions.Children.Add(share.discord);
        actions.Children.Add(share.guild);

        share.sending = false;
        // A fresh identifier is generated for each dialog built, so two share windows never share
        // one.
        share.requestId = Guid.NewGuid().ToString();
        // Like the connection prompt, this source is linked to companionLifetime, so shutting the
        // main window cancels sends still in flight.
        share.lifetime = CancellationTokenSource.CreateLinkedTokenSource(companionLifetime.Token);
        share.closed = false;
        share.synchronizedToken = null;
        share.initializedConnection = false;
        share.discord.Click += share.ShareToChannelClicked;
        share.guild.Click += share.ShareToGuildClicked;
        share.dialog.Loaded += share.DialogLoaded;
        // Activated fires whenever the dialog regains focus. The connection state is re-read each
        // time the user comes back, for example after authorizing in a browser.
        share.dialog.Activated += share.ConnectionChanged;
        share.dialog.Closed += share.DialogClosed;
        // The initial state is computed before returning, so the buttons and note are correct on
        // first display.
        share.UpdateState();
        return share.dialog;
    }

    /// <summary>
    /// The radar check comes first and ignores the active flag. Running and unpaused with radar
    /// gives 150 ms. Otherwise, paused or not running-and-active gives 1000 ms, and the remaining
    /// live case uses LiveRefreshMilliseconds.
    /// </summary>
    internal static int RefreshInterval(bool running, bool active, bool paused, bool radar = false)
    {
        if (running && !paused && radar)
        {
            return 150;
        }
        if (!(running && active) || paused)
        {
            return 1000;
        }
        return LiveRefreshMilliseconds;
    }

    /// <summary>
    /// Reads the Tag of the selected item, so a region must be selected. A null selection would
    /// fail on the Tag access.
    /// </summary>
    public string Region => ((ComboBoxItem)RegionBox.SelectedItem).Tag.ToString();

    private readonly DispatcherTimer characterSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
    private readonly List<Action> characterViews = new List<Action>();
    private IReadOnlyList<SiteCharacterChoice> siteCharacters = Array.Empty<SiteCharacterChoice>();
    private string characterAccount = "";
    private string characterId = "";
    private string characterNote = "Connecte ton compte Obronex pour retrouver ton personnage.";
    private readonly LiveCharacterObservation liveCharacter = new LiveCharacterObservation();
    private string combatMetadataKey = "";
    private List<HistorySessionSnapshot> performanceHistory = new List<HistorySessionSnapshot>();
    private readonly DispatcherTimer discordSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// This is the parent of the linked cancellation sources created by both dialogs.
    /// </summary>
    private readonly CancellationTokenSource companionLifetime = new CancellationTokenSource();
    private readonly List<Action> discordViews = new List<Action>();
    private string discordName = "";
    private string discordAvatar = "";
    private string discordDestination = "";
    private readonly DispatcherTimer gameLifecycleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly GameExitState gameExit = new GameExitState();
    private readonly DispatcherTimer guildEventTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
    private string guildEventAccount = "";
    private readonly TextBlock combatInsight = OverlayUi.Label("Ton bilan apparaîtra après un combat avec ton personnage identifié.");
    private readonly TextBlock trainingInsight = OverlayUi.Label("Active l’entraînement dans Paramètres · Combat, puis termine un combat sur mannequin.");
    private readonly List<PersonalCombat> trainingAttempts = new List<PersonalCombat>();
    private readonly HashSet<Guid> finishedInsights = new HashSet<Guid>();
    private readonly LivePetTracker radarProgressTracker = new LivePetTracker();
    private readonly PublicCharacterReader publicHomeReader = new PublicCharacterReader(null);
    private string publicHomeAccount = "";
    private string publicHomeNote = "";
    private readonly Dictionary<Guid, LiveCombatSample> sessionCombats = new Dictionary<Guid, LiveCombatSample>();
    private readonly TextBlock sessionDamage = new TextBlock();
    private readonly TextBlock sessionDps = new TextBlock();
    private readonly TextBlock sessionCount = new TextBlock();
    private CaptureReceptionReminder receptionReminder = new CaptureReceptionReminder();
    private readonly TextBlock trainingAutosaveStatus = OverlayUi.Label("Mannequin · enregistrement local automatique pendant l’entraînement.");
    private readonly CancellationTokenSource updateShutdown = new CancellationTokenSource();
    private readonly DispatcherTimer updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Starting at the earliest possible DateTime means any comparison with the current time finds
    /// the check already due.
    /// </summary>
    private DateTime nextUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// Companion requests time out after 20 seconds, and a response body larger than the buffer cap
    /// of about 3 MB fails instead of loading.
    /// </summary>
    private readonly HttpClient companionHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 3000000 };
    /// <summary>
    /// The main refresh timer starts at the live interval.
    /// </summary>
    private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LiveRefreshMilliseconds) };
    private string renderedIdentity = "";
    private long renderedRosterRevision = -1;
    private readonly DispatcherTimer overlayVisibilityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly OverlayVisibilityMask overlayVisibilityMask = new OverlayVisibilityMask();
    private readonly DaevaVerificationGate verificationGate = new DaevaVerificationGate();
    private readonly GameMenuVisibilityState menuVisibility = new GameMenuVisibilityState();
    private readonly OverlayFocusCycle menuFocus = new OverlayFocusCycle();

    public MainWindow(string dataRoot = null)
    {
        SourceInitialized += (_, _) => WindowAppearance.Apply(this);
        root = dataRoot;
        // Preferences are loaded and language, palette and stream compatibility are applied before
        // InitializeComponent, so they are already in effect when the XAML controls are created.
        preferences = MeterPreferences.Load(root);
        LiveLanguage.Set(preferences.Language);
        LivePalette.Set(preferences.ColorPalette);
        OverlayStreamCompatibility.Enabled = preferences.StreamCompatibility;
        InitializeComponent();
        Icon = UiAssets.Brand;
        Background = new SolidColorBrush(Color.FromRgb(11, 18, 32));
        Foreground = Brushes.AliceBlue;
        // The ready flag is set before the region index is assigned. RegionChanged returns early
        // while ready is false, so this ordering lets the first selection build a runtime if that
        // handler is wired to it.
        ready = true;
        RegionBox.SelectedIndex = 0;
        HistoryFilter.SelectedIndex = 0;
        timer.Tick += TimerTicked;
        timer.Start();
        // On close, ready is cleared and the timer stopped first so later ticks and handlers do
        // nothing. Pending routines are flushed, companion work is cleaned up and the overlay is
        // closed. Capture is stopped unless the app is updating, and the runtime is disposed in
        // both cases.
        Closed += (_, _) =>
        {
            ready = false;
            timer.Stop();
            automaticRoutines?.Flush(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true);
            CompanionCleanup();
            overlay?.CloseApplication();
            var app = Application.Current as App;
            if (app == null || !app.Updating)
            {
                runtime?.StopCaptureOnQuit();
            }
            runtime?.Dispose();
        };
    }

    /// <summary>
    /// A region change throws away the current runtime and observed fight, then builds and
    /// configures a new runtime for the chosen region. It resets demo and browsing, clears the
    /// display and reloads that region's history.
    /// </summary>
    private void RegionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ready)
        {
            return;
        }
        observedFight = null;
        runtime?.Dispose();
        runtime = new MeterRuntime(Region, root);
        runtime.Configure(preferences);
        demo = browsing = false;
        Experimental.IsChecked = false;
        Compatibility.Text = "AION 2 Global · Capture automatique";
        Experimental.Visibility = Visibility.Collapsed;
        Status.Text = "Arrêté · Historique " + Region + " chargé.";
        Render(null);
        RefreshHistory();
        Controls();
    }

    /// <summary>
    /// Region and start are locked while capture runs, and stop is enabled only then. A missing
    /// runtime counts as not running.
    /// </summary>
    private void Controls()
    {
        bool running = runtime?.Running ?? false;
        RegionBox.IsEnabled = !running;
        StartButton.IsEnabled = !running;
        StopButton.IsEnabled = running;
        Experimental.IsEnabled = !running;
    }

    /// <summary>
    /// Does nothing if already running. The runtime is reused when present and reconfigured from
    /// preferences before starting.
    /// </summary>
    private void StartClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            if (runtime?.Running ?? false)
            {
                return;
            }
            ResetReceptionReminder();
            if (runtime == null)
            {
                runtime = new MeterRuntime(Region, root);
            }
            runtime.Configure(preferences);
            demo = browsing = false;
            Render(null);
            // The lambda reads combatMetadata each time the runtime asks, not once here, so later
            // metadata changes reach the runtime.
            runtime.PersonalMetadataProvider = () => combatMetadata;
            runtime.Start();
            timer.Start();
            Status.Text = runtime.CaptureStatus;
            if (preferences.OpenOverlayOnStart)
            {
                ShowOverlay(preferences.OpenDpsOnStart);
            }
        }
        catch (Exception ex)
        {
            // A failed start leaves a fresh, unstarted runtime behind so the next attempt starts
            // from a clean instance. Controls and overlay status below run on both paths.
            runtime?.Dispose();
            runtime = new MeterRuntime(Region, root);
            Status.Text = "Capture impossible : " + ex.Message;
        }
        Controls();
        overlay?.SetStatus(Status.Text);
    }

    private void StopClicked(object sender, RoutedEventArgs e)
    {
        Stop();
    }

    /// <summary>
    /// When live, this keeps the last shown fight before disposing: the runtime snapshot is used,
    /// or the previous current if the snapshot is null. The stopped runtime is replaced by a
    /// configured one for the same region.
    /// </summary>
    private void Stop()
    {
        if (runtime?.Running ?? false)
        {
            // While browsing history, current is left untouched so the browsed fight remains
            // displayed.
            if (!browsing)
            {
                current = runtime.DpsDisplay(runtime.Snapshot() ?? current);
            }
            runtime.Dispose();
            runtime = new MeterRuntime(Region, root);
            runtime.Configure(preferences);
        }
        Status.Text = "Arrêté · Combat enregistré localement si des dégâts ont été reçus.";
        Controls();
        RefreshHistory();
        // The history refresh and render happen even when nothing was running, so Stop also serves
        // as a plain redisplay of current.
        Render(current);
    }

    private async void NewClicked(object sender, RoutedEventArgs e)
    {
        await ResetCombatAsync();
    }

    private void DemoClicked(object sender, RoutedEventArgs e)
    {
        LoadDemo();
    }

    /// <summary>
    /// Stops capture first, which saves and replaces any live runtime, then shows generated data.
    /// Setting demo keeps pause toggling from rendering live snapshots over it.
    /// </summary>
    public void LoadDemo()
    {
        Stop();
        demo = true;
        browsing = false;
        Render(MeterMath.Demo());
        Status.Text = "DÉMONSTRATION · Données fictives, capture arrêtée, aucun enregistrement dans l’historique.";
    }
}
