/*
 * Draws small vector icons in code for routine keys and hands them out as WPF images. Source maps
 * each key to one of a fixed set of icon names, then either returns the cached drawing for that
 * name or draws it once on a 24×24 canvas, freezes it and stores it. Icon wraps that shared source
 * in a fresh Image element. The static cache is the only shared state, and it is filled lazily on
 * first request.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class RoutineVisuals
{
    /// <summary>
    /// Keyed by icon name rather than routine key, so keys that map to the same icon share one
    /// frozen drawing.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> cache = new();

    /// <summary>
    /// Builds a new Image on each call but reuses the cached source. The Tag keeps the original
    /// key, and hit testing is off so clicks reach the element underneath.
    /// </summary>
    internal static Image Icon(string key, double size = 16) => new()
    {
        Source = Source(key),
        Width = size, Height = size,
        Margin = new Thickness(0, 0, 5, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Tag = "routine-icon:" + key,
        IsHitTestVisible = false
    };

    internal static ImageSource Source(string key)
    {
        // Any key not listed, including a misspelled one, falls to "scroll", which the drawing
        // switch handles in its default case.
        var icon = key switch
        {
            "energy" => "crystal",
            "kinah" => "coins",
            "abyssPoints" or "abyssTime" => "abyss",
            "attendance" => "sun",
            "corridors" => "portal",
            "shugo" or "emergency" or "candyKeys" or "weeklySupply" => "key",
            "nightmare" or "fissure" => "ticket",
            "ascension" or "invasion" => "blade",
            "halloween" or "halloweenShop" => "pumpkin",
            "identity" => "identity",
            "duelMatches" or "teamMatches" or "duelWins" or "teamWins" => "swords",
            "battleWins" or "battleMatches" => "flag",
            _ => "scroll"
        };
        // The cache is checked only after the key is mapped, so "shugo" and "emergency" both hit
        // the same "key" entry.
        if (cache.TryGetValue(icon, out var src)) return src;
        var group = new DrawingGroup();
        using (var g = group.Open())
        {
            var gold = new LinearGradientBrush(Color.FromRgb(255,225,116), Color.FromRgb(209,138,46), 90);
            var cyan = new SolidColorBrush(Color.FromRgb(88,210,250));
            var line = new Pen(new SolidColorBrush(Color.FromRgb(255,218,112)), 1.3);
            var accent = new Pen(cyan, 1.6);
            // The invisible 24×24 rectangle fixes the drawing bounds, so every icon scales from
            // the same box instead of from its own shape's extents.
            g.DrawRectangle(Brushes.Transparent, null, new Rect(0,0,24,24));
            // The local function captures the open context g, so it can only be used inside this
            // using block.
            void Draw(string path, Brush fill, Pen pen)
            {
                g.DrawGeometry(fill, pen, System.Windows.Media.Geometry.Parse(path));
            }
            switch (icon)
            {
                case "crystal":
                    Draw("M13,1 L20,7 L15,21 L8,24 L4,16 L8,5 Z", cyan, null);
                    Draw("M13,1 L13,16 L8,24 L4,16 L8,5 Z", gold, null);
                    // With a null fill, only the strokes of these open segments are drawn over the
                    // two filled faces.
                    Draw("M13,1 L8,12 L15,21 M8,12 L20,7", null, new Pen(Brushes.LightCyan,.8));
                    break;
                case "coins":
                    // Each coin moves 3 right and 4 up: the centers are (9,15), (12,11) and
                    // (15,7). Later coins are painted over earlier ones.
                    for (int i=0;i<3;i++){
                        g.DrawEllipse(gold,line,new Point(9+i*3,15-i*4),6,4);
                        g.DrawLine(new Pen(Brushes.SaddleBrown,1),new Point(8+i*3,13-i*4),new Point(10+i*3,17-i*4));
                    }
                    break;
                case "abyss":
                    Draw("M12,2 L20,6 L19,15 L12,22 L5,15 L4,6 Z", new SolidColorBrush(Color.FromArgb(70,75,185,245)), accent);
                    Draw("M12,5 L12,19 M8,10 L16,10", null, accent);
                    break;
                case "key":
                    Draw("M5,2 L11,2 L12,8 L9,11 L9,22 L6,22 L6,18 L3,18 L3,15 L6,15 L6,11 L3,8 Z", gold, line);
                    g.DrawEllipse(new SolidColorBrush(Color.FromRgb(91,66,34)), null, new Point(7.5,6), 1.8, 2);
                    break;
                case "ticket":
                    Draw("M7,2 L21,6 L16,22 L2,18 L4,13 L6,12 L5,9 Z", gold, line);
                    Draw("M11,6 L8,17 M14,7 L11,18", null, new Pen(Brushes.Orange,1.1));
                    break;
                case "blade":
                    Draw("M18,1 L21,3 L11,16 L8,14 Z M5,12 L13,18 L11,20 L3,14 Z M6,16 L9,19 L5,23 L2,21 Z", gold, line);
                    break;
                case "swords":
                    Draw("M3,2 L8,4 L21,20 L19,22 L5,7 Z M21,2 L16,4 L3,20 L5,22 L19,7 Z", new SolidColorBrush(Color.FromArgb(100,78,186,235)), accent);
                    Draw("M2,16 L9,22 M15,22 L22,16", null, accent);
                    break;
                case "flag":
                    Draw("M5,23 L5,2 L20,5 L17,10 L6,9", new SolidColorBrush(Color.FromArgb(100,78,186,235)), accent);
                    break;
                case "portal":
                    g.DrawEllipse(null, accent, new Point(12,12), 7, 10);
                    Draw("M8,16 L16,8 M12,8 L16,8 L16,12", null, accent);
                    break;
                case "sun":
                    for (int i=0;i<8;i++){
                        // Rotates about the canvas center (12,12) by 0, 45, … 315 degrees. The Pop
                        // after each ray stops the rotations from stacking.
                        g.PushTransform(new RotateTransform(i*45,12,12));
                        g.DrawLine(line,new Point(12,1),new Point(12,4));
                        g.Pop();
                    }
                    // The disc is drawn after the rays, so it covers their inner ends.
                    g.DrawEllipse(gold,line,new Point(12,12),6,6);
                    break;
                case "pumpkin":
                    g.DrawEllipse(Brushes.DarkOrange, new Pen(Brushes.Orange,1), new Point(12,14),9,8);
                    Draw("M11,7 L12,2 L16,1 M6,12 L9,11 M15,11 L18,12 M8,17 L12,19 L16,17", null, new Pen(Brushes.Goldenrod,1.6));
                    break;
                case "identity":
                    Draw("M12,1 L15,8 L23,12 L15,15 L12,23 L9,15 L1,12 L9,8 Z", new SolidColorBrush(Color.FromRgb(173,107,214)), null);
                    g.DrawEllipse(new SolidColorBrush(Color.FromRgb(237,191,255)), null, new Point(12,12),2.5,2.5);
                    break;
                default:
                    Draw("M6,3 L21,3 L18,20 L3,20 Z", gold, line);
                    Draw("M8,7 L16,7 M7,11 L15,11 M6,15 L13,15", null, new Pen(Brushes.SaddleBrown,1.1));
                    break;
            }
        }
        // Freezing makes the drawing immutable, so the same instance can back many Image elements.
        group.Freeze();
        var drawing = new DrawingImage(group);
        drawing.Freeze();
        // Stored only after the drawing is fully built and frozen, so a cached entry is never
        // partially drawn.
        cache[icon] = drawing;
        return drawing;
    }
}
