using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>
/// A floating side panel of the main window: the performance comparison of a player against the
/// same target in earlier combats, or the saved guild roster. Its place is kept in
/// &lt;root&gt;/&lt;layout id&gt;.json.
/// </summary>
internal sealed class CompanionOverlay : Window
{
    private readonly StackPanel body = new();

    internal CompanionOverlay(string title, string layoutId, MeterPreferences preferences, string? root)
    {
        Title = "AionLive · " + title;
        Icon = UiAssets.Brand;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ShowInTaskbar = false; Topmost = preferences.AlwaysOnTop; ResizeMode = ResizeMode.CanResizeWithGrip;
        MinWidth = 280; MinHeight = 180;
        var file = Path.Combine(root ?? Regions.Root, layoutId + ".json");
        WidgetLayout? layout = null;
        try { if (File.Exists(file)) layout = JsonSerializer.Deserialize<WidgetLayout>(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        Width = layout?.Width ?? 360; Height = layout?.Height ?? 320;
        if (layout?.Left is { } left && layout.Top is { } top) { Left = left; Top = top; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var close = OverlayUi.Action("×", Close);
        close.ToolTip = "Fermer";
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var heading = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeAll };
        header.Children.Add(heading);
        // The place is saved after a move and on closing; a failed save only loses the place.
        void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, JsonSerializer.Serialize(new WidgetLayout { Width = Width, Height = Height, Left = Left, Top = Top }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        OverlayWidget.Drag(this, heading, () => preferences.PositionLocked, Save);
        Closing += (_, _) => Save();
        var content = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);
        content.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = new Border { Child = content, Padding = new Thickness(12), CornerRadius = new CornerRadius(12), Background = LiveGlass.Surface() };
        LiveGlass.Configure(this, true);
        LiveGlass.SetOpacity(this, preferences.Opacity);
    }

    /// <summary>
    /// The selected row (the user's own when none is selected) in the current combat against its
    /// average over the last comparable combats (PerformanceMath.Baseline).
    /// </summary>
    internal void Performance(HistorySessionSnapshot? current, MeterRow? selected, List<HistorySessionSnapshot> history, string region, bool demo)
    {
        body.Children.Clear();
        var player = current is null ? null : selected ?? MeterMath.Players(current).FirstOrDefault(p => p.IsUser);
        if (current is null || player is null) { body.Children.Add(OverlayUi.Label("Choisis un combat et un joueur pour comparer ses performances.")); return; }
        var samples = PerformanceMath.Baseline(history, current, player);
        var lines = new StackPanel();
        lines.Children.Add(OverlayUi.Label($"{player.DisplayName} · {FrenchTargetNames.Display(current.TargetName)}{(demo ? " · démonstration" : "")} · {region}"));
        lines.Children.Add(new TextBlock { Text = $"{OverlayWindow.CombatValue(player.Dps)} DPS", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        if (samples.Count == 0) lines.Children.Add(OverlayUi.Label("Aucun combat précédent comparable sur cette cible."));
        else
        {
            var average = samples.Average(s => s.Dps);
            var change = average > 0 ? $" · {(player.Dps / average - 1) * 100:+0.0;-0.0;0.0} %" : "";
            lines.Children.Add(OverlayUi.Label($"Moyenne des {samples.Count} combat(s) précédent(s) : {OverlayWindow.CombatValue(average)} DPS{change}"));
            foreach (var sample in samples)
                lines.Children.Add(OverlayUi.Label($"{sample.Date.ToLocalTime():dd/MM HH:mm} · {OverlayWindow.CombatValue(sample.Dps)} DPS"));
        }
        body.Children.Add(OverlayUi.Card(lines));
    }

    /// <summary>The saved roster: its groups with their members, then the reserve.</summary>
    internal void Roster(RosterCopy? roster)
    {
        body.Children.Clear();
        if (roster is null) { body.Children.Add(OverlayUi.Label("Aucun roster enregistré. Importe-le depuis Obronex.")); return; }
        body.Children.Add(OverlayUi.Label($"{roster.Name} · exporté le {roster.ExportedAt.ToLocalTime():dd/MM/yyyy HH:mm}"));
        foreach (var (title, slots) in roster.Groups.Select(g => ($"Groupe {g.Number}", g.Slots)).Append(("Réserve", roster.Reserve)))
        {
            if (slots.Count == 0) continue;
            var group = new StackPanel();
            group.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 4) });
            foreach (var slot in slots)
                group.Children.Add(OverlayUi.Label($"{slot.Name} · {slot.ClassName} · {slot.Role}"));
            var card = OverlayUi.Card(group);
            card.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(card);
        }
    }
}
