/*
 * Shows a compass in a borderless, transparent, topmost window that does not take focus, while
 * RadarProgress builds field-by-field copies of pet progress. A caller feeds the window bearings
 * through Update and blanks and hides it through Suppress. Every setting (size, text scale,
 * compact mode, lock, position, followed monster) lives in the shared preferences object. Buttons,
 * the width grip and the settings menu change those preferences, then call ApplyCompact to resize
 * and Persist to save. ApplyCompact remembers the last values it applied, so Update can call it on
 * every tick and it only does work when something changed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using AionPetRadar;

namespace Obronex.Meter;

/// <summary>Widget transparent dédié à la boussole.</summary>
internal sealed class PetCompassWindow : Window
{
    /// <summary>
    /// Shared state that every handler reads and changes; the window itself keeps only layout
    /// caches and the last bearing.
    /// </summary>
    private readonly CompassPreferences preferences;
    private readonly CompassSurface view = new();
    private readonly Button collapse;
    private readonly Grid body = new();
    private readonly StackPanel controls = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 5, 10, 5),
        Visibility = Visibility.Hidden,
    };
    /// <summary>
    /// Saving callback; when the caller gives none, the constructor falls back to preferences.Save.
    /// </summary>
    private readonly Action save;
    /// <summary>
    /// Most recently built settings menu, kept so that MouseLeave and Suppress can check whether it
    /// is still open.
    /// </summary>
    private ContextMenu? options;
    /// <summary>
    /// Last bearing given to Update, redrawn by ApplyCompact after a resize and cleared by
    /// Suppress.
    /// </summary>
    private PetCompassBearing? lastBearing;
    /// <summary>
    /// The -1 and null start values never match a clamped scale (at least 0.6) or width (at least
    /// 220), so the first ApplyCompact always applies the layout.
    /// </summary>
    private double appliedScale = -1;
    private double appliedWidth = -1;
    private bool? appliedCompact;

    /// <summary>
    /// Used only in SourceInitialized to read and rewrite the window's extended style.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value);

    internal PetCompassWindow(CompassPreferences preferences, Action? save = null)
    {
        this.preferences = preferences;
        this.save = save ?? preferences.Save;
        Title = "AionLive · Boussole";
        Width = 358; Height = 42; WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; Topmost = true; ShowActivated = false;
        ShowInTaskbar = false; ResizeMode = ResizeMode.NoResize;
        body.Children.Add(view); body.Children.Add(controls); Content = body;
        view.Cursor = Cursors.SizeAll; view.ToolTip = "Glisser pour déplacer · clic droit pour les réglages";
        // Local factory that gives each button the same small flat look and adds it to the
        // controls panel in call order, so collapse sits left of the gear.
        Button button(string text, string hint, Action click)
        {
            var result = OverlayUi.Action(text, click, false);
            result.Width = 20; result.Height = 24; result.MinHeight = 24;
            result.Padding = new Thickness(0); result.Margin = new Thickness(0);
            result.ToolTip = hint;
            result.Background = Brushes.Transparent; result.BorderBrush = Brushes.Transparent;
            result.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='Shell' Background='Transparent' CornerRadius='4'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shell' Property='Background' Value='#35485D'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            controls.Children.Add(result);
            return result;
        }
        collapse = button("−", "Réduire la boussole", () => { preferences.CompassCompact = !preferences.CompassCompact; ApplyCompact(); Persist(); });
        var gear = button("⚙", "Réglages de la boussole", () => { });
        // The gear's action is empty; this handler instead rebuilds the menu on each click so it
        // shows current preferences, then keeps the buttons visible while the menu is open.
        gear.Click += (_, _) => { options = BuildOptions(); options.PlacementTarget = gear; options.IsOpen = true; ShowControls(true); };
        var grip = new Thumb { Width = 6, HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeWE, ToolTip = "Glisser pour régler la largeur", Margin = new Thickness(0, 8, 5, 8) };
        grip.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Thumb'><Border Background='Transparent'/></ControlTemplate>");
        body.Children.Add(grip);
        // Ignored while locked, and it leaves compact mode. HorizontalChange is divided by the
        // scale because the body is scaled by its LayoutTransform. At scale 1.5, a 30-unit drag
        // adds 20 to the stored width. Saving waits for DragCompleted.
        grip.DragDelta += (_, e) => { if (preferences.CompassLocked) return; preferences.CompassCompact = false; preferences.CompassWidth = ClampWidth(preferences.CompassWidth + (e.HorizontalChange / ClampScale(preferences.CompassScale))); ApplyCompact(); };
        grip.DragCompleted += (_, _) => Persist();
        MouseEnter += (_, _) => ShowControls(true);
        // Keeps the buttons visible while the settings menu is open, even after the pointer
        // leaves.
        MouseLeave += (_, _) => ShowControls(options?.IsOpen == true);
        // A right-click also rebuilds the menu, so it never shows stale values.
        ContextMenuOpening += (_, _) => { ContextMenu = options = BuildOptions(); ShowControls(true); };
        ContextMenu = BuildOptions();
        ApplyCompact();
        // When a move ends, the window's position is stored in preferences. From then on, Update
        // uses that stored position instead of the fallback point.
        OverlayWidget.Drag(this, view, () => preferences.CompassLocked, () => { preferences.CompassLeft = Left; preferences.CompassTop = Top; Persist(); });
        SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Index -20 is the extended window style, and this flag stops the window from becoming
            // the foreground window when it is clicked.
            const int noActivateWindow = 0x08000000;
            _ = SetWindowLong(hwnd, -20, GetWindowLong(hwnd, -20) | noActivateWindow);
        };
    }

    /// <summary>
    /// Tells the compass surface too, so it can change its drawing while the buttons show.
    /// </summary>
    private void ShowControls(bool visible)
    {
        controls.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        view.SetCompassControls(visible);
    }

    /// <summary>
    /// Write failures are swallowed. The change stays in memory, and the next successful save
    /// writes it.
    /// </summary>
    private void Persist()
    {
        try { save(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Clears the bearing and blanks the compass. The window stays open while the settings menu is
    /// open, so the menu is not closed under the user.
    /// </summary>
    internal void Suppress()
    {
        lastBearing = null;
        view.SetCompass(null, compact: preferences.CompassCompact);
        if (options?.IsOpen != true) Hide();
    }

    /// <summary>
    /// Keeps the width between 220 and 800, so 900 becomes 800. NaN or infinity gives the default
    /// 358.
    /// </summary>
    internal static double ClampWidth(double width) => double.IsFinite(width) ? Math.Clamp(width, 220, 800) : 358;

    /// <summary>
    /// Builds a fresh menu from current preferences each time it is called.
    /// </summary>
    internal ContextMenu BuildOptions()
    {
        var menu = CompactPopupMenu.Create();
        menu.MinWidth = 280;
        // Adds a slider that snaps to its tick step. Its label shows the value rounded to a whole
        // number.
        void number(string title, double minimum, double maximum, double value, double tick, Action<double> apply)
        {
            var panel = new StackPanel { Width = 250 };
            var label = OverlayUi.Label($"{title} · {value:0}");
            panel.Children.Add(label);
            var slider = new Slider
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                TickFrequency = tick,
                IsSnapToTickEnabled = true,
                Margin = new Thickness(0, 4, 0, 6),
            };
            panel.Children.Add(slider);
            slider.ValueChanged += (_, _) =>
            {
                label.Text = $"{title} · {slider.Value:0}";
                apply(slider.Value);
                ApplyCompact();
                // While the thumb is being dragged, the mouse is captured by a Thumb, so saving
                // waits for the DragCompleted handler below. Clicks on the track save at once.
                if (Mouse.Captured is not Thumb) Persist();
            };
            slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => Persist()));
            menu.Items.Add(new MenuItem { Header = panel, StaysOpenOnClick = true });
        }
        number("Largeur", 220, 800, ClampWidth(preferences.CompassWidth), 10, value => { preferences.CompassCompact = false; preferences.CompassWidth = value; });
        // The scale is stored as a fraction and shown as a percent, so 1.25 appears as 125.
        number("Taille du texte et de la flèche (%)", 60, 200, ClampScale(preferences.CompassScale) * 100, 5, value => preferences.CompassScale = value / 100);
        var targetPanel = new StackPanel { Width = 250 };
        targetPanel.Children.Add(OverlayUi.Label(preferences.FollowedCodes.Count > 1
            ? "Plusieurs monstres suivis · choix dans le radar"
            : "Monstre à suivre"));
        // The first entry has code 0 and means the nearest monster. After it, the catalog is
        // grouped by NPC code, one entry per code named after the first item's monster, and sorted
        // by name.
        var targets = new[] { new PetCompassChoice(0, preferences.FollowedCodes.Count > 1
            ? "Le plus proche · sélection du radar"
            : "Le plus proche · tous les monstres recherchés") }
            .Concat(PetRadar.Catalog.Items.GroupBy(item => item.NpcCode).Select(group => new PetCompassChoice(group.Key, group.First().Monster)).OrderBy(item => item.Name))
            .ToArray();
        var target = new ComboBox
        {
            ItemsSource = targets,
            DisplayMemberPath = nameof(PetCompassChoice.Name),
            SelectedItem = targets.FirstOrDefault(item => item.Code == preferences.CompassNpcCode) ?? targets[0],
            IsTextSearchEnabled = true,
        };
        OverlayUi.Input(target);
        targetPanel.Children.Add(target);
        target.SelectionChanged += (_, _) =>
        {
            if (target.SelectedItem is not PetCompassChoice choice) return;
            preferences.SelectOnly(choice.Code);
            // Blanks the compass until the next Update supplies a bearing for the new choice.
            view.SetCompass(null, compact: preferences.CompassCompact);
            Persist();
        };
        menu.Items.Add(new MenuItem { Header = targetPanel, StaysOpenOnClick = true });
        void toggle(string title, bool value, Action<bool> apply)
        {
            var item = new MenuItem { Header = title, IsCheckable = true, IsChecked = value, StaysOpenOnClick = true };
            item.Click += (_, _) => { apply(item.IsChecked); ApplyCompact(); Persist(); };
            menu.Items.Add(item);
        }
        toggle("Verrouiller la position", preferences.CompassLocked, value => preferences.CompassLocked = value);
        toggle("Mode réduit · flèche et distance", preferences.CompassCompact, value => preferences.CompassCompact = value);
        var center = new MenuItem { Header = "Replacer sous la mini-carte" };
        // Clearing both coordinates makes Update place the window at the fallback point again.
        center.Click += (_, _) => { preferences.CompassLeft = null; preferences.CompassTop = null; Persist(); };
        menu.Items.Add(center);
        // After the menu closes, the buttons stay visible only if the pointer is still over the
        // window.
        menu.Closed += (_, _) => ShowControls(IsMouseOver);
        return menu;
    }

    /// <summary>
    /// Keeps the scale between 0.6 and 2. A non-finite value gives 1.
    /// </summary>
    internal static double ClampScale(double scale) => double.IsFinite(scale) ? Math.Clamp(scale, 0.6, 2) : 1;

    /// <summary>
    /// With scale 1.5 and width 400, the window becomes 600 by 63 in full mode and 249 by 63 in
    /// compact mode.
    /// </summary>
    internal void ApplyCompact()
    {
        var scale = ClampScale(preferences.CompassScale);
        var width = ClampWidth(preferences.CompassWidth);
        if (appliedScale == scale && appliedCompact == preferences.CompassCompact && appliedWidth == width) return;
        appliedScale = scale;
        appliedWidth = width;
        appliedCompact = preferences.CompassCompact;
        body.LayoutTransform = new ScaleTransform(scale, scale);
        Width = (preferences.CompassCompact ? 166 : width) * scale;
        Height = 42 * scale;
        collapse.Content = preferences.CompassCompact ? "+" : "−";
        collapse.ToolTip = preferences.CompassCompact ? "Déployer la boussole" : "Réduire la boussole";
        view.SetCompass(lastBearing, compact: preferences.CompassCompact);
    }

    /// <summary>
    /// Shows the window if needed, makes it take mouse input, and sets the cursor to match the
    /// lock. Position is only changed when no mouse capture is inside the window, so an ongoing
    /// drag is not overwritten.
    /// </summary>
    internal void Update(PetCompassBearing? bearing, Point fallbackScreen)
    {
        ApplyCompact();
        if (!IsVisible) Show();
        OverlayWidget.Through(this, false);
        view.Cursor = preferences.CompassLocked ? Cursors.Arrow : Cursors.SizeAll;
        if (!IsMouseCaptureWithin)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // The fallback point is divided by the DPI scale. At 150%, an X of 1920 gives 1280
            // window units, while stored positions are used as they are.
            var left = preferences.CompassLeft ?? (fallbackScreen.X / dpi.DpiScaleX);
            var top = preferences.CompassTop ?? (fallbackScreen.Y / dpi.DpiScaleY);
            // Keeps the whole window on the virtual desktop that spans all monitors.
            var position = ClampPosition(
                new Point(left, top),
                new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight),
                new Size(Width, Height));
            Left = position.X;
            Top = position.Y;
        }
        lastBearing = bearing;
        view.ToolTip = bearing is null
            ? "En attente de cible · glisser pour déplacer"
            : $"{bearing.Monster} · ≈ {bearing.DistanceMeters:0} m\n{(bearing.DirectionKnown ? "Direction relative à la caméra" : "Direction de caméra en attente · aucune orientation supposée")}\nGlisser pour déplacer";
        view.SetCompass(bearing, compact: preferences.CompassCompact);
    }

    /// <summary>
    /// A non-finite coordinate becomes the area's edge. Math.Max pins a window wider than the area
    /// to the left edge. In an area 1920 wide, a 600-wide window at X 1800 moves to 1320.
    /// </summary>
    internal static Point ClampPosition(Point point, Rect area, Size size) => new(
        Math.Clamp(double.IsFinite(point.X) ? point.X : area.Left, area.Left, Math.Max(area.Left, area.Right - size.Width)),
        Math.Clamp(double.IsFinite(point.Y) ? point.Y : area.Top, area.Top, Math.Max(area.Top, area.Bottom - size.Height)));
}

/// <summary>
/// Builds a new PetProgress with the same six values, so changes to the copy do not touch the
/// source object.
/// </summary>
internal static class RadarProgress
{
    internal static PetProgress Copy(PetProgress value) => new()
    {
        Owned = value.Owned,
        Level = value.Level,
        Souls = value.Souls,
        Favorite = value.Favorite,
        Estimated = value.Estimated,
        SessionSouls = value.SessionSouls,
    };
}
