/*
 * Decides whether a game menu is open in a grayscale screen capture by template matching, and
 * records the best score and the match rectangle in source pixels. Read shrinks the capture to at
 * most 1280 pixels wide, first tries the main-menu panel pair and then a multi-scale close-glyph
 * search with several filters. Scaled templates are cached per detector and reused across calls,
 * so one instance should be kept and disposed once. A self-test class checks the detector on image
 * fixtures and also checks the visibility state and the overlay capture masking.
 */
using OpenCvSharp;
using System.IO;

namespace Obronex.Meter;

internal sealed class GameMenuDetector : IDisposable
{
    private readonly Mat glyph;
    /// <summary>
    /// Source width the cached glyph patterns were sized for; it starts at zero, so the first
    /// accepted frame clears the (empty) cache and records its width.
    /// </summary>
    private int patternSourceWidth;

    /// <summary>
    /// Returns a cached resize of a template, keyed by the template instance and target size; once
    /// 64 entries exist, the whole cache is disposed and emptied before a new one is added.
    /// </summary>
    private Mat Scaled(Mat source, Size size)
    {
        var key = (source, size.Width, size.Height);
        if (scaledPatterns.TryGetValue(key, out var pattern))
            return pattern;
        if (scaledPatterns.Count >= 64)
        {
            foreach (var value in scaledPatterns.Values)
                value.Dispose();
            scaledPatterns.Clear();
        }
        pattern = new Mat();
        Cv2.Resize(source, pattern, size, interpolation: InterpolationFlags.Linear);
        scaledPatterns[key] = pattern;
        return pattern;
    }
    private readonly Mat mail = Cv2.ImRead(Path.Combine(AppContext.BaseDirectory, "CombatData", "game-hud-mail.png"), ImreadModes.Grayscale);
    private readonly Mat notice = Cv2.ImRead(Path.Combine(AppContext.BaseDirectory, "CombatData", "game-hud-notice.png"), ImreadModes.Grayscale);
    private readonly Mat mainStats = Cv2.ImRead(Path.Combine(AppContext.BaseDirectory, "CombatData", "game-main-stats.png"), ImreadModes.Grayscale);
    private readonly Mat mainPower = Cv2.ImRead(Path.Combine(AppContext.BaseDirectory, "CombatData", "game-main-power.png"), ImreadModes.Grayscale);
    /// <summary>
    /// Resized close glyphs keyed by glyph scale; they are valid only for patternSourceWidth.
    /// </summary>
    private readonly Dictionary<double, Mat> patterns = new();
    private readonly Dictionary<(Mat Source, int Width, int Height), Mat> scaledPatterns = new();
    private readonly Mat scanImage = new();
    private readonly Mat closeScores = new();
    private readonly Mat statsScores = new();
    private readonly Mat powerScores = new();
    private readonly Mat hudScores = new();
    /// <summary>
    /// Decodes the close glyph as grayscale from the given bytes, or from the bundled file when
    /// none are given.
    /// </summary>
    internal GameMenuDetector(byte[]? image = null) => glyph = Cv2.ImDecode(image
        ?? File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CombatData", "game-menu-close.png")), ImreadModes.Grayscale);
    /// <summary>
    /// Highest template score seen during the last Read, or the weaker of the two panel scores when
    /// the main menu matched.
    /// </summary>
    internal double LastScore { get; private set; }
    internal Rect? LastMatch { get; private set; }
    /// <summary>
    /// Returns true when a menu is found; overlay rectangles are in source pixels, and a match
    /// centred inside one is ignored unless cleanWindowCapture is set.
    /// </summary>
    internal bool Read(Mat source, IReadOnlyList<Rect>? overlays = null, bool cleanWindowCapture = false)
    {
        LastScore = 0;
        LastMatch = null;
        if (source.Empty() || source.Width < 320 || glyph.Empty())
            return false;
        // A 1920-wide frame gives factor 1280/1920 ≈ 0.667 and a 1280x720 scan image; frames up to
        // 1280 wide keep factor 1.
        var factor = Math.Min(1.0, 1280.0 / source.Width);
        var image = scanImage;
        Cv2.Resize(source, image, default, factor, factor, InterpolationFlags.Area);
        if (MainMenu(image, factor, source.Width, overlays, cleanWindowCapture))
            return true;
        // Pattern size depends on the source width, so a change in width invalidates every cached
        // pattern.
        if (patternSourceWidth != source.Width)
        {
            foreach (var value in patterns.Values)
                value.Dispose();
            patterns.Clear();
            patternSourceWidth = source.Width;
        }
        var candidates = new List<(Rect Rect, bool Frame, double Score)>();
        foreach (var glyphScale in new[] { 0.85, 1.0, 1.15, 1.3, 1.5 })
        {
            if (!patterns.TryGetValue(glyphScale, out var pattern))
            {
                pattern = new Mat();
                // Scaling by factor * width / 1920 sizes the glyph as it would appear on a
                // 1920-wide screen: for a 2560-wide frame, 0.5 * 2560 / 1920 ≈ 0.667, the same as
                // at 1920.
                Cv2.Resize(glyph, pattern, default, factor * source.Width / 1920.0 * glyphScale,
                    factor * source.Width / 1920.0 * glyphScale, InterpolationFlags.Area);
                patterns[glyphScale] = pattern;
            }
            // Patterns under 12 pixels on a side are too small to match reliably, and patterns
            // larger than the image cannot be matched at all.
            if (pattern.Width < 12 || pattern.Height < 12 || pattern.Width > image.Width || pattern.Height > image.Height)
                continue;
            // Only the top three quarters of the scan image are searched.
            using var upper = new Mat(image, new Rect(0, 0, image.Width, (int)(image.Height * 0.75)));
            var scores = closeScores;
            Cv2.MatchTemplate(upper, pattern, scores, TemplateMatchModes.CCoeffNormed);
            // Takes up to four peaks per scale; after each peak its neighbourhood is overwritten
            // with -1 so the next MinMaxLoc finds a different location.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                Cv2.MinMaxLoc(scores, out _, out var score, out _, out var point);
                LastScore = Math.Max(LastScore, score);
                if (!double.IsFinite(score) || score < 0.86) break;
                // Samples every second row and every third column of a strip reaching up to 220
                // source-scaled pixels left of the glyph and ending 4 pixels before it, counting
                // pixels darker than 95.
                var left = Math.Max(0, point.X - (int)(220 * factor));
                var dark = 0; var total = 0;
                for (var y = point.Y; y < point.Y + pattern.Height; y += 2)
                for (var x = left; x < point.X - 4; x += 3)
                {
                    if (image.At<byte>(y, x) < 95) dark++;
                    total++;
                }
                // Maps the glyph centre back to source pixels so it can be compared with overlays:
                // point (1200,10), size 22x23 and factor 0.667 give (1816,31).
                var center = new Point((int)((point.X + pattern.Width / 2) / factor), (int)((point.Y + pattern.Height / 2) / factor));
                if (cleanWindowCapture || overlays is null || !overlays.Any(r => r.Contains(center)))
                {
                    var hasFrame = HasTargetHealthFrame(image, point, pattern.Size());
                    // A peak counts only if it is neither the mail nor the notice HUD icon, and it
                    // either sits beside a target health frame or has more than 120 samples with
                    // at least 60% of them dark.
                    if (!IsMail(image, point, pattern.Size()) && !IsNotice(image, point, pattern.Size()) && (hasFrame || (total > 120 && dark >= total * .6)))
                        candidates.Add((new Rect(point, pattern.Size()), hasFrame, score));
                }
                // The filled rectangle is one pattern size centred on the peak, clipped to the
                // score map.
                Cv2.Rectangle(scores, new Rect(Math.Max(0, point.X - pattern.Width / 2),
                    Math.Max(0, point.Y - pattern.Height / 2), Math.Min(scores.Width, point.X + pattern.Width / 2 + 1) -
                    Math.Max(0, point.X - pattern.Width / 2), Math.Min(scores.Height, point.Y + pattern.Height / 2 + 1) -
                    Math.Max(0, point.Y - pattern.Height / 2)), Scalar.All(-1), -1);
            }
        }
        // Frame candidates are never returned, but they still suppress weaker candidates nearby; a
        // plain candidate wins only if no higher-scoring candidate has its centre within half the
        // larger width and height.
        foreach (var candidate in candidates.Where(c => !c.Frame))
        {
            var rect = candidate.Rect;
            var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
            if (!candidates.Any(c => c.Score > candidate.Score &&
                Math.Abs(c.Rect.X + c.Rect.Width / 2 - center.X) < Math.Max(rect.Width, c.Rect.Width) / 2 &&
                Math.Abs(c.Rect.Y + c.Rect.Height / 2 - center.Y) < Math.Max(rect.Height, c.Rect.Height) / 2))
            {
                // Converts the winning rectangle from scan-image pixels back to source pixels.
                LastMatch = new Rect((int)(rect.X / factor), (int)(rect.Y / factor), (int)(rect.Width / factor), (int)(rect.Height / factor));
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Detects the main menu by requiring both panel templates to match at the same scale and in
    /// the expected layout.
    /// </summary>
    private bool MainMenu(Mat image, double factor, int sourceWidth, IReadOnlyList<Rect>? overlays, bool clean)
    {
        if (mainStats.Empty() || mainPower.Empty()) return false;
        // A panel is covered when its centre, mapped to source pixels, lies in any overlay; clean
        // captures are never treated as covered.
        bool IsCovered(Point at, Size size) => !clean && overlays?.Any(r => r.Contains(new Point((int)((at.X + size.Width / 2) / factor), (int)((at.Y + size.Height / 2) / factor)))) == true;
        (double Score, Point At, Size Size) Match(Mat panel, Rect area, double scale)
        {
            // Templates are at least 8 pixels on a side; each panel writes to its own score
            // matrix.
            var template = Scaled(panel, new Size(Math.Max(8, (int)Math.Round(panel.Width * scale)), Math.Max(8, (int)Math.Round(panel.Height * scale))));
            if (template.Width > area.Width || template.Height > area.Height)
                return (0, default, default);
            using var roi = new Mat(image, area);
            var scores = ReferenceEquals(panel, mainStats) ? statsScores : powerScores;
            Cv2.MatchTemplate(roi, template, scores, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(scores, out _, out var score, out _, out var at);
            return (score, new Point(at.X + area.X, at.Y + area.Y), template.Size());
        }
        foreach (var scale in new[] { .75, .85, 1.0, 1.15, 1.3, 1.5 })
        {
            var resolutionScale = factor * sourceWidth / 1920.0 * scale;
            // The stats panel is searched in the right 40% of the image and the top 55%.
            var stats = Match(mainStats, new Rect((int)(image.Width * .6), 0, image.Width - (int)(image.Width * .6), (int)(image.Height * .55)), resolutionScale);
            if (stats.Score < 0.8) continue;
            // The power panel is searched in the right 15% of the image and the bottom 35%.
            var power = Match(mainPower, new Rect((int)(image.Width * .85), (int)(image.Height * .65),
                image.Width - (int)(image.Width * .85), image.Height - (int)(image.Height * .65)), resolutionScale);
            // The power panel must lie right of the stats panel and at least 35% of the image
            // height below it.
            if (power.Score < 0.8 || power.At.X <= stats.At.X || power.At.Y - stats.At.Y < image.Height * .35 ||
                IsCovered(stats.At, stats.Size) || IsCovered(power.At, power.Size))
                continue;
            LastScore = Math.Min(stats.Score, power.Score);
            // Reports the stats panel as the match, in source pixels.
            LastMatch = new Rect((int)(stats.At.X / factor), (int)(stats.At.Y / factor), (int)(stats.Size.Width / factor), (int)(stats.Size.Height / factor));
            return true;
        }
        return false;
    }
    /// <summary>
    /// The notice check runs only for glyphs in the right 20% and top 12% of the image.
    /// </summary>
    private bool IsNotice(Mat image, Point at, Size size) =>
        at.X > image.Width * 0.8 && at.Y < image.Height * 0.12 && MatchesHud(notice, image, at, size, .78);
    /// <summary>
    /// Mail templates are square, sized from the glyph width, with the lower threshold of 0.73.
    /// </summary>
    private bool IsMail(Mat image, Point at, Size size) => MatchesHud(mail, image, at, size, .73, square: true);
    private bool MatchesHud(Mat icon, Mat image, Point at, Size size, double threshold, bool square = false)
    {
        if (icon.Empty()) return false;
        // The search area runs from one glyph size left of and above the match to two glyph sizes
        // right of and below it, clipped to the image.
        var roi = new Rect(Math.Max(0, at.X - size.Width), Math.Max(0, at.Y - size.Height),
            Math.Min(image.Width, at.X + size.Width * 2) - Math.Max(0, at.X - size.Width),
            Math.Min(image.Height, at.Y + size.Height * 2) - Math.Max(0, at.Y - size.Height));
        using var area = new Mat(image, roi);
        foreach (var scale in square ? new[] { .8, 1, 1.2, 1.4 } : new[] { .7, .8, 1, 1.2, 1.4, 1.6 })
        {
            // Widths follow the glyph width times the scale, with a minimum of 12; non-square
            // icons keep their aspect ratio with a minimum height of 10, and sizes larger than the
            // area are skipped.
            var width = Math.Max(12, (int)(size.Width * scale));
            var height = square ? width : Math.Max(10, (int)Math.Round((double)(width * icon.Height) / icon.Width));
            if (width > area.Width || height > area.Height) continue;
            var template = Scaled(icon, new Size(width, height));
            var scores = hudScores;
            Cv2.MatchTemplate(area, template, scores, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(scores, out double _, out double score);
            // The first scale that reaches the threshold decides; if none does, the result is
            // false.
            if (score >= threshold) return true;
        }
        return false;
    }
    // A targeted monster keeps HP/Wings/EP in a rectangular frame above its name.
    private static bool HasTargetHealthFrame(Mat image, Point at, Size glyphSize)
    {
        // Looks left of the glyph, from up to eight glyph widths away to 0.4 widths short of it,
        // and from 0.9 to 2.5 glyph heights below its top.
        var left = Math.Max(0, at.X - 8 * glyphSize.Width);
        var right = at.X - (int)(glyphSize.Width * 0.4);
        var top = at.Y + (int)Math.Round(glyphSize.Height * 0.9);
        var bottom = Math.Min(image.Height, at.Y + (int)Math.Round(glyphSize.Height * 2.5));
        if (right - left < 60 || bottom - top < 5) return false;
        using var roi = new Mat(image, new Rect(left, top, right - left, bottom - top));
        using var edges = new Mat();
        Cv2.Canny(roi, edges, 25.0, 60.0);
        var rows = new List<int>();
        for (var y = 0; y < edges.Height; y++)
        {
            using var row = edges.Row(y);
            // A row where at least 55% of the pixels are Canny edges is treated as a horizontal
            // line.
            if (Cv2.CountNonZero(row) >= edges.Width * 0.55) rows.Add(y);
        }
        // Needs a top line within 0.9 glyph heights and a lower line between 0.65 and 1.5 heights;
        // for a 23-pixel glyph, lines at rows 4 and 14 give a gap of 10, within 5.75 to 14.95, so
        // this returns true.
        foreach (var y in rows.Where(y => y <= glyphSize.Height * 0.9))
        foreach (var lower in rows.Where(y => y >= glyphSize.Height * 0.65 && y <= glyphSize.Height * 1.5))
        {
            var height = lower - y;
            if (height >= glyphSize.Height * 0.25 && height <= glyphSize.Height * 0.65) return true;
        }
        return false;
    }
    /// <summary>
    /// Releases every cached template, working matrix and loaded image; the detector must not be
    /// used afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var value in scaledPatterns.Values) value.Dispose();
        scaledPatterns.Clear();
        scanImage.Dispose(); closeScores.Dispose(); statsScores.Dispose(); powerScores.Dispose(); hudScores.Dispose();
        foreach (var value in patterns.Values) value.Dispose();
        patterns.Clear();
        glyph.Dispose(); mail.Dispose(); notice.Dispose(); mainStats.Dispose(); mainPower.Dispose();
    }
}

/// <summary>
/// Runs the detector, visibility-state and overlay-masking checks, writes a JSON report and throws
/// if any check fails.
/// </summary>
internal static class GameMenuMaskingSelfTest
{
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, int attribute, out int value, int size);

    internal static void Run(string report)
    {
        var directory = Path.GetDirectoryName(report)!;
        using var registration = Cv2.ImRead(Path.Combine(directory, "abonnement", "live-registration.png"), ImreadModes.Grayscale);
        // Crops the close glyph from a fixture capture and writes it beside the report, so the
        // detector is built from this exact crop.
        using var close = new Mat(registration, new Rect(1868, 21, 33, 35));
        var glyph = close.ToBytes(".png");
        File.WriteAllBytes(Path.Combine(directory, "game-menu-close.png"), glyph);
        using var detector = new GameMenuDetector(glyph);
        var fixtures = new List<object>();
        // Results are combined with a non-short-circuit &=, so every check still runs and is
        // reported after a failure.
        var passed = true;
        foreach (var (name, expected) in new[] { ("abonnement", true), ("inventaire-actuel", true), ("", false) })
        {
            using var image = Cv2.ImRead(Path.Combine(directory, name, "live-registration.png"), ImreadModes.Grayscale);
            var value = detector.Read(image, cleanWindowCapture: false);
            fixtures.Add(new { name, expected, value, score = detector.LastScore });
            passed &= value == expected;
        }
        // Rescaled copies of the menu fixture must still be found, which exercises the multi-scale
        // glyph search.
        foreach (var factor in new[] { .75, 1.25 })
        {
            using var scaled = new Mat();
            Cv2.Resize(registration, scaled, default, factor, factor, InterpolationFlags.Area);
            var value = detector.Read(scaled, cleanWindowCapture: false);
            passed &= value;
            fixtures.Add(new { name = "menu-scale-" + factor, expected = true, value, score = detector.LastScore, match = detector.LastMatch });
        }
        // A uniform gray frame must not be detected.
        using var blank = new Mat(registration.Size(), MatType.CV_8UC1, Scalar.All(20));
        var blankValue = detector.Read(blank, cleanWindowCapture: false);
        passed &= !blankValue;
        fixtures.Add(new { name = "empty", expected = false, value = blankValue, score = detector.LastScore });
        var visibility = new GameMenuVisibilityState();
        // The state must report open after two true observations, stay open after two false ones
        // at 200 and 300, and report closed after further false ones at 400 and 1200.
        visibility.Observe(true, 0); visibility.Observe(true, 100);
        var first = visibility.IsOpen;
        visibility.Observe(false, 200); visibility.Observe(false, 300);
        var immediateFalse = visibility.IsOpen;
        visibility.Observe(false, 400); visibility.Observe(false, 1200);
        var closed = !visibility.IsOpen;
        passed &= first && immediateFalse && closed;
        // An off-screen, non-activating window without a taskbar entry is shown only so that it
        // has a native handle for the masking check.
        var window = new System.Windows.Window { Width = 100, Height = 50, Left = -10000, Top = -10000,
            ShowActivated = false, ShowInTaskbar = false, WindowStyle = System.Windows.WindowStyle.None };
        window.Show();
        var windowHandle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        bool captured, restored;
        using (var overlay = new OverlayVisibilityMask())
        {
            overlay.Apply(new[] { window }, _ => true);
            // Bit 0 of the value returned for attribute 14 must be set after Apply with a true
            // predicate and cleared after Apply with a false one.
            DwmGetWindowAttribute(windowHandle, 14, out var excluded, 4);
            captured = (excluded & 1) != 0;
            overlay.Apply(new[] { window }, _ => false);
            DwmGetWindowAttribute(windowHandle, 14, out excluded, 4);
            restored = (excluded & 1) == 0;
        }
        window.Close();
        passed &= captured && restored;
        // The report is written before the exception is thrown, so the results are kept when a
        // check fails.
        File.WriteAllText(report, System.Text.Json.JsonSerializer.Serialize(new { ok = passed, fixtures, first, immediateFalse, closed, captured, restored }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        if (!passed) throw new InvalidOperationException("Menu detection/masking failed on real menu/gameplay fixtures.");
    }
}
