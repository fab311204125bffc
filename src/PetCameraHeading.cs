/*
 * Estimates a heading angle by finding two bright radial strokes that meet near the image centre,
 * like the arms of a chevron. Analyse casts rays around the centre and keeps those lined with
 * bright, locally contrasting pixels. It then thins them to distinct directions and scores each
 * pair with a plausible opening by how much brighter the wedge between them is than the outside.
 * The best pair's bisector is the heading, or null when nothing qualifies or a distant rival
 * scores nearly as well.
 */
using OpenCvSharp;

namespace Obronex.Meter;

internal static class PetCameraHeading
{
    internal sealed record Ray(double Angle, double Length, double Offset);
    internal sealed record Pair(double Angle, double Spread, double Contrast, double Score);
    internal sealed record Reading(double? Angle, Ray[] Rays, Pair[] Pairs);

    /// <summary>
    /// Wraps an angle in radians into -π to π via atan2, so differences compare by the shortest
    /// turn; for example 3π/2 becomes -π/2.
    /// </summary>
    internal static double Delta(double value) => Math.Atan2(Math.Sin(value), Math.Cos(value));

    internal static double? Read(Mat image) => Analyse(image).Angle;

    internal static Reading Analyse(Mat image)
    {
        // Frames under 100 pixels on either side give a reading with no angle and no rays or
        // pairs.
        if (image.Empty() || image.Width < 100 || image.Height < 100) return new Reading(null, Array.Empty<Ray>(), Array.Empty<Pair>());
        using var gray = new Mat();
        if (image.Channels() == 1) image.CopyTo(gray); else Cv2.CvtColor(image, gray, ColorConversionCodes.BGR2GRAY);
        var center = new Point2d(gray.Width / 2.0, gray.Height / 2.0);
        var bound = Math.Min(gray.Width, gray.Height);
        var bytes = new byte[gray.Width * gray.Height];
        // Copies row by row because a Mat row can be padded beyond its width; Pixel reads this
        // flat buffer.
        for (var row = 0; row < gray.Height; row++) System.Runtime.InteropServices.Marshal.Copy(gray.Ptr(row), bytes, row * gray.Width, gray.Width);
        // Pixel treats off-image points as 0, while PolarPixel returns NaN so the pair test can
        // skip them.
        double Pixel(double x, double y) { var xi = (int)Math.Round(x); var yi = (int)Math.Round(y); return xi < 0 || yi < 0 || xi >= gray.Width || yi >= gray.Height ? 0 : bytes[yi * gray.Width + xi]; }
        double PolarPixel(double angle, double radius) { var xi = (int)Math.Round(center.X + Math.Cos(angle) * radius); var yi = (int)Math.Round(center.Y + Math.Sin(angle) * radius); return xi < 0 || yi < 0 || xi >= gray.Width || yi >= gray.Height ? double.NaN : gray.At<byte>(yi, xi); }
        var rays = new List<Ray>();
        // 720 half-degree steps cover the full circle.
        for (var index = 0; index < 720; index++)
        {
            var angle = index * Math.PI / 360.0;
            var dx = Math.Cos(angle);
            var dy = Math.Sin(angle);
            double brightness = 0;
            var brightSamples = 0;
            var total = 0;
            // With a 400-pixel short side, this samples radius 52 to 182.5 (88 samples), so a ray
            // needs 36 bright samples to pass.
            for (var radius = Math.Max(29, bound * 0.13); radius < bound * 0.46; radius += 1.5)
            {
                var x = center.X + dx * radius;
                var y = center.Y + dy * radius;
                // Takes the brightest of the point and its two one-pixel perpendicular neighbours,
                // compared against the mean five pixels out each side, so a thin bright line gives
                // high contrast.
                var value = Math.Max(Pixel(x, y), Math.Max(Pixel(x - dy, y + dx), Pixel(x + dy, y - dx)));
                var side = (Pixel(x - dy * 5, y + dx * 5) + Pixel(x + dy * 5, y - dx * 5)) / 2.0;
                var contrast = value - side;
                brightness += Math.Max(0, contrast);
                if (value >= 155 && contrast >= 10) brightSamples++;
                total++;
            }
            // Length is mean positive contrast weighted by the bright fraction.
            if (brightSamples >= total * 0.4) rays.Add(new Ray(Delta(angle), brightness / total * brightSamples / total, 0));
        }
        var uniqueRays = new List<Ray>();
        // Strongest rays come first; any ray within 6 degrees of a kept one is dropped, and at
        // most 16 are kept.
        foreach (var candidate in rays.OrderByDescending(r => r.Length))
        {
            if (uniqueRays.Any(r => Math.Abs(Delta(r.Angle - candidate.Angle)) < 6.0 * Math.PI / 180.0)) continue;
            uniqueRays.Add(candidate);
            if (uniqueRays.Count >= 16) break;
        }
        var shortlist = uniqueRays.ToArray();
        var pairs = new List<Pair>();
        for (var first = 0; first < shortlist.Length; first++) for (var second = first + 1; second < shortlist.Length; second++)
        {
            var candidateFirst = shortlist[first];
            var candidateSecond = shortlist[second];
            var spread = Delta(candidateSecond.Angle - candidateFirst.Angle);
            var magnitude = Math.Abs(spread);
            if (magnitude is < 54.0 * Math.PI / 180 or > 131.4 * Math.PI / 180) continue;
            var sign = Math.Sign(spread);
            double contrast = 0; var samples = 0;
            for (var radius = Math.Max(30, bound * 0.16); radius < bound * 0.43; radius += 8)
            {
                foreach (var item in new[] { (candidateFirst.Angle, sign), (candidateSecond.Angle, sign: -sign) })
                {
                    // Samples 0.1 radian either side of each ray, with sign turning inner toward
                    // the other ray, so positive contrast means the wedge is brighter inside.
                    var inner = PolarPixel(item.Angle + item.sign * .1, radius); var outer = PolarPixel(item.Angle - item.sign * .1, radius);
                    if (double.IsFinite(inner) && double.IsFinite(outer)) { contrast += inner - outer; samples++; }
                }
            }
            if (samples < 8) continue;
            contrast /= samples;
            var score = (candidateFirst.Length + candidateSecond.Length) * Math.Max(0, contrast) / (1 + (candidateFirst.Offset + candidateSecond.Offset) * .2);
            // The pair angle is the bisector: the first ray plus half the signed spread.
            pairs.Add(new Pair(Delta(candidateFirst.Angle + spread / 2), magnitude, contrast, score));
        }
        var ranked = pairs.Where(p => p.Contrast >= 5).OrderByDescending(p => p.Score).ToArray();
        var best = ranked.FirstOrDefault();
        // Another pair more than 30 degrees away scoring above 85% of the best makes the result
        // ambiguous.
        var ambiguous = best is not null && ranked.Skip(1).Any(p => Math.Abs(Delta(p.Angle - best.Angle)) > 30 * Math.PI / 180 && p.Score > best.Score * .85);
        return new Reading(best is null || ambiguous ? null : best.Angle, shortlist, pairs.OrderByDescending(p => p.Score).Take(12).ToArray());
    }
}
