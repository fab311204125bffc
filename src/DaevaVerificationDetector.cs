using System.IO;
using OpenCvSharp;

namespace Obronex.Meter;

/// <summary>
/// Finds the Daeva verification window (the in-game captcha) by template matching. The template,
/// CombatData/daeva-verification.png, is cut from a 1920-wide client, like the menu close glyph.
/// </summary>
internal sealed class DaevaVerificationDetector : IDisposable
{
    internal const double Threshold = 0.82;
    private readonly Mat template;
    private readonly Mat scan = new(), scaled = new(), scores = new();

    internal DaevaVerificationDetector(byte[]? image = null) => template = Cv2.ImDecode(image
        ?? File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CombatData", "daeva-verification.png")), ImreadModes.Grayscale);

    internal bool Read(Mat frame) => FindWithHeatmap(frame, 0).Matched;

    /// <summary>
    /// Searches a gray, BGR or BGRA frame of the game window at four template sizes. The evidence
    /// is the best match, kept whether it passes or not.
    /// </summary>
    internal (bool Matched, MatchTemplateHeatmap? Heatmap) FindWithHeatmap(Mat frame, nint game)
    {
        if (frame.Empty() || frame.Width < 320 || template.Empty()) return (false, null);
        using var gray = new MenuGrayFrame(frame);
        // Searched at no more than 1280 px wide, never upscaled, as the menu detector does.
        var factor = Math.Min(1.0, 1280.0 / frame.Width);
        Cv2.Resize(gray.Image, scan, default, factor, factor, InterpolationFlags.Area);
        MatchTemplateHeatmap? best = null;
        foreach (var scale in new[] { .85, 1.0, 1.15, 1.3 })
        {
            var size = factor * frame.Width / 1920.0 * scale;
            Cv2.Resize(template, scaled, default, size, size, InterpolationFlags.Area);
            if (scaled.Width < 12 || scaled.Height < 12 || scaled.Width > scan.Width || scaled.Height > scan.Height) continue;
            Cv2.MatchTemplate(scan, scaled, scores, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(scores, out _, out double score, out _, out Point at);
            if (!double.IsFinite(score) || score <= (best?.Score ?? double.NegativeInfinity)) continue;
            // Scores run from -1 to 1 and are kept as 0 to 255 for the diagnostic image.
            using var heat = new Mat();
            scores.ConvertTo(heat, MatType.CV_8UC1, 127.5, 127.5);
            best = new MatchTemplateHeatmap(game, score, new Rect((int)(at.X / factor), (int)(at.Y / factor),
                (int)(scaled.Width / factor), (int)(scaled.Height / factor)), heat.ToBytes(".png"));
        }
        return (best is { Score: >= Threshold }, best);
    }

    public void Dispose()
    {
        template.Dispose(); scan.Dispose(); scaled.Dispose(); scores.Dispose();
    }
}

/// <summary>
/// Evidence of one verification scan: the best score, where it was found in frame pixels, and the
/// score map of that template size as a gray PNG (brighter is closer).
/// </summary>
internal sealed record MatchTemplateHeatmap(nint Game, double Score, Rect Match, byte[] Png);

/// <summary>
/// Confirms a verification window over time. Two matching scans at least 500 ms apart raise the
/// alert, once; three misses in a row re-arm it. A pause of more than 10 s between scans restarts
/// the count of matches.
/// </summary>
internal sealed class DaevaVerificationGate
{
    internal const int ConfirmingScans = 2;
    internal const long ConfirmMs = 500;
    internal const int ClearingScans = 3;
    internal const long MaxGapMs = 10_000;
    private int hits, misses;
    private long firstHit, last = -1;
    private bool raised;

    internal bool Observe(bool matched, long tickMs)
    {
        if (last >= 0 && tickMs - last > MaxGapMs) hits = 0;
        last = tickMs;
        if (!matched)
        {
            hits = 0;
            if (++misses >= ClearingScans) raised = false;
            return false;
        }
        misses = 0;
        if (hits++ == 0) firstHit = tickMs;
        if (raised || hits < ConfirmingScans || tickMs - firstHit < ConfirmMs) return false;
        return raised = true;
    }
}
