/*
 * Draws a guild member's recorded progress as two small line charts, and supplies a template that
 * shows a role as a colored icon. The sparkline redraws whenever its DataContext changes. It reads
 * a MemberRow's History and places every point by elapsed days on a shared x axis. Each series
 * gets its own 8-pixel band, scaled to that series' minimum and maximum. The glyph class is the
 * value converter for its own template: it binds both the Path's geometry and its fill to the same
 * Id, and the converter parameter picks which one is returned.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Obronex.Meter;

/// <summary>Low-contrast evolution lines: gold GS and blue CP, both within their own ranges.</summary>
public sealed class GuildMemberSparkline : FrameworkElement
{
    public GuildMemberSparkline()
    {
        // Rendering depends only on DataContext, so a new row must force OnRender to run again.
        DataContextChanged += (_, _) => InvalidateVisual();
        ToolTip = "Évolution réelle · Gear Score (or), puissance (bleu). Clique sur le membre pour le détail.";
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (DataContext is not GuildWorkspaceView.MemberRow row) return;
        // Only points with a parseable day are plotted, the last 90 in day order.
        var values = (row.History ?? Array.Empty<CharacterProgressPoint>())
            .Where(p => DateTime.TryParse(p.Day, System.Globalization.CultureInfo.InvariantCulture, out _))
            .OrderBy(p => p.Day).TakeLast(90).ToArray();
        if (values.Length == 0) return;
        DateTime first = DateTime.Parse(values[0].Day, System.Globalization.CultureInfo.InvariantCulture);
        // The span in days between the first and last plotted point is floored at 1, so a single
        // point, or points all on one day, can't divide by zero; such points all sit at x=3.
        double days = Math.Max(1, (DateTime.Parse(values[^1].Day, System.Globalization.CultureInfo.InvariantCulture) - first).TotalDays);
        // Each tuple holds a color, a vertical offset and a value selector: gold gear score in the
        // top band, blue combat power 13 pixels lower.
        foreach (var series in new[] { ("#EBCF8C", 0d, new Func<CharacterProgressPoint,double?>(p=>p.GearScore)), ("#8AAEE8", 13d, new Func<CharacterProgressPoint,double?>(p=>p.CombatPower)) })
        {
            var raw = values.Select(series.Item3).Where(n => n is { } v && double.IsFinite(v) && v >= 0).Select(n=>n!.Value).ToArray();
            if (raw.Length == 0) continue;
            // The scale uses only valid values; flooring the range at 1 keeps a flat series from
            // dividing by zero and puts it on its band's bottom edge.
            double low=raw.Min(), range=Math.Max(1, raw.Max()-low);
            var pen = new Pen(OverlayUi.Color(series.Item1), 1.4); Point? previous = null;
            foreach (var p in values)
            {
                double? value=series.Item3(p);
                // A missing, infinite or negative value clears previous, so the line breaks at
                // that point instead of bridging the gap.
                if (value is not { } n || !double.IsFinite(n) || n < 0) {previous=null;continue;}
                // x spreads elapsed days across the width, less a 3-pixel margin on each side; for
                // example, with width 106, a point 45 days into a 90-day span lands at
                // 3+100*0.5=53. y runs from offset+10 at the series minimum to offset+2 at its
                // maximum; for gold values from 100 to 200, a value of 150 gives y=6.
                var point = new Point(3 + Math.Max(1,ActualWidth-6)*(DateTime.Parse(p.Day,System.Globalization.CultureInfo.InvariantCulture)-first).TotalDays/days, series.Item2+10-8*(n-low)/range);
                // The segment from the previous point is drawn first, then a dot, so even an
                // isolated point stays visible.
                if (previous is {} from) dc.DrawLine(pen, from, point); dc.DrawEllipse(pen.Brush,null,point,1.8,1.8);
                previous=point;
            }
        }
    }
}

/// <summary>Path + color template for the guild role.</summary>
internal sealed class GuildRoleGlyph : System.Windows.Data.IValueConverter
{
    /// <summary>
    /// This field must stay above Template, because static initializers run in textual order and
    /// CreateTemplate would otherwise bind a null converter.
    /// </summary>
    private static readonly GuildRoleGlyph converter = new();
    internal static readonly DataTemplate Template = CreateTemplate();

    private static DataTemplate CreateTemplate()
    {
        var path = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        path.SetValue(FrameworkElement.WidthProperty, 18d);
        path.SetValue(FrameworkElement.HeightProperty, 18d);
        path.SetValue(System.Windows.Shapes.Shape.StretchProperty, System.Windows.Media.Stretch.Uniform);
        // Both bindings read Id; the "color" parameter makes Convert return a color instead of a
        // geometry.
        path.SetBinding(System.Windows.Shapes.Path.DataProperty, new System.Windows.Data.Binding("Id") { Converter = converter });
        path.SetBinding(System.Windows.Shapes.Shape.FillProperty, new System.Windows.Data.Binding("Id") { Converter = converter, ConverterParameter = "color" });
        return new() { VisualTree = path };
    }
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        string id = value?.ToString() ?? "";
        // Any id other than tank, support or heal, null included, falls to the default color and
        // path.
        if (parameter?.ToString() == "color") return OverlayUi.Color(id switch {
            "tank" => "#85BDFF", "support" => "#E9C86E", "heal" => "#82D5A5", _ => "#B9CDFF" });
        string data = id switch {
            "tank" => "M12 2 L21 6 V12 C21 18 16 21 12 23 C8 21 3 18 3 12 V6 Z",
            "support" => "M12 2 L15 9 L22 12 L15 15 L12 22 L9 15 L2 12 L9 9 Z",
            "heal" => "M12 22 L3 13 C-3 5 7 -1 12 6 C17 -1 27 5 21 13 Z",
            _ => "M4 2 L8 4 L18 14 L15 17 L5 7 Z M13 18 L18 13 L20 15 L15 20 Z M17 18 L21 22 L23 20 L19 16 Z M20 2 L16 4 L6 14 L9 17 L19 7 Z M11 18 L6 13 L4 15 L9 20 Z M7 18 L3 22 L1 20 L5 16 Z"
        };
        // F1 selects the nonzero fill rule for the parsed path.
        return Geometry.Parse("F1 " + data);
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => System.Windows.Data.Binding.DoNothing;
}
