/*
 * Recolors WPF brushes to the selected palette. Set normalizes the id, rebuilds the scroll brushes
 * in the application resources, then walks every window's logical and visual trees through Apply,
 * swapping each brush property for a tinted brush. Tint maps single colors: "farever" and
 * "obronex" use fixed lookup tables, while the other palettes rescale only surface shades toward
 * their accent by luminance. Themed records each tinted brush's untinted source in a weak table,
 * so switching palettes again tints from the original colors rather than stacking tints. Brush
 * caches frozen brushes per palette and hex string.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obronex.Meter;

internal sealed record LiveColorPalette(string Id, string Name, string Accent);

internal static class LivePalette
{
    internal static readonly LiveColorPalette[] All =
        [new("obronex", "Obronex", "#8AAEE8"), new("amethyst", "Améthyste", "#BD95EF"), new("emerald", "Émeraude", "#70D6B0"), new("ocean", "Océan", "#68CEE5"), new("rose", "Rose", "#E69CBE"), new("amber", "Ambre", "#E5BE7A")];
    /// <summary>
    /// Current changes only through Set, which normalizes it, so it is always an All id or
    /// "farever". Tint reads it on every call, and Brush keys its cache by it.
    /// </summary>
    internal static string Current { get; private set; } = "obronex";
    /// <summary>
    /// "farever" is a valid id with no entry in All; any other unknown id or null falls back to
    /// "obronex".
    /// </summary>
    internal static string Normalize(string? id) => id == "farever" ? "farever" : All.Any(p => p.Id == id) ? id! : "obronex";
    /// <summary>
    /// Surface shades as upper-case #RRGGBB. Tint builds its lookup strings with X2, so they match,
    /// and the comparer also ignores case.
    /// </summary>
    private static readonly HashSet<string> Surfaces = new(StringComparer.OrdinalIgnoreCase)
        {"#0B1220","#121D2F","#09101D","#344760","#182639","#30435D","#192638","#3A5272","#365577","#25364C","#789CDE","#1D304A","#16253B","#365791","#89A9E3","#304461","#263B56","#47617F","#536FBA","#142135","#455D7B","#283E5D","#101C2E","#142138","#192841","#243655","#314873","#192B43","#344B6A","#17283F","#3D5576","#3B526F","#101C2E","#111E30","#2B3D55","#1C293B","#182A42","#4C6387","#3A506B","#1A293E","#425A7C","#23364D","#A3B5CF","#9BAECD","#273C56","#2A3F5D","#142034","#21354E","#334C69","#1B2D43"};
    /// <summary>
    /// Maps source shades to a small set of base shades. "farever" uses these directly, partly
    /// swapped for greener variants, while "obronex" passes them through Modern.
    /// </summary>
    private static readonly Dictionary<string, string> SiteColors = new(StringComparer.OrdinalIgnoreCase)
        {["#0B1220"]="#141B22",["#121D2F"]="#192129",["#09101D"]="#141B22",["#182639"]="#222B33",["#192638"]="#222B33",["#25364C"]="#222B33",["#16253B"]="#192129",["#1D304A"]="#222B33",["#142135"]="#192129",["#101C2E"]="#192129",["#111E30"]="#192129",["#1C293B"]="#222B33",["#182A42"]="#222B33",["#1C2A3D"]="#222B33",["#101C2D"]="#192129",["#15243A"]="#222B33",["#182B43"]="#29343E",["#0D1727"]="#141B22",["#344760"]="#34424C",["#3A5272"]="#34424C",["#30435D"]="#34424C",["#30415A"]="#34424C",
                ["#3F5878"]="#34424C",["#365577"]="#28483F",["#789CDE"]="#81CCBD",["#EAF1FF"]="#E6EDF1",["#EDF3FF"]="#E6EDF1",["#A7BDD9"]="#9AABB5",["#879BB9"]="#9AABB5",["#BDCCE1"]="#9AABB5",["#98B0CD"]="#9AABB5",["#A9BEDD"]="#9AABB5",["#365791"]="#28483F",["#89A9E3"]="#81CCBD",["#304461"]="#34424C",["#263B56"]="#29343E",["#47617F"]="#455963",["#536FBA"]="#3E9B82",["#455D7B"]="#34424C",["#1D304C"]="#222B33",
                ["#334968"]="#34424C",["#233B59"]="#29343E",["#304A70"]="#315249",["#C6D6EC"]="#B5C4CC",["#B0C4DE"]="#A7B7C1",["#F0F8FF"]="#E6EDF1",["#8DA4C8"]="#8B9EA9",["#9DB1CF"]="#8B9EA9",["#AABCD6"]="#A7B7C1"};
    /// <summary>
    /// Maps a SiteColors result to the darker, bluish "obronex" shade. The three accent inputs
    /// always become #9AA8FF whatever was mapped.
    /// </summary>
    private static string Modern(string original, string mapped) => original is "#81CCBD" or "#789CDE" or "#89A9E3" ? "#9AA8FF" : mapped switch
    {
        "#141B22" => "#0C1019",
        "#192129" => "#121826",
        "#222B33" => "#1B2334",
        "#29343E" => "#202B3F",
        "#34424C" => "#2D3952",
        "#455963" => "#485975",
        "#28483F" => "#28385B",
        "#315249" => "#354B75",
        "#3E9B82" => "#7C94EE",
        "#E6EDF1" => "#F1F5FF",
        "#9AABB5" => "#96A5C0",
        "#8B9EA9" => "#8495B1",
        "#A7B7C1" => "#ACBAD2",
        _ => mapped
    };
    private static Color Read(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Colors are matched as #RRGGBB with alpha ignored, and every branch that changes a color
    /// restores the input alpha.
    /// </summary>
    private static Color Tint(Color color)
    {
        if (Current == "farever")
        {
            var source = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            // Accent shades are checked first, then SiteColors, then any remaining surface shade,
            // which becomes one green. Null leaves the color as it was. For example, 78,9C,DE
            // gives "#789CDE", which turns gold.
            var target = source switch
            {
                "#81CCBD" or "#789CDE" or "#89A9E3" => "#E4C782",
                "#EAF1FF" or "#EDF3FF" => "#ECF1E8",
                "#A7BDD9" or "#879BB9" or "#98B0CD" or "#A9BEDD" => "#AAB9AA",
                _ => SiteColors.TryGetValue(source, out var mapped) ? mapped : Surfaces.Contains(source) ? "#30473C" : null
            };
            if (target is null) return color;
            var palette = Read(target);
            // Four base shades are swapped for greener ones, and other SiteColors results are used
            // as they are.
            if (target == "#141B22") palette = Read("#111B17");
            if (target == "#192129") palette = Read("#17251E");
            if (target == "#222B33") palette = Read("#22332A");
            if (target == "#34424C") palette = Read("#405347");
            palette.A = color.A;
            return palette;
        }
        if (Current == "obronex")
        {
            var source = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            // Passing source twice changes only the three accents or colors that are already base
            // shades, such as "#141B22" becoming "#0C1019".
            var modern = Modern(source, source);
            if (modern != source)
            {
                var tinted = Read(modern);
                tinted.A = color.A;
                return tinted;
            }
            if (color.R == 129 && color.G == 204 && color.B == 189)
            {
                var tinted = Read("#9AA8FF");
                tinted.A = color.A;
                return tinted;
            }
            // Two steps: "#0B1220" maps through SiteColors to "#141B22", then Modern turns that
            // into "#0C1019".
            if (SiteColors.TryGetValue($"#{color.R:X2}{color.G:X2}{color.B:X2}", out var mapped))
            {
                var tinted = Read(Modern($"#{color.R:X2}{color.G:X2}{color.B:X2}", mapped));
                tinted.A = color.A;
                return tinted;
            }
            if (Surfaces.Contains($"#{color.R:X2}{color.G:X2}{color.B:X2}"))
            {
                // A surface shade with no SiteColors entry is bucketed by its channel mean.
                // "#283E5D" has a mean of 65, so it becomes "#2D3952", and "#A3B5CF" has a mean of
                // about 184, so it becomes "#9AA8FF".
                var luminance = (color.R + color.G + color.B) / 3.0;
                var neutral = Read(luminance < 30 ? "#0C1019" : luminance < 50 ? "#1B2334" : luminance < 85 ? "#2D3952" : luminance < 130 ? "#526D9B" : "#9AA8FF");
                neutral.A = color.A;
                return neutral;
            }
            return color;
        }
        // The remaining palettes leave every color outside Surfaces untouched.
        if (!Surfaces.Contains($"#{color.R:X2}{color.G:X2}{color.B:X2}")) return color;
        var accent = Read(All.First(p => p.Id == Current).Accent);
        // Scales the accent by the ratio of the two Rec. 709 luminances. With amethyst
        // (189,149,239; luminance 164.0) and "#0B1220" (luminance 17.5), the ratio is 0.107 and
        // the result is (20,16,26). Light inputs can push channels past 255, so they are clamped.
        var gray = (color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722) / (accent.R * 0.2126 + accent.G * 0.7152 + accent.B * 0.0722);
        return Color.FromArgb(color.A, (byte)Math.Clamp(Math.Round(accent.R * gray), 0, 255), (byte)Math.Clamp(Math.Round(accent.G * gray), 0, 255), (byte)Math.Clamp(Math.Round(accent.B * gray), 0, 255));
    }
    /// <summary>
    /// Maps each tinted brush to its untinted source. Keys are held weakly, so discarded brushes
    /// can still be collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Brush, Brush> Originals = [];
    private static Brush Themed(Brush source)
    {
        // Starting from the stored original keeps tints from compounding across palette switches.
        // When the new palette leaves a color alone, returning the original also undoes the
        // earlier tint.
        var original = Originals.TryGetValue(source, out var stored) ? stored : source;
        Brush tinted;
        if (original is SolidColorBrush solid)
        {
            var updated = Tint(solid.Color);
            if (updated == solid.Color) return original;
            // Opacity is the only property copied from the original.
            tinted = new SolidColorBrush(updated) { Opacity = original.Opacity };
        }
        else if (original is GradientBrush gradient)
        {
            // The clone is edited so the original, which may be frozen, stays unchanged. If no
            // stop changes, the clone is thrown away.
            var updated = gradient.Clone();
            var changed = false;
            foreach (var stop in updated.GradientStops)
            {
                var color = Tint(stop.Color);
                changed |= color != stop.Color;
                stop.Color = color;
            }
            if (!changed) return original;
            tinted = updated;
        }
        else return source;
        // Tinted is always a new object here, so Add never meets a key that already exists.
        Originals.Add(tinted, original);
        return tinted;
    }
    private static readonly Dictionary<(string Palette, string Color), Brush> brushCache = [];
    internal static int CachedBrushCount => brushCache.Count;
    internal static Brush Brush(string hex)
    {
        // After a palette switch the same hex gives a new key, so "#0B1220" is cached once per
        // palette.
        var key = (Current, hex);
        if (brushCache.TryGetValue(key, out var cached)) return cached;
        var brush = Themed(new SolidColorBrush(Read(hex)));
        // Frozen brushes can be shared by every caller. Apply later replaces them rather than
        // changing them in place.
        brush.Freeze();
        // At 512 entries the whole cache is emptied before the new brush is stored.
        if (brushCache.Count >= 512) brushCache.Clear();
        return brushCache[key] = brush;
    }
    internal static Brush Theme(Brush brush) => Themed(brush);
    /// <summary>
    /// Gives a caller a mutable copy that stays linked to the untinted source, so later theming
    /// still starts from the original colors.
    /// </summary>
    internal static Brush Editable(Brush brush)
    {
        if (!brush.IsFrozen) return brush;
        var original = Originals.TryGetValue(brush, out var stored) ? stored : brush;
        var editable = brush.CloneCurrentValue();
        Originals.Add(editable, original);
        return editable;
    }
    internal static void Set(string? id)
    {
        Current = Normalize(id);
        if (Application.Current is { } app)
        {
            // "obronex" uses #9AA8FF as its scroll accent instead of its listed Accent; "farever",
            // absent from All, uses the gold its accents are tinted to.
            var accent = Read(Current == "obronex" ? "#9AA8FF" : Current == "farever" ? "#E4C782" : All.First(p => p.Id == Current).Accent);
            // Blends the accent toward white. For "#9AA8FF", a red channel of 154 at 0.12 gives
            // 154 + 101 × 0.12 = 166.12, which the byte cast truncates to 166.
            Color Light(double blend) => Color.FromRgb((byte)(accent.R + (255 - accent.R) * blend), (byte)(accent.G + (255 - accent.G) * blend), (byte)(accent.B + (255 - accent.B) * blend));
            app.Resources["ScrollGripBrush"] = new SolidColorBrush(Light(0.12));
            app.Resources["ScrollHoverBrush"] = new SolidColorBrush(Light(0.35));
            app.Resources["ScrollPressedBrush"] = new SolidColorBrush(Light(0.65));
        }
        // Windows are walked after the resources change, so the whole window tree picks up the new
        // palette.
        if (Application.Current is { } a) foreach (Window window in a.Windows) Apply(window);
    }
    internal static void Apply(DependencyObject root)
    {
        // A node reachable through both the logical and the visual tree is processed only once.
        var visited = new HashSet<DependencyObject>();
        void Visit(DependencyObject item)
        {
            if (!visited.Add(item)) return;
            // Swatches and everything beneath them keep their literal colors.
            if (item is FrameworkElement { Tag: "palette-swatch" }) return;
            var properties = item switch
            {
                Border => new[] { Border.BackgroundProperty, Border.BorderBrushProperty },
                Control => new[] { Control.BackgroundProperty, Control.BorderBrushProperty, Control.ForegroundProperty },
                Panel => new[] { Panel.BackgroundProperty },
                TextBlock => new[] { TextBlock.ForegroundProperty, TextBlock.BackgroundProperty },
                Shape => new[] { Shape.FillProperty, Shape.StrokeProperty },
                _ => Array.Empty<DependencyProperty>()
            };
            foreach (var property in properties)
                if (item.GetValue(property) is Brush brush)
                {
                    var tinted = Themed(brush);
                    // The reference check skips unchanged brushes. SetCurrentValue changes the
                    // value without clearing bindings.
                    if (tinted != brush) item.SetCurrentValue(property, tinted);
                }
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>()) Visit(child);
            // VisualTreeHelper accepts only Visual or Visual3D, hence the type check.
            if (item is Visual or System.Windows.Media.Media3D.Visual3D)
                for (var index = 0; index < VisualTreeHelper.GetChildrenCount(item); index++)
                    Visit(VisualTreeHelper.GetChild(item, index));
        }
        Visit(root);
        if (root is Window window) LiveGlass.Reapply(window);
        if (root is OverlayToolbar toolbar) toolbar.RefreshButtonAppearance();
    }
}
