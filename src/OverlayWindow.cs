/*
 * Partial window class for the meter overlay. It renders the Session and Skills companion tabs
 * into the shared rows panel, lets any registered handle drag the borderless window in screen
 * DIPs, and builds an event-counter button whose three-card popup is refreshed by a timer. In the
 * automatic tabs it sizes the window height to its content, sends event, goal and combat alerts to
 * the notification service anchored on the toolbar or the window, and registers global hotkeys and
 * display profiles from preferences. Drag release and profile changes persist geometry through
 * SavePosition and PositionSaved.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obronex.Meter.Admin;
using Obronex.Meter.Localization;
using AionDpsMeter.Services.Services.Session;
using AionDpsMeter.Services.Services;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Obronex.Meter;

public sealed partial class OverlayWindow : Window
{
    /// <summary>
    /// Session tab content, stored by ConfigureCompanion; a null value makes the tab show a waiting
    /// line instead.
    /// </summary>
    private FrameworkElement sessionView;
    /// <summary>
    /// Embedded skills window for the inspected player; it is only rebuilt when the chosen player
    /// id changes, and its detached visual tree is kept in skillsView.
    /// </summary>
    private SkillDetailsWindow inlineSkills;
    private FrameworkElement skillsView;
    /// <summary>
    /// Handle that owns the current drag, or null when no drag is running; while it is set, a
    /// second handle cannot start a drag.
    /// </summary>
    private FrameworkElement dragHandle;
    /// <summary>
    /// Screen cursor position in DIPs at drag start; the window moves by the cursor's offset from
    /// this point.
    /// </summary>
    private Point dragCursor;
    /// <summary>
    /// Window Left and Top at drag start, so each move applies an absolute offset rather than
    /// adding up increments.
    /// </summary>
    private Point dragWindow;
    private readonly DispatcherTimer eventTimer;
    private readonly TextBlock eventText;
    /// <summary>
    /// Indexed 0 to 2 in step with the first three entries of LiveEvents.All; CreateEventCounter
    /// styles and places each slot.
    /// </summary>
    private readonly TextBlock[] eventPopupTime;
    private readonly TextBlock[] eventPopupState;
    /// <summary>
    /// Assigned to UpdateEventCounter by CreateEventCounter, so it stays null until the counter has
    /// been built.
    /// </summary>
    internal Action RefreshEventCounter;
    private readonly DateTime eventsStarted;
    private int shownEvent;
    private readonly EventAlertGate eventAlerts;
    private readonly LiveNotifications notifications;
    private readonly StackPanel goalPanel;
    private readonly TextBlock goalText;
    private readonly ProgressBar goalBar;
    private FrameworkElement expandedContent;
    private double expandedWidth;
    private double expandedHeight;
    private double expandedMinWidth;
    private double expandedMinHeight;
    private ResizeMode expandedResize;
    private readonly TextBlock barTimer = WhiteText("", "CompactNumberText", 10, FontWeights.SemiBold);
    private DockPanel gameBar;
    private PvpSessionSnapshot pvpSnapshot;
    private int? pvpSelected, pvpSkillSelected;
    private readonly Dictionary<int, (PvpSkillSnapshot Skill, TextBlock Label)> pvpCooldownLabels = new();
    private int? feathers, keys;
    private Button resourceButton;
    private Window resourcesWindow;
    private readonly Dictionary<string, RadioButton> tabButtons = new();
    private bool syncingTabs;
    private readonly Grid healthPanel = new();
    private readonly Grid healthSurface = new();
    private readonly Border healthFill = new();
    private readonly TextBlock healthText = WhiteText("", "CompactNumberText", 9, FontWeights.SemiBold);
    private readonly TextBlock healthPercent = WhiteText("", "CompactNumberText", 9, FontWeights.Bold);
    private readonly TextBlock combatKind = WhiteText("", "CompactNumberText", 9, FontWeights.SemiBold);
    private double? displayedHealthPercent;
    private bool satelliteWindow;
    private OverlayToolbar toolbar;
    private bool applicationClosing;
    internal Func<FrameworkElement> PetCharacterView;
    internal Func<FrameworkElement> HomeView;
    internal Func<FrameworkElement> DailyView;
    private readonly TrainingMeter training;
    private DockPanel trainingHeading;
    private TextBlock trainingHeadingText;
    private ComboBox trainingDuration;
    private readonly DockPanel panelHeader;
    private readonly StackPanel rows;
    private readonly Button pauseButton;
    private readonly Button resetButton;
    private readonly TextBlock accountState;
    private readonly TextBlock stateLabel;
    private readonly TextBlock target;
    private readonly TextBlock combatTimer;
    private readonly TextBlock localClock;
    private readonly TextBlock networkPing;
    private readonly TextBlock identity;
    private MeterPreferences preferences;
    private string combatDuration;
    private string latestIdentity;
    private int displayedPlayers;
    private bool liveDisplay;
    private DeferredFrame? deferredFrame;
    /// <summary>
    /// Hotkey id for the click-through toggle; the four feature hotkeys use the next ids, 20291 to
    /// 20294.
    /// </summary>
    private const int ClickHotkey = 20290;
    private bool clickThrough;
    private bool hotkeyRegistered;
    private HwndSource inputSource;
    private readonly TextBlock sourceBadge;
    private AionDpsMeter.Services.Services.Session.HistorySessionSnapshot snapshot;
    private string activeTab;
    private string sizeMode;
    /// <summary>
    /// Set to an empty string by ConfigureCompanion and by the skills chooser just before the view
    /// is rebuilt.
    /// </summary>
    private string renderKey;
    private bool positionLocked;
    private readonly TextBlock runtimeStatus;
    private bool capturePaused;
    private SkillDetailsWindow skillDetails;
    private DateTime statusNoticeUntil;
    /// <summary>
    /// Player picked in the Skills chooser; when it is null or not in the current snapshot, the
    /// user's row is used, then the first row.
    /// </summary>
    private long? inspectedId;
    private readonly TextBlock resurrectionCount = WhiteText("", "CompactNumberText", 10, FontWeights.SemiBold);
    private readonly StackPanel resurrectionCounter;

    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    private static extern nint MonitorFromPoint(PopupPoint point, uint flags);
    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitor, ref PopupMonitor info);
    /// <summary>
    /// RegisterHotKey binds a system-wide key chord to an id on this window's handle, and
    /// UnregisterHotKey frees that id again.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "RegisterHotKey", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    public void ConfigureCompanion(FrameworkElement routes, FrameworkElement session)
    {
        // Clearing renderKey makes the next render rebuild, so the new session view replaces any
        // cached output.
        sessionView = session;
        renderKey = "";
    }

    /// <summary>
    /// Returns false when activeTab is neither Session nor Skills, so the caller renders that tab
    /// itself; true means rows now holds the tab content or a placeholder line.
    /// </summary>
    private bool RenderCompanionTab()
    {
        FrameworkElement content = null;
        if (activeTab == "Session") content = sessionView;
        else if (activeTab == "Skills")
        {
            var players = snapshot == null ? new List<MeterRow>() : MeterMath.Players(snapshot);
            // Fallback order: the inspected id, then the user, then the first row. For example, if
            // inspectedId is 7 and no player has id 7, the IsUser row is chosen.
            MeterRow chosen = players.FirstOrDefault(p => p.Id == inspectedId) ?? players.FirstOrDefault(p => p.IsUser) ?? players.FirstOrDefault();
            // Cleared here so the no-data message below lands in an empty panel before the early
            // return.
            rows.Children.Clear();
            if (chosen == null || snapshot == null)
            {
                Line("Les compétences apparaîtront après réception de dégâts.", false);
                return true;
            }
            var chooser = new ComboBox
            {
                ItemsSource = players,
                DisplayMemberPath = "DisplayName",
                SelectedItem = chosen,
                MinHeight = 28,
                Margin = new Thickness(4, 0, 4, 6)
            };
            // Picking another player stores its id and forces a full redraw, which rebuilds the
            // embedded skills window for that player.
            chooser.SelectionChanged += (_, _) =>
            {
                if (chooser.SelectedItem is MeterRow selected)
                {
                    inspectedId = selected.Id;
                    renderKey = "";
                    Redraw();
                }
            };
            // A null inlineSkills gives a null PlayerId, which never equals chosen.Id, so the
            // first pass always creates the window; later passes reuse it until the player
            // changes.
            if (inlineSkills?.PlayerId != chosen.Id)
            {
                inlineSkills?.Close();
                inlineSkills = new SkillDetailsWindow(chosen.Id, preferences, embedded: true);
                skillsView = inlineSkills.DetachView();
            }
            inlineSkills.Update(snapshot);
            var skillsPanel = new StackPanel();
            skillsPanel.Children.Add(chooser);
            if (skillsView != null)
            {
                // A WPF element can have only one parent. The skills view may still sit inside the
                // StackPanel built on an earlier pass, so it is removed from there before being
                // added again.
                if (skillsView.Parent is Panel oldParent) oldParent.Children.Remove(skillsView);
                // Height follows the window height minus 140, kept within 240 to 600. For example,
                // ActualHeight 500 gives 360, 300 gives 240 and 900 gives 600.
                skillsView.Height = Math.Max(240, Math.Min(600, ActualHeight - 140));
                skillsPanel.Children.Add(skillsView);
            }
            content = skillsPanel;
        }
        else return false;

        // Cleared again because the Skills branch may have built new content since the first
        // clear, and the Session branch never cleared at all.
        rows.Children.Clear();
        if (content != null)
        {
            OverlayWidget.Detach(content);
            rows.Children.Add(content);
        }
        else Line("Module en attente de chargement.", false);
        return true;
    }
    /// <summary>Move the unlocked compact shell without native chrome.</summary>
    internal event Action DragFinished;

    internal bool MovementLocked => positionLocked;
    /// <summary>
    /// Makes handle a drag area for the window. A double-click runs doubleClick instead of
    /// dragging, and mouse-up ends the drag, raises DragFinished and saves the position. Losing
    /// capture mid-drag also saves the position.
    /// </summary>
    private void EnableFreeDrag(FrameworkElement handle, Action doubleClick = null)
    {
        handle.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (e.ClickCount == 2 && doubleClick != null)
            {
                EndFreeDrag();
                doubleClick();
                e.Handled = true;
                return;
            }
            // A drag starts only with the left button, while the position is unlocked and no other
            // handle is dragging; if the mouse cannot be captured, dragHandle stays null and
            // nothing starts.
            if (e.ChangedButton != MouseButton.Left || MovementLocked || dragHandle != null) return;
            dragCursor = ScreenCursor(handle, e);
            dragWindow = new Point(Left, Top);
            if (!handle.CaptureMouse()) return;
            dragHandle = handle;
            e.Handled = true;
        };
        handle.MouseMove += (_, e) =>
        {
            if (!ReferenceEquals(dragHandle, handle)) return;
            // Releasing the button outside the handle, or locking the position mid-drag, ends the
            // drag on the next move without saving.
            if (e.LeftButton != MouseButtonState.Pressed || MovementLocked) { EndFreeDrag(); return; }
            var pointerPosition = ScreenCursor(handle, e);
            // For example, with the window starting at Left 100 and the cursor moving from x 500
            // to x 530, Left becomes 130.
            Left = dragWindow.X + pointerPosition.X - dragCursor.X;
            Top = dragWindow.Y + pointerPosition.Y - dragCursor.Y;
            e.Handled = true;
        };
        handle.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!ReferenceEquals(dragHandle, handle)) return;
            EndFreeDrag();
            DragFinished?.Invoke();
            SavePosition();
            e.Handled = true;
        };
        handle.LostMouseCapture += (_, _) =>
        {
            // Fires when capture is taken away, for example by another window; EndFreeDrag clears
            // dragHandle before releasing capture, so its own release does not save a second time.
            if (ReferenceEquals(dragHandle, handle)) { dragHandle = null; SavePosition(); }
        };
    }
    /// <summary>
    /// PointToScreen returns device pixels, while Left and Top use DIPs. TransformFromDevice
    /// converts between them; at 150% scaling, a device x of 300 becomes 200. Without a
    /// presentation source, the raw point is returned.
    /// </summary>
    private Point ScreenCursor(FrameworkElement handle, MouseEventArgs e)
    {
        var point = handle.PointToScreen(e.GetPosition(handle));
        var windowSource = PresentationSource.FromVisual(this);
        return windowSource?.CompositionTarget is { } target ? target.TransformFromDevice.Transform(point) : point;
    }
    private void EndFreeDrag()
    {
        var handle = dragHandle; dragHandle = null;
        if (handle?.IsMouseCaptured == true) handle.ReleaseMouseCapture();
    }
    #region Event counter

    internal FrameworkElement EventPopupView { get; private set; }

    /// <summary>
    /// Builds the counter button plus a popup holding one card per event for the first three
    /// LiveEvents.All entries. It wires the shared timer to start on Loaded and stop on Closed, and
    /// assigns RefreshEventCounter. The eventPopupTime and eventPopupState arrays must each hold at
    /// least three blocks.
    /// </summary>
    private FrameworkElement CreateEventCounter()
    {
        var button = new Button
        {
            Content = eventText,
            MinHeight = 24, Height = 24, Width = 156,
            Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 1, 2, 1),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Background = Brush("#18263A"),
            ToolTip = "Événements · ouvrir les trois compteurs"
        };
        AutomationProperties.SetName(button, "Événements : Faille, Shugo et Beritra");
        var cards = new StackPanel();
        for (int i = 0; i < 3; i++)
        {
            var entry = LiveEvents.All[i];
            var layout = new Grid();
            // Columns are a 30-unit icon, a star-sized label and a 76-unit time. The state line
            // fills row 1 across the label and time columns, and the icon spans both rows.
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            layout.RowDefinitions.Add(new RowDefinition());
            layout.RowDefinitions.Add(new RowDefinition());
            var icon = new TextBlock { Text = entry.Icon, FontSize = 20, Foreground = Brush(entry.Color), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRowSpan(icon, 2);
            layout.Children.Add(icon);
            var label = new TextBlock { Text = entry.Label, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Brush("#EDF3FF") };
            Grid.SetColumn(label, 1); layout.Children.Add(label);
            eventPopupTime[i].FontSize = 13; eventPopupTime[i].FontWeight = FontWeights.SemiBold;
            eventPopupTime[i].TextAlignment = TextAlignment.Right; eventPopupTime[i].Foreground = Brush(entry.Color);
            Grid.SetColumn(eventPopupTime[i], 2); layout.Children.Add(eventPopupTime[i]);
            eventPopupState[i].FontSize = 10; eventPopupState[i].Foreground = Brush("#A3B5CF");
            eventPopupState[i].Margin = new Thickness(0, 3, 0, 0);
            Grid.SetRow(eventPopupState[i], 1); Grid.SetColumn(eventPopupState[i], 1); Grid.SetColumnSpan(eventPopupState[i], 2);
            layout.Children.Add(eventPopupState[i]);
            // The cloned brush can take 40% opacity for the card border without changing the brush
            // that Brush returned.
            var cardBrush = Brush(entry.Color).Clone(); cardBrush.Opacity = 0.40;
            // Only the last card, index 2, drops its bottom margin, so the stack has no trailing
            // gap.
            cards.Children.Add(new Border { Child = layout, Padding = new Thickness(9, 8, 9, 8), CornerRadius = new CornerRadius(8), Background = Brush("#1A293E"), BorderBrush = cardBrush, BorderThickness = new Thickness(1), Margin = new Thickness(0,0,0,i == 2 ? 0 : 6) });
        }
        var frame = new Border { Child = cards, Width = 250, Padding = new Thickness(8), CornerRadius = new CornerRadius(12), Background = Brush("#F5111E30"), BorderBrush = Brush("#425A7C"), BorderThickness = new Thickness(1), Focusable = true };
        EventPopupView = frame;
        // With StaysOpen false, a click outside closes the popup. Focusing the frame on open lets
        // the Escape handler below receive keys.
        var popup = new Popup
        {
            Child = frame,
            AllowsTransparency = true,
            StaysOpen = false,
            Placement = PlacementMode.Top,
            PlacementTarget = button,
            PopupAnimation = SystemParameters.ClientAreaAnimation ? PopupAnimation.Fade : PopupAnimation.None
        };
        popup.Opened += (_, _) => frame.Focus();
        frame.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                button.Focus();
                e.Handled = true;
            }
        };
        // The button toggles the popup, so a second click closes it.
        button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
        RefreshEventCounter = UpdateEventCounter;
        // Run once immediately so the button text is filled before the first timer tick.
        UpdateEventCounter();
        eventTimer.Tick += (_, _) => UpdateEventCounter();
        Loaded += (_, _) => eventTimer.Start();
        Closed += (_, _) => eventTimer.Stop();
        return button;
    }

    /// <summary>
    /// Only in Normal size mode on the Global, DPS, Combat or Groupe tab, and never when
    /// ReducedOnGame is set. It measures each visible child of the shell DockPanel at the current
    /// content width and sums their heights. Content must be a Border whose Child is a DockPanel,
    /// or the cast throws.
    /// </summary>
    private void FitCombatHeight(int count)
    {
        if (ReducedOnGame) return;
        bool automatic = sizeMode == "Normal" && activeTab is "Global" or "DPS" or "Combat" or "Groupe";
        if (!automatic) return;
        var shell = (DockPanel)((Border)Content).Child;
        // The 2 units match the 2 added to the height below and cover the outer border; content
        // narrower than 300 is measured at 300.
        var contentWidth = Math.Max(300, Width - 2 - shell.Margin.Left - shell.Margin.Right);
        double height = shell.Margin.Top + shell.Margin.Bottom + 2;
        foreach (FrameworkElement child in shell.Children)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            // For a ScrollViewer, its content is measured at infinite height to get the full
            // natural height. The viewer's margin, padding and border plus 4 are then added around
            // that height.
            if (child is ScrollViewer viewer && viewer.Content is FrameworkElement viewerContent)
            {
                viewerContent.Measure(new Size(contentWidth, double.PositiveInfinity));
                height += Math.Ceiling(viewerContent.DesiredSize.Height) + viewer.Margin.Top + viewer.Margin.Bottom
                    + viewer.Padding.Top + viewer.Padding.Bottom + viewer.BorderThickness.Top + viewer.BorderThickness.Bottom + 4;
            }
            else
            {
                child.Measure(new Size(contentWidth, double.PositiveInfinity));
                height += child.DesiredSize.Height;
            }
        }
        // The sum is kept between MinHeight and 400. For example, a content sum of 520 gives 400.
        // Changes of 1 unit or less are ignored, so rounding does not cause repeated resizes.
        var target = Math.Clamp(height, MinHeight, 400);
        if (Math.Abs(Height - target) > 1) Height = target;
    }

    #endregion

    #region Event and goal alerts

    /// <summary>
    /// Anchors notifications to the toolbar when one exists, otherwise to this window. Before
    /// layout, ActualWidth and ActualHeight are 0, so the set Width and Height are used.
    /// </summary>
    internal (Rect Window, Rect Game) NotificationAnchor()
    {
        var window = toolbar ?? (Window)this;
        var rect = new Rect(window.Left, window.Top, window.ActualWidth > 0 ? window.ActualWidth : window.Width, window.ActualHeight > 0 ? window.ActualHeight : window.Height);
        return (rect, SkillPopupArea(window, SavedAlertPosition()));
    }

    internal double NotificationStackHeight => notifications.StackHeight;

    /// <summary>
    /// A point is returned only when both coordinates were saved; if either one is missing, the
    /// saved position counts as absent.
    /// </summary>
    internal Point? SavedAlertPosition() => preferences.AlertLeft is { } left && preferences.AlertTop is { } top ? new Point(left, top) : null;

    /// <summary>
    /// Passing null clears both coordinates, and the change is then persisted through
    /// PositionSaved.
    /// </summary>
    internal void SaveAlertPosition(Point? point)
    {
        preferences.AlertLeft = point?.X;
        preferences.AlertTop = point?.Y;
        PositionSaved?.Invoke(preferences);
    }

    private void InstallGoal(StackPanel tools)
    {
        // These are delegates rather than copied values, so later changes to preferences (opacity,
        // saved position) reach the notification service without rewiring.
        notifications.BackgroundOpacity = () => preferences.Opacity;
        notifications.Anchor = NotificationAnchor;
        notifications.SavedPosition = SavedAlertPosition;
        notifications.PositionChanged = SaveAlertPosition;
        goalPanel.Children.Add(goalText);
        goalPanel.Children.Add(goalBar);
        tools.Children.Add(goalPanel);
        Closed += (_, _) => notifications.Dispose();
    }

    private void UpdateGoal(IReadOnlyList<MeterRow> players)
    {
        var user = players.FirstOrDefault(p => p.IsUser);
        // The early return for a goal of zero or less comes before the division below. In the
        // Groupe tab and other tabs the panel is hidden.
        bool visible = preferences.DpsGoal > 0 && activeTab is "Global" or "DPS" or "Combat";
        goalPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        // For example, 1500 DPS against a 2000 goal gives 0.75, showing "75 %" with an amber bar
        // at 75. 2500 DPS gives 1.25, showing "125 %" with the bar capped at 100 and turned green.
        var progress = user == null ? 0 : user.Dps / preferences.DpsGoal;
        goalText.Text = user == null
            ? "Objectif DPS · en attente de ton personnage"
            : $"Objectif · {CombatValue(user.Dps)} / {CombatValue(preferences.DpsGoal)} DPS · {progress * 100:0} %";
        goalBar.Value = Math.Clamp(progress * 100, 0, 100);
        goalBar.Foreground = Brush(progress >= 1 ? "#74D9BF" : "#EBCB80");
    }

    private void PollEventAlerts()
    {
        // In toolbar or satellite mode nothing is polled here; the toolbar polls and forwards each
        // notice through PushEventNotice.
        if (toolbar != null || satelliteWindow) return;
        foreach (var notice in eventAlerts.Poll(DateTime.Now, preferences)) PushEventNotice(notice);
    }

    /// <summary>Shows an event alert; the toolbar hands on the ones it polls in toolbar mode.</summary>
    internal void PushEventNotice(EventNotice notice)
    {
        string title = notice.Entry.Icon + " " + notice.Entry.Label;
        // The minutes are rounded up with a floor of 1. For example, 4.2 minutes left shows 5 min,
        // and 0.3 minutes or a past time shows 1 min.
        string body = notice.Started
            ? (notice.Entry == LiveEvents.ShopReset ? "La boutique shugo se réinitialise maintenant" : "Ouverture prévue maintenant")
            : $"{(notice.Entry == LiveEvents.ShopReset ? "Reset prévu" : "Ouverture prévue")} dans {Math.Max(1, (int)Math.Ceiling((notice.Opening - DateTime.Now).TotalMinutes))} min";
        notifications.Push(title, body, notice.Entry.Color, preferences.EventSound, preferences.EventVolume, null, "Ouvrir");
    }

    public void NotifyCombat(string message)
    {
        // Combat summaries play no sound, use a fixed volume of 25, and are only shown when the
        // popup preference is on.
        if (preferences.CombatSummaryPopup)
            notifications.Push("Combat terminé", message, "#73DCC1", false, 25, null, "Ouvrir");
    }
    #endregion
    #region Behaviors

    /// <summary>
    /// Requires the window handle from inputSource. All four feature ids are freed first so a new
    /// configuration replaces the old one. If ShortcutError reports a conflict, every feature
    /// hotkey stays unregistered.
    /// </summary>
    private void ConfigureFeatureHotkeys()
    {
        if (inputSource == null) return;
        for (int i = 0; i < 4; i++) UnregisterHotKey(inputSource.Handle, 20291 + i);
        string conflict = preferences.ShortcutError();
        if (conflict != null) { SetStatusNotification(conflict); return; }
        string[] labels = { "Pause", "Reset", "Masquer / afficher", "Onglet suivant" };
        // The key order maps to ids 20291 to 20294: Pause, Reset, Hide and Tab. Each entry must be
        // a Key enum name or the disabled marker, or Enum.Parse throws.
        string[] keys = { preferences.PauseKey, preferences.ResetKey, preferences.HideKey, preferences.TabKey };
        for (int i = 0; i < keys.Length; i++)
        {
            if (keys[i] == "Désactivé") continue;
            uint virtualKey = (uint)KeyInterop.VirtualKeyFromKey(Enum.Parse<Key>(keys[i]));
            // A failed registration is reported for that key only, and the remaining keys are
            // still registered; the message reports the chord as Ctrl + Alt + key.
            if (!RegisterHotKey(inputSource.Handle, 20291 + i, 0x4003, virtualKey))
                SetStatusNotification(labels[i] + " · Ctrl + Alt + " + keys[i] + " déjà utilisé. Choisis une autre touche dans Paramètres.");
        }
    }

    internal void SaveDisplayProfile(string name)
    {
        // Saving first puts the current geometry into preferences before the profile captures
        // them. Saving again under the same name overwrites the existing profile.
        SavePosition();
        preferences.DisplayProfiles[name] = DisplayProfile.Capture(preferences);
        PositionSaved?.Invoke(preferences);
        SetStatusNotification("Profil " + name + " enregistré");
    }

    internal void LoadDisplayProfile(string name)
    {
        // An unknown name leaves every setting untouched and only shows a hint to save that
        // profile first.
        if (!preferences.DisplayProfiles.TryGetValue(name, out var profile)) { SetStatusNotification("Enregistre d’abord ton affichage dans le profil " + name); return; }
        profile.Restore(preferences);
        sizeMode = preferences.OverlayMode;
        positionLocked = preferences.PositionLocked;
        ResizeMode = positionLocked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        Width = preferences.Width; Height = preferences.Height;
        var area = SystemParameters.WorkArea;
        // Position is clamped into the primary work area. For example, with a right edge of 1920
        // and Width 400, a saved Left of 1800 becomes 1520. Math.Max keeps the upper bound at
        // area.Left when the window is wider than the area.
        Left = Math.Clamp(preferences.Left ?? Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(preferences.Top ?? Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
        target.Visibility = sizeMode == "Mini" ? Visibility.Collapsed : Visibility.Visible;
        Apply(preferences);
        // A profile named "PvP" opens the PvP tab; every other profile opens the Combat tab.
        SelectTab(name == "PvP" ? "PvP" : "Combat");
        SavePosition();
        SetStatusNotification("Profil " + name + " chargé");
    }
    /// <summary>
    /// While this is true, FitCombatHeight leaves the window height unchanged.
    /// </summary>
    internal bool ReducedOnGame { get; private set; }
    #endregion
}
