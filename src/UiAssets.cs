/*
 * Supplies WPF icons and a toolbar button factory. Bitmap icons are loaded from embedded resources
 * on first request and memoized by relative path, while the vector icons are drawn once into
 * frozen images when the type initializes. ClassIcon tries the numeric id first, then a trimmed,
 * lowercased name, and falls back to the Unknown placeholder when neither matches. IconButton
 * wraps any of these images in a fixed-size button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obronex.Meter;

/// <summary>Application brand, class and toolbar icons.</summary>
public static class UiAssets
{
    /// <summary>
    /// Memoizes Load results by relative asset path, so each bitmap is decoded once and later
    /// requests get the same instance.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> cache = new();
    /// <summary>
    /// Fills the full 24 by 24 square with a transparent rectangle so that every vector icon has
    /// the same bounds, then draws a ring with a centre dot.
    /// </summary>
    public static ImageSource Unknown { get; } = Drawing(c => { c.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 24, 24)); c.DrawEllipse(null, new Pen(Brushes.SlateGray, 2), new Point(12, 12), 8, 8); c.DrawEllipse(Brushes.SlateGray, null, new Point(12, 12), 2, 2); });
    /// <summary>
    /// Calls Load on every access, but the cache returns the same image after the first one.
    /// </summary>
    public static ImageSource Brand => Load("obronex-live.png");
    /// <summary>
    /// The id wins over the name, and ids 10 and 16 both give elementalist. For any other id the
    /// name is matched: (99, " Clerc ") becomes "clerc" and loads Classes/cleric.png. An unmatched
    /// name yields Unknown, so no resource path is built for it. The name must be non-null whenever
    /// the id is unmatched.
    /// </summary>
    public static ImageSource ClassIcon(int id, string name) { string? n = id switch { 10 or 16 => "elementalist", 11 => "gladiator", 12 => "templar", 13 => "assassin", 14 => "ranger", 15 => "sorcerer", 17 => "cleric", 18 => "chanter", 19 => "brawler", _ => name.Trim().ToLowerInvariant() switch { "gladiator" or "gladiateur" => "gladiator", "templar" or "templier" => "templar", "assassin" => "assassin", "ranger" or "rôdeur" => "ranger", "sorcier" or "sorcerer" => "sorcerer", "elementalist" or "spiritmaster" or "élémentaliste" or "spiritualiste" or "elementalist spirit" => "elementalist", "cleric" or "clerc" => "cleric", "chanter" or "aède" => "chanter", "combattant" or "brawler" or "fighter" => "brawler", _ => null } }; return n is null ? Unknown : Load("Classes/" + n + ".png"); }
    /// <summary>
    /// Draws eight spokes at 45-degree steps around (12,12). Each PushTransform is matched by a Pop
    /// so the rotations do not add up.
    /// </summary>
    public static ImageSource Settings { get; } = Drawing(c => { c.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 24, 24)); var p = new Pen(Brushes.LightSteelBlue, 2); for (int i = 0; i < 8; i++) { c.PushTransform(new RotateTransform(i * 45, 12, 12)); c.DrawLine(p, new Point(12, 2), new Point(12, 5)); c.Pop(); } c.DrawEllipse(null, p, new Point(12, 12), 7, 7); c.DrawEllipse(null, p, new Point(12, 12), 2.5, 2.5); });
    public static ImageSource History { get; } = Drawing(c => { c.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 24, 24)); var p = new Pen(Brushes.LightSteelBlue, 2); c.DrawGeometry(null, p, Geometry.Parse("M 4,7 A 9,9 0 1 1 3,14 M 4,2 L 4,8 L 10,8 M 12,6 L 12,12 L 16,15")); });
    private static ImageSource Load(string path)
    {
        if (cache.TryGetValue(path, out var cached)) return cached;
        // OnLoad reads the pixels during EndInit, and DecodePixelWidth 64 decodes at a reduced
        // width. Freeze makes the image immutable and shareable across threads. The assignment
        // both stores the image in the cache and returns it.
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 64; image.UriSource = new Uri($"pack://application:,,,/Obronex.Meter;component/Assets/{path}"); image.EndInit(); image.Freeze(); return cache[path] = image;
    }
    private static ImageSource Drawing(Action<DrawingContext> draw)
    {
        // The using block closes the context before Freeze, which commits the drawn content to the
        // group first.
        var group = new DrawingGroup(); using (var context = group.Open()) draw(context); group.Freeze(); var image = new DrawingImage(group); image.Freeze(); return image;
    }
    /// <summary>
    /// The 20-pixel image plus 6 pixels of padding on each side fits the 34-pixel button. The
    /// automation name repeats the tooltip so assistive tools get a label.
    /// </summary>
    public static Button IconButton(string name, ImageSource source, Action action) { var b = new Button { Content = new Image { Source = source, Width = 20, Height = 20 }, Width = 34, Height = 34, MinHeight = 34, Padding = new Thickness(6), Margin = new Thickness(6, 0, 0, 0), ToolTip = name }; System.Windows.Automation.AutomationProperties.SetName(b, name); b.Click += (_, _) => action(); return b; }
}
