/*
 * Shows an always-on-top route guide overlay that follows a route step by step, with a timer, DPS
 * figures and a map. It also shows short pop-up notifications that follow an anchor rectangle. In
 * LiveNavigation, a one-second timer and every button call Accrue, which adds the time since the
 * last call to the route clock and takes in the newest fight sample. Refresh then redraws the
 * controls and saves the whole session as JSON. LiveNotification places itself every 200 ms using
 * the static PositionAt and BelowToolbar helpers, and closes itself after nine seconds unless it
 * is being dragged.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Obronex.Meter;

/// <summary>
/// UpdateCombat treats Damage and Seconds as running totals for the fight named by Id, and diffs
/// each sample against the previous one for the same Id.
/// </summary>
public sealed record LiveCombatSample(string Id, double Damage, double Seconds);

public sealed class LiveNavigation : Window
{
    readonly LiveRoute route;
    readonly LiveProgress progress;
    readonly Func<string> combat;
    readonly TextBlock summary, clock, performance, note, routeState;
    readonly WorldMapView routeMap;
    readonly TextBlock opacityLabel;
    readonly Slider opacitySlider;
    readonly ProgressBar routeProgress;
    readonly string settingsRoot;
    /// <summary>
    /// Every slider change restarts this timer, so the opacity is written only after the slider has
    /// rested for 250 ms, not on every drag step.
    /// </summary>
    readonly DispatcherTimer opacitySave = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly Button previous, next, pause, stop;
    readonly StackPanel body, controls;
    readonly DispatcherTimer timer;
    readonly string savePath;
    readonly Stopwatch elapsed = new();
    /// <summary>
    /// Holds the stopwatch reading at the last Accrue, so each call adds only the gap since then.
    /// </summary>
    long last;
    string mode;
    /// <summary>
    /// Stays false while the constructor runs, so setting the stored opacity at startup does not
    /// save it straight back.
    /// </summary>
    bool loaded;
    readonly Func<LiveCombatSample?> sample;
    /// <summary>
    /// baseline keeps the last raw sample per fight Id whatever the route status is; combats keeps
    /// only the damage and seconds gained while running. Both ignore the case of the Id.
    /// </summary>
    readonly Dictionary<string, LiveCombatSample> combats = new(StringComparer.OrdinalIgnoreCase), baseline = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Highest DPS seen over any single interval between two samples of the same fight.
    /// </summary>
    double bestDps;

    public event Action<string>? ShareGuildRequested;

    /// <summary>
    /// The route guide window for a route handed over by obronex.fr (FromLink). combat names the
    /// current fight and sample gives its live totals, which the route's DPS is taken from; the
    /// session and the map opacity are saved in settingsRoot, the profile folder when null.
    /// </summary>
    public LiveNavigation(LiveRoute route, string? settingsRoot, Func<string> combat, Func<LiveCombatSample?> sample)
    {
        this.route = route; this.settingsRoot = settingsRoot; this.combat = combat; this.sample = sample;
        progress = new LiveProgress();
        savePath = Path.Combine(settingsRoot ?? Regions.Root, "live-route-session.json");
        mode = "Complet";
        Title = "AionLive · Itinéraire"; Icon = UiAssets.Brand; Width = 420; Height = 660; MinWidth = 320; MinHeight = 200;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; Topmost = true; ShowInTaskbar = false;
        TextBlock Text(double size = 11) => new() { FontSize = size, Foreground = Brushes.AliceBlue, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 2) };
        summary = Text(13); summary.FontWeight = FontWeights.SemiBold;
        (routeState, clock, performance, note, opacityLabel) = (Text(), Text(), Text(), Text(10), Text(10));
        routeMap = new WorldMapView { Height = 300, Margin = new(0, 6, 0, 6) };
        // The maximum is the point count, so the bar is full once every step of the current lap
        // has been validated.
        routeProgress = new ProgressBar { Height = 5, Minimum = 0, Maximum = route.Points.Count, Margin = new(0, 4, 0, 4) };
        // At step 0 this asks for step -1, which SelectObjective rejects.
        previous = Button("◀ Précédente", () => SelectObjective(progress.Step - 1));
        next = Button("Étape validée ▶", Advance);
        // Accrue runs before the status changes, so the time up to the click is counted under the
        // old status.
        pause = Button("Pause", () => { Accrue(); progress.Status = progress.Status == "paused" ? "running" : "paused"; Refresh(); });
        stop = Button("Terminer", () => { Accrue(); progress.Status = "finished"; Refresh(); });
        controls = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { previous, next, pause, stop }) controls.Children.Add(button);
        var tools = new WrapPanel();
        foreach (var button in new[] { Button("Fiche Obronex", OpenEntity), Button("Zoom +", () => ZoomMap(1.25)), Button("Zoom −", () => ZoomMap(0.8)) }) tools.Children.Add(button);
        opacitySlider = new Slider { Minimum = 25, Maximum = 100 };
        // Maps the 25–100 slider range to a window opacity of 0.25–1.
        opacitySlider.ValueChanged += (_, e) => { Opacity = e.NewValue / 100; opacityLabel.Text = $"Opacité · {e.NewValue:0} %"; if (loaded) { opacitySave.Stop(); opacitySave.Start(); } };
        opacitySave.Tick += (_, _) => { opacitySave.Stop(); SaveOpacity(); };
        body = new StackPanel();
        foreach (UIElement part in new UIElement[] { summary, routeState, routeProgress, clock, performance, routeMap, controls, tools, opacityLabel, opacitySlider, note }) body.Children.Add(part);
        var header = new DockPanel { Margin = new(0, 0, 0, 6) };
        var close = OverlayUi.Action("×", Close); DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        var title = new TextBlock { Text = "Itinéraire", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Cursor = Cursors.SizeAll, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(title);
        OverlayWidget.Drag(this, title, () => false, null);
        var modes = new ComboBox { ItemsSource = new[] { "Complet", "Navigation", "Performance", "Compact" }, SelectedIndex = 0, Margin = new(0, 0, 0, 6) };
        OverlayUi.Input(modes);
        modes.SelectionChanged += (_, _) => { mode = (string)modes.SelectedItem; RenderMode(); };
        var root = new DockPanel { Margin = new(12) };
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        DockPanel.SetDock(modes, Dock.Top); root.Children.Add(modes);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = new Border { Child = root, CornerRadius = new(12), Background = LiveGlass.Surface() };
        // Runs while loaded is still false, so the handler applies the opacity but does not start
        // the save timer.
        SetMapOpacity(MapOverlayPreferences.Load(settingsRoot));
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => { Accrue(); ShowTimes(); };
        // The final Accrue counts the time since the last tick before the closing save.
        Closed += (_, _) => { timer.Stop(); opacitySave.Stop(); Accrue(); Save(); };
        elapsed.Start();
        timer.Start();
        Refresh();
        ShowTimes();
        loaded = true;
    }

    /// <summary>
    /// Validates the current step and goes to the next; after the last step a new lap starts, or
    /// the route finishes once its laps (0 for no limit) are done.
    /// </summary>
    void Advance()
    {
        // The time since the last tick is added to the step being left, before StepMs is reset
        // below.
        Accrue();
        // The check keeps duplicates out, so Validated.Count matches the progress bar.
        if (!progress.Validated.Contains(progress.Step)) progress.Validated.Add(progress.Step);
        // With 3 points, Laps 2 and Lap 1, validating step 2 gives Lap 2 at step 0 with
        // validations cleared. Validating step 2 again then finishes the route, because 2 < 2
        // fails.
        if (progress.Step + 1 < route.Points.Count) progress.Step++;
        else if (progress.Laps == 0 || progress.Lap < progress.Laps) { progress.Lap++; progress.Step = 0; progress.Validated.Clear(); }
        else progress.Status = "finished";
        progress.StepMs = 0;
        Refresh();
    }

    void ShowTimes()
    {
        clock.Text = $"Étape {TimeSpan.FromMilliseconds(progress.StepMs):mm\\:ss} · total {TimeSpan.FromMilliseconds(progress.ElapsedMs):hh\\:mm\\:ss}";
        // The route DPS is total damage over total seconds across fights. For example, 10,000 in
        // 20 s and 2,000 in 20 s give 12,000 / 40 = 300, not an average of per-fight DPS.
        var damage = combats.Values.Sum(c => c.Damage);
        var seconds = combats.Values.Sum(c => c.Seconds);
        performance.Text = (seconds > 0 ? $"{MeterMath.DpsLabel(damage / seconds)} DPS sur la route · meilleur intervalle {MeterMath.DpsLabel(bestDps)} DPS" : "DPS de la route · en attente de dégâts")
            + (combat() is { Length: > 0 } fight ? " · combat : " + FrenchTargetNames.Display(fight) : "");
    }

    public int CurrentStep { get { return progress.Step; } }
    public void SelectObjective(int point)
    {
        // Once the route is finished, or for an index outside the points, nothing changes.
        if (progress.Status == "finished" || point < 0 || point >= route.Points.Count) return;
        Accrue();
        progress.Step = point;
        progress.StepMs = 0;
        Refresh();
    }

    /// <summary>
    /// Detaches the window's content so it can be hosted elsewhere.
    /// </summary>
    public FrameworkElement DetachView()
    {
        var root = (FrameworkElement)Content!;
        // Hides the header and the mode selector, the first two children of the root dock panel,
        // and leaves the window with no content.
        if (root is Border b && b.Child is DockPanel p) { p.Children[0].Visibility = Visibility.Collapsed; p.Children[1].Visibility = Visibility.Collapsed; }
        Content = null;
        return root;
    }

    void Accrue()
    {
        var now = elapsed.ElapsedMilliseconds;
        // Only running time counts. last is updated anyway, so a pause is never counted later.
        if (progress.Status == "running") { progress.ElapsedMs += now - last; progress.StepMs += now - last; }
        last = now;
        UpdateCombat();
    }
    void RenderMode()
    {
        // Compact and Performance hide the map, and Navigation hides the DPS line. Compact also
        // collapses every other body child except the summary.
        routeMap.Visibility = mode is "Performance" or "Compact" ? Visibility.Collapsed : Visibility.Visible;
        performance.Visibility = mode == "Navigation" ? Visibility.Collapsed : Visibility.Visible;
        foreach (UIElement child in body.Children)
            if (child != summary && child != performance && child != routeMap)
                child.Visibility = mode == "Compact" ? Visibility.Collapsed : Visibility.Visible;
        // Leaving Compact restores 660 only when the height is below 420, so a taller size chosen
        // by the user is kept.
        if (mode == "Compact") Height = 210;
        else if (Height < 420) Height = 660;
    }
    void Refresh()
    {
        // Next works only while running, so a paused route cannot validate steps, but Previous
        // stays usable.
        previous.IsEnabled = progress.Step > 0 && progress.Status != "finished"; next.IsEnabled = progress.Status == "running"; pause.IsEnabled = stop.IsEnabled = progress.Status != "finished";
        pause.Content = progress.Status == "paused" ? "Reprendre" : "Pause"; routeState.Text = progress.Status == "paused" ? "En pause" : progress.Status == "finished" ? "Terminée" : "En route";
        routeProgress.Value = progress.Validated.Count;
        // The step is shown one-based, and ∞ stands for a lap limit of 0.
        summary.Text = $"Étape {progress.Step + 1} / {route.Points.Count} · Tour {progress.Lap} / {(progress.Laps == 0 ? "∞" : progress.Laps.ToString())} · {route.Points[progress.Step].Name}";
        routeMap.SetRoute(route, progress.Step);
        // Every refresh saves the session, so each button press is persisted at once.
        Save();
    }
    void UpdateCombat()
    {
        var sample = this.sample?.Invoke();
        if (sample is null || !double.IsFinite(sample.Damage) || !double.IsFinite(sample.Seconds)) return;
        // The baseline is updated before the status check, so damage dealt while paused or
        // finished never counts later.
        baseline.TryGetValue(sample.Id, out var previous);
        baseline[sample.Id] = sample;
        if (progress.Status != "running") return;
        // Example: a previous sample of 5,000 over 10 s and a new one of 8,000 over 16 s add 3,000
        // over 6 s, an interval DPS of 500. A first sample for an Id counts in full. Totals that
        // went down clamp to 0 and are skipped.
        var damage = Math.Max(0, sample.Damage - (previous?.Damage ?? 0));
        var seconds = Math.Max(0, sample.Seconds - (previous?.Seconds ?? 0));
        if (damage <= 0 || seconds <= 0) return;
        combats.TryGetValue(sample.Id, out var accrued);
        combats[sample.Id] = new(sample.Id, damage + (accrued?.Damage ?? 0), seconds + (accrued?.Seconds ?? 0));
        bestDps = Math.Max(bestDps, damage / seconds);
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(settingsRoot ?? Regions.Root);
            // Writes the route, the progress, the accrued fights, the best interval DPS, two fixed
            // scope strings and the current UTC time.
            var text = JsonSerializer.Serialize(new { route, progress, combats = combats.Values, bestDps, scope = "capture_global", badgeScope = "manual", capturedAt = DateTimeOffset.UtcNow }, LiveRoute.Json);
            // Writes to a temporary file and then moves it over the old one, so a write that stops
            // partway never replaces the previous session. Only IOException is caught.
            File.WriteAllText(savePath + ".tmp", text); File.Move(savePath + ".tmp", savePath, true);
        }
        catch (IOException) { note.Text = "Impossible de sauvegarder la session sur ce PC."; }
    }
    void SaveOpacity()
    {
        try { MapOverlayPreferences.Save(Opacity, settingsRoot); }
        catch (IOException) { note.Text = "Opacité appliquée · sauvegarde indisponible."; }
    }
    internal void SetMapOpacity(double value)
    {
        // Clamps to 0.25–1 and scales to the slider range. The slider's change handler then
        // applies the opacity.
        opacitySlider.Value = Math.Clamp(value, .25, 1) * 100;
    }
    internal double MapZoom { get { return routeMap.ZoomFactor; } }
    internal void ZoomMap(double factor) { routeMap.ZoomBy(factor); }
    void OpenEntity()
    {
        var entity = route.Points[progress.Step].Entity; if (entity == null) { note.Text = "Aucune fiche liée à cette étape."; return; }
        // Maps plural entity types to singular path segments. Any other type gives an empty
        // section, and the Id is then sent as a search query instead.
        var section = entity.Type switch { "items" => "item", "wings" => "wing", "pets" => "pet", "skills" => "skill", "npcs" => "npc", "recipes" => "recipe", "dungeons" => "dungeon", "quests" => "quest", "daevanion" => "daevanion", _ => "" };
        // The Id is escaped, so characters such as spaces or slashes cannot change the path.
        var url = "https://obronex.fr/aion-2/database" + (section.Length > 0 ? "/" + section + "/" + Uri.EscapeDataString(entity.Id) : "?q=" + Uri.EscapeDataString(entity.Id));
        try { BrowserLauncher.Open(url); } catch (Exception e) { note.Text = "Impossible d’ouvrir la fiche : " + e.Message; }
    }
    static Button Button(string text, Action action) { var b = new Button { Content = text, Margin = new(3), Padding = new(10, 7, 10, 7), Background = new SolidColorBrush(Color.FromRgb(35, 56, 82)), Foreground = Brushes.AliceBlue, BorderBrush = Brushes.SlateGray }; b.Click += (_, _) => action(); return b; }
    /// <summary>
    /// Shared by every FromLink call. A request fails after 15 seconds, or when the response is
    /// larger than 512,000 bytes.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 512_000 };
    public static async Task<LiveRoute> FromLink(string raw)
    {
        // Accepts only the obronex-live scheme with host route and a path of a slash plus exactly
        // 73 lowercase hex digits or dashes. Any other link throws before any network request.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != "obronex-live" || uri.Host != "route" || !Regex.IsMatch(uri.AbsolutePath, "^/[a-f0-9-]{73}$"))
            throw new InvalidDataException("Lien AionLive invalide.");
        // Appends the checked path to the fixed handoff address and parses the reply as a route.
        return LiveRoute.Parse(await http.GetStringAsync("https://obronex.fr/api/games/aion2/ecosystem/handoff" + uri.AbsolutePath));
    }
    public static void EnableLinks()
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Exécutable introuvable.");
        // Registers a per-user URL scheme in the Windows registry, so opening an obronex-live link
        // starts this executable with the link as its argument.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\obronex-live");
        key.SetValue("", "URL:AionLive"); key.SetValue("URL Protocol", "");
        // The executable path and %1 are quoted, so paths containing spaces arrive as one
        // argument.
        using var command = key.CreateSubKey(@"shell\open\command"); command.SetValue("", $"\"{exe}\" \"%1\"");
    }
}

/// <summary>
/// A short-lived, click-through-free notification window that can follow an anchor, be dragged, and
/// run an optional action.
/// </summary>
internal sealed class LiveNotification : Window
{
    /// <summary>
    /// follow re-places the window and re-reads the background opacity every 200 ms. expiry tries
    /// to close it after nine seconds.
    /// </summary>
    readonly DispatcherTimer follow = new() { Interval = TimeSpan.FromMilliseconds(200) };
    readonly DispatcherTimer expiry = new() { Interval = TimeSpan.FromSeconds(9) };
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);
    internal LiveNotification(string title, string message, string color, Func<(Rect overlay, Rect area)>? anchor = null, Func<double>? stackOffset = null, Func<Point?>? savedPosition = null, Action<Point?>? positionChanged = null, Func<double>? backgroundOpacity = null, Action? action = null, string actionLabel = "Ouvrir")
    {
        Title = "AionLive · " + title; Width = 300; SizeToContent = SizeToContent.Height; WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; Topmost = true; ShowActivated = false; ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel();
        var header = new DockPanel();
        var close = OverlayUi.Action("×", Close); close.Padding = new(5, 0, 5, 0); close.MinHeight = 22; close.ToolTip = "Fermer la notification"; DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        var heading = new TextBlock { Text = title, Foreground = OverlayUi.Color(color), FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeAll, ToolTip = "Déplacer l’alerte · position enregistrée" };
        header.Children.Add(heading);
        // The saved point has the stack offset subtracted, and PositionAt adds the current offset
        // back, so stacked alerts keep their spacing.
        OverlayWidget.Drag(this, heading, () => false, () => positionChanged?.Invoke(new Point(Left, Top - (stackOffset?.Invoke() ?? 0))));
        var menu = CompactPopupMenu.Create(); var reset = new MenuItem { Header = "Replacer sous la barre" };
        // Passing null clears the saved position, which makes PositionAt fall back to
        // BelowToolbar.
        reset.Click += (_, _) => positionChanged?.Invoke(null);
        menu.Items.Add(reset); ContextMenu = menu;
        root.Children.Add(header); root.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = OverlayUi.Color("#D4E3F7"), Margin = new(0, 4, 0, 0), LineHeight = 15, MaxHeight = 60, ToolTip = message });
        // The action button runs the action and then closes the notification.
        if (action is not null) { var open = OverlayUi.Action(actionLabel, () => { action(); Close(); }, true); open.Margin = new(0, 8, 0, 0); root.Children.Add(open); }
        Content = new Border { Child = root, Padding = new(9), CornerRadius = new(9), BorderBrush = OverlayUi.Color(color), BorderThickness = new(1), Background = LiveGlass.Surface("#121D2F", 210) };
        LiveGlass.Configure(this, true, true, false);
        // Caches the last applied alpha, so the 200 ms poll calls SetOpacity only when the value
        // changes.
        double lastOpacity = -1;
        void ApplyBackground()
        {
            var alpha = backgroundOpacity?.Invoke() ?? .9;
            if (alpha != lastOpacity) { lastOpacity = alpha; LiveGlass.SetOpacity(this, alpha); }
        }
        ApplyBackground();
        SourceInitialized += (_, _) =>
        {
            // Reads the window style value at index -20 and writes it back with one more bit set,
            // keeping all its other bits.
            var style = GetWindowLong(new System.Windows.Interop.WindowInteropHelper(this).Handle, -20);
            SetWindowLong(new System.Windows.Interop.WindowInteropHelper(this).Handle, -20, style | 0x08000000);
        };
        follow.Tick += (_, _) => { Place(); ApplyBackground(); };
        Loaded += (_, _) => { Place(); ApplyBackground(); follow.Start(); expiry.Start(); };
        // While a drag holds the mouse capture the window stays open, and the still-running timer
        // tries again nine seconds later.
        expiry.Tick += (_, _) => { if (!IsMouseCaptureWithin) Close(); };
        Closed += (_, _) => { expiry.Stop(); follow.Stop(); };
        void Place()
        {
            // Never fight the drag handle.
            if (IsMouseCaptureWithin) return;
            var work = SystemParameters.WorkArea;
            if (anchor is not null)
            {
                var (overlay, area) = anchor();
                // ActualHeight is used because the height comes from the content.
                var point = PositionAt(overlay, new(Width, ActualHeight), area, stackOffset?.Invoke() ?? 0, savedPosition?.Invoke());
                Left = point.X;
                Top = point.Y;
                return;
            }
            // Without an anchor, the window goes to the bottom-right of the work area with a
            // 20-pixel margin, but never past its top or left edge.
            Left = Math.Max(work.Left, work.Right - Width - 20);
            Top = Math.Max(work.Top, work.Bottom - ActualHeight - 20);
        }
    }
    /// <summary>
    /// A saved point is clamped inside the area. The Math.Max bounds stop Clamp from getting a
    /// minimum above its maximum when the popup is larger than the area.
    /// </summary>
    internal static Point PositionAt(Rect bar, Size popup, Rect area, double offset, Point? saved) => saved is { } at
        ? new(Math.Clamp(at.X, area.Left, Math.Max(area.Left, area.Right - popup.Width)), Math.Clamp(at.Y + offset, area.Top, Math.Max(area.Top, area.Bottom - popup.Height)))
        : BelowToolbar(bar, popup, area, offset);
    internal static Point BelowToolbar(Rect bar, Size popup, Rect area, double offset = 0)
    {
        var x = Math.Clamp(bar.Left, area.Left, Math.Max(area.Left, area.Right - popup.Width));
        var below = bar.Bottom + 4 + offset;
        // Example: with the bar's bottom at 100 and a popup 80 high, y is 104. With the bottom at
        // 1050 in an area ending at 1080, 1054 + 80 overflows, so the popup flips to bar.Top - 4 -
        // offset - 80.
        var y = below + popup.Height <= area.Bottom ? below : bar.Top - 4 - offset - popup.Height;
        return new(x, Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - popup.Height)));
    }
    internal static Point Above(Rect overlay, Size popup, Rect area)
    {
        var spots = new[] {
            new Point(overlay.Right + 8, overlay.Top), new Point(overlay.Left - popup.Width - 8, overlay.Top),
            new Point(overlay.Left, overlay.Bottom + 8), new Point(overlay.Left, overlay.Top - popup.Height - 8) };
        // Scores the right, left, below and above spots by the total pixels each would overflow
        // the area, and takes the lowest. Ties keep the order listed, because OrderBy keeps that
        // order.
        var outside = spots.OrderBy(p => Math.Max(0, area.Left - p.X) + Math.Max(0, p.X + popup.Width - area.Right) + Math.Max(0, area.Top - p.Y) + Math.Max(0, p.Y + popup.Height - area.Bottom)).First();
        // The chosen spot is still clamped, so a popup that overflows on every side ends up inside
        // the area.
        return new Point(Math.Clamp(outside.X, area.Left, Math.Max(area.Left, area.Right - popup.Width)), Math.Clamp(outside.Y, area.Top, Math.Max(area.Top, area.Bottom - popup.Height)));
    }
}
