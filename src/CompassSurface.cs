using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Obronex.Meter;

namespace AionPetRadar;

/// <summary>
/// The compass strip: an arrow turned toward the target, then the monster and its distance. The
/// arrow shows only when the camera direction is known; otherwise a ring stands in for it.
/// </summary>
internal sealed class CompassSurface : FrameworkElement
{
    private PetCompassBearing? bearing;
    private bool compact;
    private bool controls;

    internal void SetCompass(PetCompassBearing? value, bool compact)
    {
        bearing = value;
        this.compact = compact;
        InvalidateVisual();
    }

    /// <summary>While the − and ⚙ buttons show, the text stops short of them.</summary>
    internal void SetCompassControls(bool visible)
    {
        controls = visible;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        dc.DrawRoundedRectangle(OverlayUi.Color("#D9121D2F"), new Pen(OverlayUi.Color("#5A7394"), 1), new Rect(.5, .5, width - 1, height - 1), 9, 9);
        var center = new Point(height / 2 + 2, height / 2);
        var radius = height * .32;
        var gold = OverlayUi.Color("#E4CE98");
        if (bearing is { DirectionKnown: true })
        {
            // Angle is yaw − target − π/2 in image radians, so the arrow, drawn pointing up, turns
            // clockwise by −(Angle + π/2): 0 for a target straight ahead, 90° for one to the right.
            dc.PushTransform(new RotateTransform(-(bearing.Angle + Math.PI / 2) * 180 / Math.PI, center.X, center.Y));
            var arrow = new StreamGeometry();
            using (var shape = arrow.Open())
            {
                shape.BeginFigure(new Point(center.X, center.Y - radius), true, true);
                shape.LineTo(new Point(center.X + radius * .7, center.Y + radius), true, false);
                shape.LineTo(new Point(center.X, center.Y + radius * .45), true, false);
                shape.LineTo(new Point(center.X - radius * .7, center.Y + radius), true, false);
            }
            dc.DrawGeometry(gold, null, arrow);
            dc.Pop();
        }
        else dc.DrawEllipse(null, new Pen(gold, 1.5) { DashStyle = DashStyles.Dash }, center, radius, radius);
        var distance = bearing?.DistanceMeters is double meters ? $"≈ {meters:0} m" : "";
        var text = bearing is null ? "En attente de cible" : compact ? distance : $"{bearing.Monster} · {distance}";
        var left = center.X + radius + 10;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 13,
            Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, width - left - (controls ? 56 : 10)),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        dc.DrawText(formatted, new Point(left, (height - formatted.Height) / 2));
    }
}
