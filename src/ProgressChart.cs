/*
 * Turns dated character readings into small line charts, one per metric, and lays them out in a
 * wrap panel. ProgressCharts.Character projects each history entry onto a metric and hands the
 * dated values to a ProgressChart. The chart keeps at most the 90 latest points and draws itself
 * in OnRender. Entries with no value stay in the series as gaps: they break the plotted line and
 * show as unrecorded in the hover tooltip, while scaling and labels use only real values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Obronex.Meter;

internal sealed record CharacterProgressPoint(string Day, double? GearScore, double? CombatPower, int? Level, long? ObservedAt = null);

internal sealed record ProgressPoint(DateTime Day, double? Value);

internal sealed class ProgressChart : FrameworkElement
{
    private readonly string title;
    private readonly ProgressPoint[] points;
    private readonly Brush accent;
    internal ProgressChart(string title, IEnumerable<ProgressPoint> source, string color)
    {
        this.title = title;
        // Non-finite values are dropped but nulls are kept as gaps; sorting before TakeLast(90)
        // makes the kept points the 90 latest days.
        points = source.Where(p => p.Value == null || double.IsFinite(p.Value.Value)).OrderBy(p => p.Day).TakeLast(90).ToArray();
        accent = OverlayUi.Color(color);
        Height = 174; MinWidth = 230; Margin = new Thickness(0, 3, 0, 8);
        MouseMove += Inspect;
    }
    private void Inspect(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (points.Length is 0) return;
        var position = e.GetPosition(this);
        // The plot area starts 48 px in and leaves 20 px on the right, matching Map in OnRender;
        // at width 280 a pointer at x 154 gives ratio (154 - 48) / 212 = 0.5.
        var ratio = Math.Clamp((position.X - 48) / Math.Max(1, ActualWidth - 68), 0, 1);
        // Like Map, the span runs from the first to the last real reading; a series with none
        // falls back to every point.
        var drawn = points.Any(p => p.Value is not null) ? points.Where(p => p.Value is not null).ToArray() : points;
        var start = drawn[0].Day;
        var day = start.AddDays((drawn[^1].Day - drawn[0].Day).TotalDays * ratio);
        // The search runs over all points, gaps included, so hovering a gap reports it as not
        // recorded.
        var nearest = points.MinBy(p => Math.Abs((p.Day - day).TotalDays));
        ToolTip = nearest is null ? null : $"{title} · {nearest.Day:dd/MM/yyyy} : {nearest.Value?.ToString("#,0.###") ?? "non relevé"}";
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Width is held at 230 or more, so the plot and label offsets below stay positive.
        var width = Math.Max(230, ActualWidth);
        var muted = OverlayUi.Color("#A9BEDD");
        var text = OverlayUi.Color("#EDF3FF");
        dc.DrawRoundedRectangle(OverlayUi.Color("#192638"), null, new Rect(0, 0, width, Height), 10, 10);
        Text(title, 12, 9, 12, text, width - 24);
        var real = points.Where(p => p.Value is not null).ToArray();
        if (real.Length is 0)
        {
            Text("Le suivi commence au premier relevé réel.", 12, 54, 11, muted, width - 24); return;
        }
        Text(real[^1].Value!.Value.ToString("#,0.###"), 12, 31, 18, accent, width - 24);
        var first = real[0].Day; var last = real[^1].Day;
        // Span and range are floored at 1 so a single reading or a flat series never divides by
        // zero; a flat series then sits on the lowest line, y 139.
        var span = Math.Max(1, (last - first).TotalDays);
        var min = real.Min(p => p.Value!.Value); var max = real.Max(p => p.Value!.Value); var range = Math.Max(1, max - min);
        Text(max.ToString("#,0.###"), 8, 79, 9, muted, 38);
        Text(min.ToString("#,0.###"), 8, 130, 9, muted, 38);
        dc.DrawLine(new Pen(OverlayUi.Color("#344760"), 1), new Point(48, 142), new Point(width - 16, 142));
        Point? previous = null;
        foreach (var point in points)
        {
            // A missing value resets previous, so the line breaks at a gap instead of bridging it.
            if (point.Value is not double value) { previous = null; continue; }
            var position = new Point(Map(point.Day), Y(value));
            if (previous is Point p) dc.DrawLine(new Pen(accent, 2), p, position);
            dc.DrawEllipse(accent, null, position, 3, 3);
            previous = position;
        }
        Text(first.ToString("dd/MM"), 48, 150, 9, muted, 900); Text(last.ToString("dd/MM"), Math.Max(82, width - 54), 150, 9, muted, 900);
        if (real.Length == 1) Text("Premier relevé · historique en cours", 12, 57, 10, muted, width - 24);
        else
        {
            // Delta compares the first and latest real readings, not neighbouring ones; a negative
            // delta already gets its minus sign from formatting, so only a plus is added.
            var delta = real[^1].Value!.Value - real[0].Value!.Value;
            Text($"{(delta >= 0 ? "+" : "")}{delta.ToString("#,0.###")} depuis le {first:dd/MM}", 12, 57, 10, muted, width - 24);
        }
        // Days map linearly from the first real reading at x 48 to the last at width - 20; with
        // width 280 and a 10-day span, day 5 gives 48 + 212 * 5 / 10 = 154.
        double Map(DateTime day) => 48 + (width - 68) * (day - first).TotalDays / span;
        // Values rise from y 139 at the minimum to y 86 at the maximum, 53 px higher.
        double Y(double value) => 139 - (value - min) / range * 53;
        void Text(string value, double x, double y, int size, Brush brush, double max = 900)
        {
            // Each label is one line, cut with an ellipsis at its max width and scaled by the
            // element's DPI.
            var formatted = new FormattedText(value, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, max), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            dc.DrawText(formatted, new Point(x, y));
        }
    }
}

internal static class ProgressCharts
{
    internal static FrameworkElement Character(CharacterProgressPoint[] history)
    {
        var root = new System.Windows.Controls.StackPanel();
        root.Children.Add(OverlayUi.Heading("Évolution du personnage", "Relevés réels · aucun historique estimé. Survole un point pour sa date et sa valeur."));
        // A null history gives three charts with no points, each showing the waiting message.
        var values = history ?? [];
        var panel = new System.Windows.Controls.WrapPanel();
        (string Title, string Color, Func<CharacterProgressPoint, double?> Select)[] metrics =
        [
            ("Gear score", "#EBCF8C", p => p.GearScore),
            ("Puissance de combat", "#8AAEE8", p => p.CombatPower),
            ("Niveau", "#70D6B0", p => p.Level is null ? null : p.Level.Value)
        ];
        // Each metric gets its own chart built from the same history, only the selected value
        // differing.
        for (var row = 0; row < metrics.Length; row++)
        {
            var metric = metrics[row];
            // TryParse and Parse both use the invariant culture, so a day that passes the filter
            // parses to the same date.
            panel.Children.Add(new ProgressChart(metric.Title, values.Where(p => DateTime.TryParse(p.Day, System.Globalization.CultureInfo.InvariantCulture, out _)).Select(p => new ProgressPoint(DateTime.Parse(p.Day, System.Globalization.CultureInfo.InvariantCulture), metric.Select(p))), metric.Color) { Width = 280, Margin = new Thickness(0, 3, 9, 8) });
        }
        root.Children.Add(panel);
        return root;
    }
}
