using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obronex.Meter;

/// <summary>
/// The route on the world map: each step is a map point with its category icon, joined in order,
/// the current step ringed and kept in view. The map fills the square that fits the view at zoom
/// 1; points are in world coordinates within ±extent, the largest coordinate of the route plus a
/// tenth. The wheel zooms, the cursor names the point under it.
/// </summary>
internal sealed class WorldMapView : Border
{
    private readonly Canvas viewport = new() { ClipToBounds = true };
    private readonly Canvas map = new();
    private readonly MapPointLayer points = new();
    private readonly Polyline path = new() { StrokeThickness = 2, StrokeDashArray = [3, 2] };
    private readonly Ellipse marker = new() { Width = 30, Height = 30, StrokeThickness = 2 };
    private MapPoint[] steps = [];
    private double extent = 1;
    private int step;

    internal double ZoomFactor { get; private set; } = 1;

    internal WorldMapView()
    {
        Background = OverlayUi.Color("#0E1726");
        CornerRadius = new CornerRadius(8);
        MinHeight = 220;
        path.Stroke = OverlayUi.Color("#8AAEE8");
        marker.Stroke = OverlayUi.Color("#E4CE98");
        map.Children.Add(path);
        map.Children.Add(points);
        map.Children.Add(marker);
        viewport.Children.Add(map);
        Child = viewport;
        SizeChanged += (_, _) => Arrange();
        MouseWheel += (_, e) => { ZoomBy(e.Delta > 0 ? 1.25 : 0.8); e.Handled = true; };
        MouseMove += (_, e) => ToolTip = points.Near(e.GetPosition(points));
    }

    internal void SetRoute(LiveRoute route, int step)
    {
        steps = route.Points.Select(p => new MapPoint(p.X, p.Y, p.Name, Category(p.Entity?.Type))).ToArray();
        extent = Math.Max(1, steps.Select(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))).DefaultIfEmpty(0).Max() * 1.1);
        this.step = Math.Clamp(step, 0, Math.Max(0, steps.Length - 1));
        points.Set(steps, extent);
        Arrange();
    }

    /// <summary>Zoom stays between 1 (the whole map) and 8.</summary>
    internal void ZoomBy(double factor)
    {
        if (!double.IsFinite(factor) || factor <= 0) return;
        ZoomFactor = Math.Clamp(ZoomFactor * factor, 1, 8);
        Arrange();
    }

    /// <summary>Route entities that have a map category keep its icon; the others show as places.</summary>
    private static string Category(string? type) => type switch
    {
        "npcs" => "monster",
        "pets" => "companion",
        "dungeons" => "instance",
        "quests" => "district-quest",
        _ => "",
    };

    private void Arrange()
    {
        var width = viewport.ActualWidth;
        var height = viewport.ActualHeight;
        if (width <= 0 || height <= 0) return;
        var size = Math.Min(width, height) * ZoomFactor;
        map.Width = map.Height = points.Width = points.Height = size;
        Point Screen(MapPoint p) => new((0.5 + p.X / (2 * extent)) * size, (0.5 - p.Y / (2 * extent)) * size);
        path.Points = new PointCollection(steps.Select(Screen));
        // The current step is centred when the map is larger than the view, without showing past
        // the map's edges.
        var focus = steps.Length > 0 ? Screen(steps[step]) : new Point(size / 2, size / 2);
        double Offset(double view, double at) => size <= view ? (view - size) / 2 : Math.Clamp(view / 2 - at, view - size, 0);
        var left = Offset(width, focus.X);
        var top = Offset(height, focus.Y);
        Canvas.SetLeft(map, left);
        Canvas.SetTop(map, top);
        marker.Visibility = steps.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Canvas.SetLeft(marker, focus.X - marker.Width / 2);
        Canvas.SetTop(marker, focus.Y - marker.Height / 2);
        points.SetViewport(new Rect(-left, -top, width, height));
    }
}
