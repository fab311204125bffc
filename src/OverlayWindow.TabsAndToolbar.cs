/*
 * Builds the overlay's three-tab navigation strip and the target health panel, and creates and
 * routes calls to a toolbar window that is made on first need. Tab buttons are kept in tabButtons
 * and set from activeTab by UpdateTabs. The syncingTabs flag keeps those programmatic checks from
 * firing SelectTab again. The health panel is refreshed from snapshot by UpdateTargetHealth, which
 * sizes the fill bar through ResizeHealthFill. AttachToolbar creates the toolbar once, rebuilds
 * the header in compact DPS form and ties window closing to toolbar disposal. Most other members
 * pass calls to the toolbar when it exists and do nothing otherwise.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

public sealed partial class OverlayWindow : Window
{
    /// <summary>
    /// Builds one RadioButton per entry in icons, sharing the group "LiveNavigation" so only one is
    /// checked at a time. The icons, labels and tips dictionaries must all contain the same keys,
    /// or the indexers below throw.
    /// </summary>
    FrameworkElement CreateTabStrip()
    {
        var grid = new UniformGrid { Rows = 1, MaxWidth = 252, HorizontalAlignment = HorizontalAlignment.Stretch };
        var icons = new Dictionary<string, string>
        {
            ["Global"] = "M4,3 L8,4 L20,17 L17,20 L4,8 Z M3,18 L7,14 M6,21 L10,17 M16,4 L20,3 L20,7 L15,12 M11,16 L7,20",
            ["PvP"] = "M4,3 L20,19 M3,7 L7,3 M17,21 L21,17 M20,3 L4,19 M17,3 L21,7 M3,17 L7,21",
            ["Session"] = "M4,8 A9,9 0 1 1 3,14 M3,3 L3,8 L8,8 M12,7 L12,12 L16,14"
        };
        var labels = new Dictionary<string, string> { ["Global"] = "DPS", ["PvP"] = "PvP", ["Session"] = "Session" };
        var tips = new Dictionary<string, string>
        {
            ["Global"] = "DPS · Dégâts du combat",
            ["PvP"] = "PvP · Dégâts entre joueurs (bêta)",
            ["Session"] = "Historique · Session de combat"
        };
        // Each tab gets its own icon, label, template and style, all built in code rather than
        // from resources.
        foreach (var (name, icon) in icons)
        {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Orientation = Orientation.Vertical };
            var vector = new Path { Data = Geometry.Parse(icon), StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            // The icon stroke is bound to the Foreground of the nearest RadioButton ancestor, so
            // it changes color with the hover and selected triggers instead of holding a fixed
            // brush.
            vector.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(RadioButton), 1) });
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(vector);
            content.Children.Add(new Viewbox { Width = 16, Height = 16, Margin = new Thickness(0,0,0,4), Child = canvas });
            var label = new TextBlock { Text = labels[name], FontSize = 9 };
            content.Children.Add(label);
            // Each tab adds its own SizeChanged handler to the shared grid. When the strip is
            // narrower than 190 pixels, the label font drops from 9 to 8.
            grid.SizeChanged += (_, _) => { label.Text = name == "Progression" && grid.ActualWidth < 190 ? "Prog." : labels[name]; label.FontSize = grid.ActualWidth < 190 ? 8 : 9; };
            var tab = new RadioButton { Content = content, GroupName = "LiveNavigation", MinHeight = 42, Margin = new Thickness(0), Padding = new Thickness(2), Background = Brushes.Transparent, Foreground = Brush("#9DB1CF"), BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tips[name] };
            AutomationProperties.SetName(tab, tips[name]);
            var template = new FrameworkElementFactory(typeof(Border));
            template.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            // The template Border takes Background and BorderBrush from the templated RadioButton,
            // so the style setters and triggers below are what the user sees.
            template.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            template.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            template.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            template.AppendChild(presenter);
            tab.Template = new ControlTemplate(typeof(RadioButton)) { VisualTree = template };
            var style = new Style(typeof(RadioButton));
            var pointerOver = new Trigger { Property = IsMouseOverProperty, Value = true };
            pointerOver.Setters.Add(new Setter(ForegroundProperty, Brush("#FFFFFF")));
            style.Triggers.Add(pointerOver);
            var selected = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            selected.Setters.Add(new Setter(ForegroundProperty, Brush("#81CCBD")));
            selected.Setters.Add(new Setter(BorderBrushProperty, Brush("#81CCBD")));
            style.Triggers.Add(selected);
            var focused = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            focused.Setters.Add(new Setter(BorderBrushProperty, Brush("#81CCBD")));
            style.Triggers.Add(focused);
            // Local values set in the initializer take precedence over style setters and triggers,
            // so they are cleared here. Otherwise the hover, selected and focus triggers could
            // never recolor the tab.
            tab.ClearValue(BackgroundProperty);
            tab.ClearValue(ForegroundProperty);
            tab.ClearValue(BorderBrushProperty);
            style.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ForegroundProperty, Brush("#9DB1CF")));
            style.Setters.Add(new Setter(BorderBrushProperty, Brushes.Transparent));
            tab.Style = style;
            // syncingTabs is true while UpdateTabs sets IsChecked, so only a user click reaches
            // SelectTab. The activeTab check skips reselecting the tab that is already current.
            tab.Checked += (_, _) => { if (!syncingTabs && activeTab != name) SelectTab(name); };
            tabButtons[name] = tab;
            grid.Children.Add(tab);
        }
        // Checks the tab that matches the current activeTab before the strip is shown.
        UpdateTabs();
        return new Border { Background = Brushes.Transparent, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(0), Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Child = grid };
    }
    void UpdateTabs()
    {
        // Several view names fold onto the "Global" tab, and "Farm" maps to "Map". A result with
        // no matching key in tabButtons leaves every tab unchecked.
        var selected = activeTab is "DPS" or "Critiques" or "Timeline" or "Groupe" or "Analyse" ? "Global" : activeTab == "Combat" ? "Global" : activeTab is "Skills" or "Compétences" ? "Global" : activeTab == "Farm" ? "Map" : activeTab;
        syncingTabs = true;
        foreach (var (name, button) in tabButtons) button.IsChecked = name == selected;
        syncingTabs = false;
    }

    /// <summary>
    /// Builds a two-color horizontal gradient (angle 0) from color strings. Freezing makes the
    /// brush immutable, so it can be shared and reused without change tracking.
    /// </summary>
    static Brush HealthBrush(string start, string end) { var brush = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(start), (Color)ColorConverter.ConvertFromString(end), 0); brush.Freeze(); return brush; }

    /// <summary>
    /// Arranges the name, the value text and a popup button on one three-column row above a bar,
    /// and adds healthPanel to parent. healthText and healthPercent stay the same instances and are
    /// only rewritten by UpdateTargetHealth.
    /// </summary>
    void InstallTargetHealth(Panel parent)
    {
        var stack = new StackPanel();
        var main = new StackPanel { Margin = new Thickness(6, 2, 6, 2) };
        var line = new Grid();
        line.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        line.Children.Add(healthText);
        healthPercent.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(healthPercent, 1);
        line.Children.Add(healthPercent);
        // Opening the popup attaches the toolbar first, creating and showing it if it does not
        // exist yet.
        var popupButton = OverlayUi.Action("↗", () => { AttachToolbar().OpenModule("PV boss"); }, false);
        popupButton.ToolTip = "Afficher les PV de la cible dans une fenêtre indépendante";
        AutomationProperties.SetName(popupButton, "Ouvrir le popup des PV de la cible");
        popupButton.Padding = new Thickness(3, 0, 3, 0);
        popupButton.MinHeight = 16;
        popupButton.Height = 16;
        popupButton.Margin = new Thickness(5, 0, 0, 0);
        Grid.SetColumn(popupButton, 2);
        line.Children.Add(popupButton);
        main.Children.Add(line);
        healthSurface.Children.Add(new Border { Background = Brush("#171B21"), CornerRadius = new CornerRadius(4) });
        healthSurface.Children.Add(healthFill);
        main.Children.Add(healthSurface);
        stack.Children.Add(new Border { CornerRadius = new CornerRadius(9), Background = Brush("#2B252E"), BorderBrush = Brush("#62424F"), BorderThickness = new Thickness(0), Child = main });
        healthPanel.Children.Add(stack);
        // The clip uses the same 4-pixel corner radius as the dark backing Border, so the fill
        // never paints past the rounded corners. Both the clip and the fill width are recomputed
        // whenever the bar's size changes.
        healthSurface.SizeChanged += (_, _) => { healthSurface.Clip = new RectangleGeometry(new Rect(0, 0, healthSurface.ActualWidth, healthSurface.ActualHeight), 4, 4); ResizeHealthFill(); };
        parent.Children.Add(healthPanel);
    }

    internal bool TargetHealthVisible => healthPanel.Visibility == Visibility.Visible;
    /// <summary>
    /// Counts as rendered only once layout has given the panel at least 28 pixels of height and a
    /// non-zero width.
    /// </summary>
    internal bool TargetHealthRendered => healthPanel.ActualHeight >= 28 && healthPanel.ActualWidth > 0;
    internal double TargetHealthFillWidth => healthFill.Width;

    /// <summary>
    /// Fill width is the surface width times percent over 100. For example, 200 px at 37.5 % gives
    /// 75 px. With no percent, the bar shows empty when the current HP is exactly 0, and full
    /// otherwise, including when there is no snapshot. Math.Max keeps a negative percent from
    /// producing a negative width.
    /// </summary>
    void ResizeHealthFill() => healthFill.Width = Math.Max(0, healthSurface.ActualWidth * (displayedHealthPercent ?? (snapshot?.TargetHpCurrent == 0L ? 0 : 100)) / 100d);

    void UpdateTargetHealth()
    {
        // The panel is hidden on the PvP and Session tabs and shown on every other tab.
        healthPanel.Visibility = activeTab is "PvP" or "Session" ? Visibility.Collapsed : Visibility.Visible;
        var display = TargetHealthDisplay.From(snapshot);
        displayedHealthPercent = display.Percent;
        healthText.Text = snapshot is null ? "En attente d’une cible" : FrenchTargetNames.Display(snapshot.TargetName);
        // Falls back to a generic label when the display name resolves to empty or whitespace.
        if (string.IsNullOrWhiteSpace(healthText.Text)) healthText.Text = "Cible détectée";
        var kind = snapshot is null ? "" : MeterPreferences.Kind(snapshot);
        var kindLabel = kind == "Autre / inconnu" ? "Combat" : kind;
        var inactive = CombatActivity.Waiting(snapshot, DateTime.Now);
        // A hollow dot marks a completed or automatically paused combat, and a filled dot marks
        // one in progress. A completed state takes priority over the pause text.
        combatKind.Text = snapshot is null ? "○ En attente d’un combat" : (snapshot.State == SessionState.Completed || inactive ? "○ " : "● ") + kindLabel + " · " + (snapshot.State == SessionState.Completed ? "Terminé" : inactive ? "En pause automatique" : "En cours");
        var raw = snapshot?.TargetHpCurrent;
        // Three cases: with a percent, it shows "current / total · percent". With a negative or
        // missing HP, it shows a waiting text. With only a raw HP value, it shows that value and
        // says the maximum is unknown.
        healthPercent.Text = display.Percent is { } percent ? $"{MeterMath.DpsLabel(raw.GetValueOrDefault())} / {MeterMath.DpsLabel(snapshot!.TargetHpTotal)} · {percent:0.#} %" : raw is < 0 or null ? "PV en attente" : $"{MeterMath.DpsLabel(raw.Value)} PV · max. inconnu";
        var low = display.Percent is <= 25;
        // Without a computed percent, the bar is drawn at reduced opacity to mark it as an
        // indication only.
        healthFill.Opacity = display.Percent is null ? .65 : 1;
        // At 25 % or below the fill switches to the low-health brush. A null percent never counts
        // as low.
        healthFill.Background = low ? lowHealthBrush : normalHealthBrush;
        ResizeHealthFill();
        // The tooltip adds, in order: a note when no percent was computed, a note when the combat
        // is not confirmed as personal, and the time the HP data was received, or a no-estimate
        // notice when there is none.
        healthPanel.ToolTip = healthText.Text + " · " + display.Text + (display.Percent is null ? " · Bande indicative : aucun pourcentage calculé" : "") + (snapshot is { } observed && !TargetHealthDisplay.IsPersonalCombat(observed) ? " · Cible détectée : ton identité personnelle n’est pas encore confirmée" : "") + (snapshot?.TargetHpObservedAt is { } at ? $" · reçus à {at:HH:mm:ss}" : " · Aucune estimation à partir des dégâts.");
        AutomationProperties.SetName(healthPanel, combatKind.Text + " · " + healthText.Text + " · " + display.Text);
    }

    internal string ToolbarDuration => combatTimer.Text;
    internal OverlayToolbar AttachToolbar(bool show = true)
    {
        // Creates the toolbar at most once. Later calls return the same instance and ignore show.
        if (toolbar is not null) return toolbar;
        // The header is switched to the compact DPS layout before the toolbar is constructed.
        ConfigureToolbarDps();
        toolbar = new OverlayToolbar(this, preferences);
        toolbar.SetNetworkPing(networkPing.Text, networkPing.ToolTip, networkPing.Visibility == Visibility.Visible);
        // Closing this window only hides it unless the whole application is closing or the toolbar
        // is disposing. This keeps the overlay alive while the toolbar remains open.
        Closing += (_, e) => { if (!applicationClosing && !toolbar.Disposing) { e.Cancel = true; Hide(); } };
        Closed += (_, _) => toolbar.DisposeToolbar();
        if (show) toolbar.Show();
        return toolbar;
    }

    internal void UpdateAutomaticTargetHealth(bool live, bool gameVisible, DateTime now)
    {
        // Without a toolbar, one is created here only when the game is live and visible and the
        // popup policy reports the target health as active.
        if (toolbar is not null) toolbar.UpdateAutomaticHealth(snapshot, live, gameVisible, now);
        else if (live && gameVisible && TargetHealthPopupPolicy.Active(snapshot, now)) AttachToolbar().UpdateAutomaticHealth(snapshot, live, gameVisible, now);
    }

    internal void UpdateAutomaticPvp(bool live, bool gameVisible, DateTime now)
    {
        if (toolbar is not null) toolbar.UpdateAutomaticPvp(pvpSnapshot, live, gameVisible, now);
        else if (live && gameVisible && PvpPopupPolicy.Active(pvpSnapshot, now)) AttachToolbar().UpdateAutomaticPvp(pvpSnapshot, live, gameVisible, now);
    }

    internal void CloseApplication()
    {
        // The flag must be set before Close so the Closing handler added in AttachToolbar does not
        // cancel the close and hide the window instead.
        applicationClosing = true;
        toolbar?.DisposeToolbar();
        Close();
    }
    /// <summary>
    /// Dialogs are owned by the visible toolbar if there is one, otherwise by this window if it is
    /// visible, otherwise by no window.
    /// </summary>
    internal Window? SettingsOwner => toolbar?.IsVisible == true ? toolbar : IsVisible ? this : null;
    internal bool ToolbarPaused => capturePaused;
    internal bool SimpleDpsPanel { get; private set; }
    internal void UseCompactPvpHeader() => ConfigureToolbarDps("PvP");
    internal void AttachPopupDock(SettingsWindow popup) => toolbar?.RegisterPopup(popup, "Paramètres");

    /// <summary>
    /// Rebuilds panelHeader from scratch. The close button, the timer and, for the DPS caption
    /// only, the reset and pause buttons are added in that order with right docking. The draggable
    /// caption is added last.
    /// </summary>
    void ConfigureToolbarDps(string captionText = "DPS")
    {
        SimpleDpsPanel = true;
        FooterNavigation.Visibility = Visibility.Collapsed;
        FooterEventCounter.Visibility = Visibility.Collapsed;
        if (FooterNavigation.Parent is FrameworkElement footer) footer.Visibility = Visibility.Collapsed;
        panelHeader.Children.Clear();
        // A WPF element can have only one parent, so combatTimer is detached from its current
        // panel before it is added to the header.
        if (combatTimer.Parent is Panel oldParent) oldParent.Children.Remove(combatTimer);
        var close = SmallButton("×", "Masquer le DPS · garder la barre et la capture", Hide);
        DockPanel.SetDock(close, Dock.Right);
        panelHeader.Children.Add(close);
        DockPanel.SetDock(combatTimer, Dock.Right);
        combatTimer.Margin = new Thickness(4, 0, 6, 0);
        panelHeader.Children.Add(combatTimer);
        if (captionText == "DPS")
        {
            DockPanel.SetDock(resetButton, Dock.Right);
            panelHeader.Children.Add(resetButton);
            DockPanel.SetDock(pauseButton, Dock.Right);
            panelHeader.Children.Add(pauseButton);
            AttachResurrectionCounter();
        }
        var caption = new TextBlock { Text = captionText == "DPS" ? "DPS METER" : "PVP TRACKER", FontSize = 12, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeAll };
        EnableFreeDrag(caption);
        panelHeader.Children.Add(caption);
        // The header's height changed, so the combat area is refitted to the players currently
        // shown.
        FitCombatHeight(displayedPlayers);
    }

    internal void SetGameData(LiveGameData data) { toolbar?.UpdateGameData(data); UpdateResurrectionCounter(data); }
    internal void SetGroup(LiveGroup? group, string source, bool paused) => toolbar?.SetGroup(group, source, paused);
    internal void RefreshRadarProgress() => toolbar?.RefreshRadarProgress();
    internal void SetRadar(RadarFrame frame, string source, bool paused) => toolbar?.SetRadar(frame, source, paused);
    internal void ShowToolbar() => toolbar?.Show();
    public event Action<int>? TrainingDurationRequested;
    internal void FitDpsContent() => FitCombatHeight(displayedPlayers);
    /// <summary>
    /// Locking also removes the resize grip, so the window can neither be moved nor resized.
    /// </summary>
    internal void ToolbarLock(bool locked) { positionLocked = locked; ResizeMode = locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip; }
    internal void ToolbarQuit() => QuitRequested?.Invoke();
    internal void ToolbarSettings() => SettingsRequested?.Invoke();
    internal void ToolbarPause() => PauseRequested?.Invoke();
    internal void ToolbarReset() => ResetRequested?.Invoke();
    internal void ToolbarPersist(MeterPreferences value) { preferences = value; PositionSaved?.Invoke(value); }
    /// <summary>
    /// Only the "Session" key yields a view. Any other key returns null.
    /// </summary>
    internal FrameworkElement? TakeToolbarView(string key) => key == "Session" ? sessionView : null;
    internal void CopyToolbarPvp(OverlayWindow target) => target.SetPvpSnapshot(pvpSnapshot);
    internal void ToolbarNotice(string title, string message) => notifications.Push(title, message, "#EBCB80", preferences.EventSound, preferences.EventVolume, null, "Ouvrir");
    /// <summary>
    /// The event date is converted to local time before formatting. Unlike ToolbarNotice, this
    /// notification plays no sound and carries an action that opens the event.
    /// </summary>
    internal void GuildNotification(GuildEventNotice entry, Action open)
        => notifications.Push("Nouvel événement de guilde", entry.Name + "\n" + entry.Date.ToLocalTime().ToString("dd/MM à HH:mm"), "#D8ADFF", false, 25, open, "Voir et s’inscrire");

    /// <summary>
    /// The count and callback are dropped when no toolbar has been attached yet.
    /// </summary>
    internal void SetGuildNotifications(int count, Action? open)
    {
        if (toolbar is not null)
        {
            toolbar.GuildEventsRequested = open;
            toolbar.SetGuildNotifications(count);
        }
    }

    internal void OpenHome() => toolbar?.OpenModule("Accueil");
}
