/*
 * Shows remaining dashes and flight level as a WPF panel: a large dash count over the maximum, a
 * row of gold segments filled in proportion to stamina, a flight progress bar and a status line.
 * The constructor builds the fixed layout once and then calls Update, which owners call again with
 * each new reading. Update rebuilds the segment row only when the maximum changes, and returns
 * early when the reading and its explanation equal those of the previous call. StaminaRatio and
 * HasActiveReading expose the last accepted reading to other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
namespace Obronex.Meter;

/// <summary>
/// Vue d'endurance au design de la cible : grand compteur d'esquives en titre + 24 cartouches à
/// remplissage doré. Aucun pourcentage, aucun compteur de stamina brute : le joueur lit directement
/// « quelles esquives me restent ».
/// </summary>
internal sealed class EnduranceView : StackPanel
{
    /// <summary>
    /// Stamina below DashMinimum gives no dash, reaching it gives one, and each further DashCost
    /// adds one more.
    /// </summary>
    internal const long DashCost = 10_000, DashMinimum = 30_000;
    private readonly TextBlock count, total, status;
    private readonly UniformGrid segments;
    private readonly List<ColumnDefinition> fills = [];
    internal readonly ProgressBar FlightBar;
    /// <summary>
    /// Last reading accepted by Update; together with previousState it lets repeated calls with the
    /// same input return early.
    /// </summary>
    private LiveVitals? previous;
    /// <summary>
    /// Starts empty so the first Update, whose explanation is non-empty for source "WAIT", is never
    /// skipped.
    /// </summary>
    private string previousState = "";
    internal double? StaminaRatio { get; private set; }
    internal bool HasActiveReading { get; private set; }
    internal EnduranceView()
    {
        count = new TextBlock { FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        total = new TextBlock { FontSize = 12, Foreground = OverlayUi.Color("#EEE1BA"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(2,0,4,3) };
        status = new TextBlock { FontSize = 10, Foreground = OverlayUi.Color("#B6C8D8"), Margin = new Thickness(8,3,8,0), TextTrimming = TextTrimming.CharacterEllipsis };
        segments = new UniformGrid { Rows = 1, Height = 6, Margin = new Thickness(0,3,0,0) };
        FlightBar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 5, BorderThickness = new Thickness(0), Foreground = OverlayUi.Color("#6DE1F4"), Background = OverlayUi.Color("#233B4B"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8,0,8,0) };
        var blockPanel = new StackPanel { Margin = new Thickness(6,0,6,2) };
        var header = new DockPanel();
        var label = new TextBlock { Text = "Endurance", Foreground = OverlayUi.Color("#F5C85A"), FontSize = 10, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Right);
        header.Children.Add(label);
        var reading = new StackPanel { Orientation = Orientation.Horizontal };
        reading.Children.Add(new TextBlock { Text = "ϟ", Foreground = OverlayUi.Color("#FFD65A"), FontSize = 19, Margin = new Thickness(0,0,8,0) });
        reading.Children.Add(count);
        reading.Children.Add(total);
        reading.Children.Add(new TextBlock { Text = "esquives", FontSize = 10, Foreground = OverlayUi.Color("#D8CFB5"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0,0,0,4) });
        header.Children.Add(reading);
        blockPanel.Children.Add(header);
        blockPanel.Children.Add(segments);
        base.Children.Add(new Border { Child = blockPanel, CornerRadius = new CornerRadius(10), Background = Brushes.Transparent, BorderThickness = new Thickness(0), ToolTip = "Esquives estimées selon le coût standard observé. Certains effets peuvent modifier ce coût." });
        var flight = new Grid { Margin = new Thickness(8,3,8,3) };
        // Columns are a fixed 17-pixel icon, a label sized to its content, a bar taking the
        // remaining width and a value sized to its content.
        foreach (var width in new[] { new GridLength(17), GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) flight.ColumnDefinitions.Add(new() { Width = width });
        var icon = new Path { Data = Geometry.Parse("M1,10 C4,2 10,1 12,1 L9,5 L13,5 L7,9 L3,10 Z"), Stroke = OverlayUi.Color("#83E1F6"), StrokeThickness = 1.2, Width = 13, Height = 12, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        flight.Children.Add(icon);
        var flightLabel = new TextBlock { Text = "Vol", FontSize = 11, Foreground = OverlayUi.Color("#C0D8E6"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(flightLabel, 1);
        flight.Children.Add(flightLabel);
        Grid.SetColumn(FlightBar, 2);
        flight.Children.Add(FlightBar);
        // flightValue comes from a field initializer, so it already exists here even though it is
        // declared below the constructor.
        Grid.SetColumn(flightValue, 3);
        flight.Children.Add(flightValue);
        base.Children.Add(new Border { Child = flight, CornerRadius = new CornerRadius(8), Margin = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) });
        base.Children.Add(status);
        // With no reading and source "WAIT", this shows "—" and "/—", nine empty segments, an
        // empty flight bar and the message asking for local capture.
        Update(null, "WAIT", false, 0);
    }
    private readonly TextBlock flightValue = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, MinWidth = 34, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Returns null when no value is known. Example: 45 000 gives (45 000 − 30 000) / 10 000 = 1 by
    /// integer division, plus 1, so 2 dashes; 29 999 gives 0; the result is capped at 1000.
    /// </summary>
    internal static int? Dashes(long? value) => value is { } stamina ? stamina < DashMinimum ? 0 : (int)Math.Min(1000, (value.Value - DashMinimum) / DashCost + 1) : null;
    /// <summary>
    /// Rebuilds only when the count changes, clearing fills and segments.Children together so
    /// fills[i] always belongs to the i-th segment. Each segment is a two-column grid with the gold
    /// bar in the first column, and Update sets both widths as stars to show a partial fill.
    /// </summary>
    private void ResizeSegments(int count)
    {
        if (fills.Count == count) return;
        fills.Clear();
        segments.Children.Clear();
        segments.Columns = count;
        for (var index = 0; index < count; index++)
        {
            var grid = new Grid();
            var fill = new ColumnDefinition();
            grid.ColumnDefinitions.Add(fill);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(1.5), Background = new LinearGradientBrush(Color.FromRgb(255,219,92), Color.FromRgb(224,158,31), 90) });
            fills.Add(fill);
            segments.Children.Add(new Border { Child = grid, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(1,0,1,0), Background = OverlayUi.Color("#574523") });
        }
    }
    internal void Update(LiveVitals? value, string source, bool paused, int local)
    {
        // A reading counts only when Matches accepts it for this source, pause state and local
        // value; otherwise it is treated as absent.
        var active = value?.Matches(source, paused, local) == true ? value : null;
        // Order matters: a pause wins over a non-local source, which wins over a missing
        // character, then over a reading whose StaminaAt is not positive.
        var explanation = paused ? "Capture en pause" : source != "LOCAL" ? "Capture locale nécessaire" : active is null ? "Personnage en attente" : active.StaminaAt <= 0 ? "Valeur en attente" : "";
        // When the accepted reading and the explanation equal those of the last call, nothing on
        // screen would change, so the method returns.
        if (previous == active && previousState == explanation) return;
        previous = active; previousState = explanation; HasActiveReading = active is not null;
        // Stamina counts only when StaminaAt is positive; otherwise the count, total and ratio
        // fall back to empty values.
        var stamina = active?.StaminaAt > 0 ? active.Stamina : null;
        StaminaRatio = LiveVitals.Ratio(stamina, active?.StaminaMax);
        var dashes = Dashes(stamina); var maxDashes = Dashes(active?.StaminaMax);
        count.Text = dashes?.ToString() ?? "—"; total.Text = "/" + (maxDashes?.ToString() ?? "—");
        status.Text = explanation; status.Visibility = string.IsNullOrEmpty(explanation) ? Visibility.Collapsed : Visibility.Visible;
        // Without a known maximum nine segments are shown; the count is always kept between 1 and
        // 24.
        var size = Math.Clamp(maxDashes ?? 9, 1, 24); ResizeSegments(size);
        // Example: stamina 45 000 with a maximum of 70 000 gives 5 maximum dashes, so (45 000 − 20
        // 000) / 10 000 / 5 = 0.5. When maxDashes is null or zero the ratio from LiveVitals is
        // used instead, and with no ratio the row stays empty.
        var ratio = StaminaRatio is { } staminaRatio ? maxDashes is > 0 ? Math.Clamp((stamina!.Value - 20_000) / 10_000.0 / maxDashes.Value, 0, 1) : staminaRatio : 0;
        // Continuing the example with 5 segments, ratio × size is 2.5: segments 0 and 1 are full,
        // segment 2 is half filled, segments 3 and 4 are empty.
        for (var index = 0; index < size; index++) { var fill = Math.Clamp(ratio * size - index, 0, 1); fills[index].Width = new GridLength(fill, GridUnitType.Star); ((Grid)((Border)segments.Children[index]).Child).ColumnDefinitions[1].Width = new GridLength(1 - fill, GridUnitType.Star); }
        // Flight counts only when FlightAt is positive.
        var flight = active?.FlightAt > 0 ? active.Flight : null; var flightRatio = LiveVitals.Ratio(flight, active?.FlightMax);
        // A ratio of 0.999 or more reads "Plein", a lower one is shown as a whole percentage, and
        // no ratio shows "—" with an empty bar.
        FlightBar.Value = flightRatio ?? 0; flightValue.Text = flightRatio is { } filled ? filled >= .999 ? "Plein" : filled.ToString("P0") : "—";
    }
}
