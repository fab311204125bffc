/*
 * Aligns a grayscale screen capture with a square map image and yields a ResourceMapTransform
 * whose six values map map pixels, in the 2048-pixel frame, to capture pixels. Match finds the
 * transform from scratch with SIFT keypoints, FLANN ratio matching and RANSAC, and keeps the
 * result while the capture's thumbnail stays nearly identical. MatchNear refines a known transform
 * by template correlation over a range of zooms, and MatchTerrain searches small captures by
 * multi-scale template matching on a reduced map. Verify scores a candidate by correlating the
 * warped map with the capture cell by cell, and TerrainVerified turns that score into a decision.
 * Map features are built lazily and can be dropped with ReleaseFeatures, after which they are
 * rebuilt; each call overwrites the diagnostic and score properties.
 */
using OpenCvSharp;
using OpenCvSharp.Features2D;
using OpenCvSharp.Flann;
using System.IO;

namespace Obronex.Meter;

// Recadrage de l'image d'écran sur la carte (terrain seul) : SIFT + FLANN sur un
// terrain 2048², RANSAC par affinité partielle.
internal sealed class ResourceMapAlignment : IDisposable
{
    /// <summary>
    /// Side of the square frame that all map coordinates use; the source image is stretched to it
    /// whatever its aspect ratio.
    /// </summary>
    internal const int MapSize = 2048;

    /// <summary>
    /// All-white map-sized mask shared by every instance and used by Verify when markers are not
    /// masked; warping it marks which capture pixels fall inside the map.
    /// </summary>
    private static readonly Lazy<Mat> terrainMask = new(() => new Mat(new Size(MapSize, MapSize), MatType.CV_8UC1, Scalar.White));

    private SIFT? frameFeatures;
    private Mat? verificationMask;
    private Mat descriptors = new();
    private KeyPoint[] keypoints = Array.Empty<KeyPoint>();
    private readonly Mat terrain = new();
    private readonly Mat featureImage = new();
    private readonly Mat thumbnail = new();
    /// <summary>
    /// Multiplier from feature-image pixels to map pixels: a 1024×768 source gives side 1024 and a
    /// factor of 2, while a source of 2048 pixels or more gives 1.
    /// </summary>
    private readonly double featureToMap;
    private readonly bool maskMarkers;
    private FlannBasedMatcher? matcher;
    private KDTreeIndexParams? indexParams;
    private SearchParams? searchParams;
    /// <summary>
    /// Last accepted Match result; the thumbnail, size and reuse counter decide whether it can be
    /// returned again.
    /// </summary>
    private ResourceMapTransform? cached;
    internal string LastDiagnostic { get; private set; } = "";
    internal string RefinementDiagnostic { get; private set; } = "";
    private int lastWidth, lastHeight;
    /// <summary>
    /// Consecutive reuses of cached, capped at 10, so a still image still gets a full match at
    /// least every eleventh call.
    /// </summary>
    private int unchangedReads;

    internal ResourceMapAlignment(byte[] image, bool maskMarkers = false)
    {
        this.maskMarkers = maskMarkers;
        // Restricts OpenCV's own parallelism to one thread; the setting applies to the whole
        // process, not just this instance.
        Cv2.SetNumThreads(1);
        using var source = Cv2.ImDecode(image, ImreadModes.Grayscale);
        if (source.Empty()) throw new InvalidDataException("Fond de carte illisible.");
        // Features are extracted at the source's own resolution up to 2048, so small sources are
        // not upscaled before SIFT.
        var side = Math.Min(MapSize, Math.Max(source.Width, source.Height));
        featureToMap = MapSize / (double)side;
        Cv2.Resize(source, terrain, new Size(MapSize, MapSize), 0, 0, InterpolationFlags.Linear);
        // When the source is at least 2048 wide or tall, featureImage stays empty and
        // EnsureFeatures works on terrain directly.
        if (side != MapSize)
            Cv2.Resize(source, featureImage, new Size(side, side), 0, 0, InterpolationFlags.Linear);
    }

    // Les points d'intérêt du fond de carte ne sont calculés que sur demande.
    private void EnsureFeatures()
    {
        if (matcher is not null) return;
        // Up to 8000 map keypoints; the other arguments are octave layers, contrast threshold,
        // edge threshold and sigma.
        using var sift = SIFT.Create(8000, 3, 0.04, 10, 1.6);
        var feature = featureImage.Empty() ? terrain : featureImage;
        using var featureMask = maskMarkers ? TerrainFeatureMask(feature) : null;
        sift.DetectAndCompute(feature, featureMask, out keypoints, descriptors);
        // Four randomized KD-trees searched with 64 checks; the parameter objects are kept as
        // fields so that ReleaseFeatures and Dispose can free them along with the matcher.
        indexParams = new KDTreeIndexParams(4);
        searchParams = new SearchParams(64, 0f, true);
        matcher = new FlannBasedMatcher(indexParams, searchParams);
        // Training builds the index once here, so each later KnnMatch only queries it.
        matcher.Add([descriptors]);
        matcher.Train();
    }

    // Les points d'intérêt et la table FLANN peuvent être libérés : ils sont
    // recalculés au prochain match.
    internal bool FeaturesLoaded => matcher is not null;

    /// <summary>
    /// Also frees the capture's SIFT detector, which Match recreates on demand.
    /// </summary>
    internal void ReleaseFeatures()
    {
        matcher?.Dispose();
        matcher = null;
        indexParams?.Dispose();
        indexParams = null;
        searchParams?.Dispose();
        searchParams = null;
        descriptors.Dispose();
        descriptors = new();
        keypoints = Array.Empty<KeyPoint>();
        frameFeatures?.Dispose();
        frameFeatures = null;
        // Clearing cached and the counter makes the next Match run a full detection, which
        // rebuilds the map features.
        cached = null;
        unchangedReads = 0;
    }

    // Masque des détails temporaires (repères, petites icônes, personnage) à exclure
    // des points d'intérêt.
    internal static Mat TerrainFeatureMask(Mat gray)
    {
        // Base entièrement autorisée : on n'ignore que des zones précises.
        var mask = new Mat(gray.Size(), MatType.CV_8UC1, Scalar.White);
        using var bgr = new Mat();
        Cv2.CvtColor(gray, bgr, ColorConversionCodes.GRAY2BGR);

        // Repères de la mini-carte.
        foreach (var blip in PetMiniMapBlips.Find(bgr))
            Cv2.Circle(mask, new((int)Math.Round(blip.X), (int)Math.Round(blip.Y)), 7, Scalar.Black, -1);

        // Petites icônes à peu près circulaires : masquées par un disque un peu plus
        // grand que leur contour.
        if (gray.Width <= 700 && gray.Height <= 700)
        {
            // Skipped for images over 700 pixels, so the mask of the 2048 terrain covers only
            // blips.
            using var edges = new Mat();
            // Canny thresholds 30 and 70 on the unblurred image turn small icon outlines into
            // contours.
            Cv2.Canny(gray, edges, 30, 70, 3, false);
            Cv2.FindContours(edges, out Point[][] contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);
            foreach (var c in contours)
            {
                var bounds = Cv2.BoundingRect(c);
                var contourArea = Cv2.ContourArea(c);
                var perimeter = Cv2.ArcLength(c, true);
                // Only outlines 3 to 13 pixels wide and high, with some area, are icon candidates;
                // anything else stays allowed in the mask.
                if (bounds.Width < 3 || bounds.Width > 13 || bounds.Height < 3 || bounds.Height > 13
                    || contourArea < 3 || perimeter <= 0)
                    continue;
                var aspectRatio = (double)bounds.Width / bounds.Height;
                if (aspectRatio < 0.65 || aspectRatio > 1.55)
                    continue;
                // Circularity is 1 for a perfect circle and about 0.785 for a square, so the 0.5
                // floor keeps roughly round icons and drops thin or jagged outlines.
                var circularity = 4.0 * Math.PI * contourArea / (perimeter * perimeter);
                if (circularity < 0.50) continue;
                // The radius is half the larger side plus 3: a 10×8 icon gets a disk of radius 8
                // around its box center.
                Cv2.Circle(mask, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2,
                    Math.Max(bounds.Width, bounds.Height) / 2 + 3, Scalar.Black, -1);
            }

            // Personnage au centre de la vue.
            Cv2.Circle(mask, new(gray.Width / 2, gray.Height / 2), 30, Scalar.Black, -1);
        }

        // Black areas are excluded and white ones kept; the caller owns the returned Mat and
        // disposes it.
        return mask;
    }

    // Recalage SIFT de la capture sur le fond de carte (affinité partielle RANSAC) ;
    // le résultat est réutilisé tant que la vignette de la capture ne change guère.
    internal ResourceMapTransform? Match(Mat gray)
    {
        // Reset first so that every early return reports a match that was not reused.
        LastMatchReused = false;
        if (gray.Empty() || gray.Width < 80 || gray.Height < 80) return null;
        using var thumb = new Mat();
        Cv2.Resize(gray, thumb, new(128, 128), 0, 0, InterpolationFlags.Linear);
        // The L1 norm divided by Total is the mean absolute grey difference per pixel; below a
        // quarter of a grey level, with the same capture size and fewer than 10 reuses, the cached
        // transform is returned.
        if (cached is not null && lastWidth == gray.Width && lastHeight == gray.Height && !thumbnail.Empty()
            && unchangedReads < 10 && Cv2.Norm(thumbnail, thumb, NormTypes.L1) / thumb.Total() < 0.25)
        {
            unchangedReads++;
            LastMatchReused = true;
            return cached;
        }
        // From here the cache is invalid even if matching fails, and the new thumbnail becomes the
        // reference for the following calls.
        cached = null;
        unchangedReads = 0;
        thumb.CopyTo(thumbnail);
        lastWidth = gray.Width;
        lastHeight = gray.Height;
        // Captures are reduced so their longer side is at most 1100: 1920×1080 gives a factor of
        // about 0.573, while 600×400 keeps 1.
        var factor = Math.Min(1d, 1100d / Math.Max(gray.Width, gray.Height));
        using var image = new Mat();
        Cv2.Resize(gray, image, new Size(), factor, factor, InterpolationFlags.Linear);
        var compact = gray.Width <= 700 && gray.Height <= 700;
        // Small captures, up to 700 on both sides, need only 4 descriptors, pairs and inliers
        // instead of 16, and get looser ratio and spread limits below.
        var need = compact ? 4 : 16;
        frameFeatures ??= SIFT.Create(3000, 3, 0.04, 10, 1.6);
        using var frameDescriptors = new Mat();
        using var frameMask = maskMarkers ? TerrainFeatureMask(image) : null;
        frameFeatures.DetectAndCompute(image, frameMask, out var queryKeypoints, frameDescriptors);
        // Checked before EnsureFeatures, so a featureless capture never causes the map index to be
        // built.
        if (frameDescriptors.Rows < need) return null;
        EnsureFeatures();
        // Ratio test: the best map neighbour must be closer than 0.75 (compact) or 0.7 times the
        // second one's distance; queries with fewer than two neighbours are dropped.
        var pairs = matcher!.KnnMatch(frameDescriptors, 2).Where(p => p.Length == 2
            && p[0].Distance < (compact ? 0.75 : 0.7) * p[1].Distance).Select(p => p[0]).ToArray();
        LastDiagnostic = $"pairs={pairs.Length}, query={frameDescriptors.Rows}";
        if (pairs.Length < need) return null;
        using var mask = new Mat();
        // Sources are map keypoints converted to map pixels with featureToMap; targets are
        // keypoints in the reduced capture, so the estimate maps map pixels to reduced-capture
        // pixels.
        using var source = InputArray.Create(pairs.Select(p => new Point2f(
            (float)(keypoints[p.TrainIdx].Pt.X * featureToMap),
            (float)(keypoints[p.TrainIdx].Pt.Y * featureToMap))).ToArray());
        using var target = InputArray.Create(pairs.Select(p => queryKeypoints[p.QueryIdx].Pt).ToArray());
        // Rotation, uniform scale and translation only, with a 3-pixel RANSAC threshold, 2000
        // iterations, 0.99 confidence and 10 refinement iterations; mask gets one nonzero byte per
        // inlier pair.
        using var affine = Cv2.EstimateAffinePartial2D(source, target, mask,
            RobustEstimationAlgorithms.RANSAC, 3, 2000, 0.99, 10);
        if (affine.Empty() || mask.Empty()) return null;
        var inliers = Enumerable.Range(0, pairs.Length).Where(i => mask.At<byte>(i) != 0).ToArray();
        LastDiagnostic = $"pairs={pairs.Length}, inliers={inliers.Length}";
        // Inliers must reach need and half of all ratio-test pairs, so 40 pairs need 20 inliers.
        if (inliers.Length < need || inliers.Length < pairs.Length * 0.5) return null;
        // Rejette une affinité portée par trop peu de points distincts ou par une
        // emprise trop petite à l'écran.
        var keptScene = inliers.Select(i => queryKeypoints[pairs[i].QueryIdx].Pt).ToArray();
        // Positions are counted by whole pixel, so keypoints on the same spot count once; spans
        // are in reduced-capture pixels, 20 by 10 for compact captures and 35 by 35 otherwise.
        if (keptScene.Select(p => ((int)p.X, (int)p.Y)).Distinct().Count() < (compact ? 3 : 8)
            || keptScene.Max(p => p.X) - keptScene.Min(p => p.X) < (compact ? 20 : 35)
            || keptScene.Max(p => p.Y) - keptScene.Min(p => p.Y) < (compact ? 10 : 35)) return null;
        // Dividing all six entries by factor turns the mapping onto the reduced capture into one
        // onto the full capture: with factor 0.5 a translation of 100 becomes 200.
        var values = Enumerable.Range(0, 2).SelectMany(y => Enumerable.Range(0, 3)
            .Select(x => affine.At<double>(y, x) / factor)).ToArray();
        // For a rotation-plus-scale matrix the first column's length is the scale, in capture
        // pixels per map pixel; a fit outside 0.025 to 32 is rejected.
        var partialScale = Math.Sqrt(values[0] * values[0] + values[3] * values[3]);
        if (values.Any(v => !double.IsFinite(v))
            || partialScale < 0.025 || partialScale > 32) return null;
        var result = new ResourceMapTransform(values, inliers.Length, pairs.Length)
        { TrackingPoints = keptScene.Select(p => new Point2f((float)(p.X / factor), (float)(p.Y / factor))).ToArray() };
        // Le mode compact exige aussi une concordance avec le terrain.
        if (compact && !TerrainVerified(gray, result, 0.7))
            return null;
        // Compact : les points de suivi sont pris sur toute la capture.
        if (compact)
            result = result with
            { TrackingPoints = Cv2.GoodFeaturesToTrack(gray, 180, 0.015, 6, null, 5, false, 0.04) };
        // Only a fully accepted result is cached; every rejection above leaves cached null.
        return cached = result;
    }

    // Vrai si le dernier Match a renvoyé le résultat en cache.
    internal bool LastMatchReused { get; private set; }

    // Support du dernier Verify : nombre de cellules concordantes et emprise relative
    // de ces cellules (largeur, hauteur).
    internal (int matchedCells, double widthFrac, double heightFrac) LastTerrainSupport { get; private set; }

    // Score médian de concordance des cellules, mis à jour à chaque Verify.
    internal double LastTerrainScore { get; private set; }

    // Vérifie qu'un transform correspond au terrain. Avec le masquage des repères, un
    // score plus bas est accepté si les inliers sont nombreux et le support étendu.
    internal bool TerrainVerified(Mat image, ResourceMapTransform transform, double minimum = 0.72)
    {
        // LastTerrainScore is stored even when the transform is rejected, and Verify also
        // refreshes the LastTerrainSupport used below.
        LastTerrainScore = Verify(image, transform);
        if (LastTerrainScore >= minimum)
            return true;
        // The fallback applies only with marker masking: transforms from MatchTerrain carry 0
        // inliers and can never pass this way.
        return maskMarkers && LastTerrainScore >= 0.55
            && transform.Inliers >= 8 && transform.Inliers >= transform.Matches * 0.75
            && LastTerrainSupport.matchedCells >= 12
            && LastTerrainSupport.widthFrac >= 0.55 && LastTerrainSupport.heightFrac >= 0.5;
    }

    // Recale autour d'un transform déjà connu par corrélation de gabarit : échelle 1.0
    // puis 0.5 à 2.45 par pas de 0.05.
    internal ResourceMapTransform? MatchNear(Mat image, ResourceMapTransform prior)
    {
        // Works on a copy whose longer side is at most 320 pixels; dividing by factor returns to
        // full-capture pixels.
        var factor = Math.Min(1d, 320d / Math.Max(image.Width, image.Height));
        var size = new Size((int)Math.Round(image.Width * factor), (int)Math.Round(image.Height * factor));
        using var screen = new Mat();
        Cv2.Resize(image, screen, size, 0, 0, InterpolationFlags.Linear);
        Cv2.GaussianBlur(screen, screen, new Size(5, 5), 0);
        // Wide captures use a window from 28% to 90% of the width and 15% to 85% of the height;
        // other captures drop an 8-pixel border.
        var roi = image.Width > 800
            ? new Rect((int)(size.Width * 0.28), (int)(size.Height * 0.15),
                (int)(size.Width * 0.62), (int)(size.Height * 0.7))
            : new Rect(8, 8, size.Width - 16, size.Height - 16);
        using var crop = new Mat(screen, roi);
        Cv2.MeanStdDev(crop, out _, out var variation);
        // A standard deviation under 5 grey levels leaves too little texture to correlate, so no
        // refinement is tried.
        if (variation.Val0 < 5) return null;
        // An 80-pixel margin on each side of the warped map lets the crop be found shifted away
        // from where the prior places it.
        var border = new Size(size.Width + 160, size.Height + 160);
        var best = -1d;
        ResourceMapTransform? bestTransform = null;
        // Zoom 1.0 is tried first, then 39 more from 0.5 to 2.45 in steps of 0.05, leaving out the
        // 1.0 already tried.
        foreach (var zoom in new[] { 1d }.Concat(Enumerable.Range(0, 40).Select(i => 0.5 + i * 0.05)
            .Where(z => Math.Abs(z - 1) > 0.01)))
        {
            var matrix = prior.Matrix;
            // Scales the prior about the capture center: a map point landing at p now lands at
            // center + zoom·(p − center), so zoom 2 doubles distances from the center without
            // moving it.
            var scaled = new[] { matrix[0] * zoom, matrix[1] * zoom, matrix[2] * zoom + (1 - zoom) * image.Width / 2,
                matrix[3] * zoom, matrix[4] * zoom, matrix[5] * zoom + (1 - zoom) * image.Height / 2 };
            using var transform = new Mat(2, 3, MatType.CV_64FC1);
            for (var y = 0; y < 2; y++)
                for (var x = 0; x < 3; x++)
                    transform.Set(y, x, scaled[y * 3 + x] * factor + (x == 2 ? 80 : 0));
            using var warped = new Mat();
            Cv2.WarpAffine(terrain, warped, transform, border, InterpolationFlags.Linear);
            Cv2.GaussianBlur(warped, warped, new Size(5, 5), 0);
            using var response = new Mat();
            Cv2.MatchTemplate(warped, crop, response, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(response, out _, out var maximum, out _, out var peak);
            // A zoom replaces the current best only if its correlation peak is at least 0.6 and
            // higher than the best verified one so far.
            if (!double.IsFinite(maximum) || maximum < 0.6 || maximum <= best) continue;
            // With an exact prior the peak sits at (80 + roi.X, 80 + roi.Y); any offset is removed
            // from the translation in full-capture pixels, so a peak 4 pixels further right at
            // factor 0.25 moves the map 16 pixels left.
            scaled[2] += (80 + roi.X - peak.X) / factor;
            scaled[5] += (80 + roi.Y - peak.Y) / factor;
            var candidate = new ResourceMapTransform(scaled, prior.Inliers, prior.Matches);
            var verified = Verify(image, candidate);
            // A median cell correlation of 0.55 is also required, and best rises only for
            // candidates that pass.
            if (verified < 0.55) continue;
            best = maximum;
            bestTransform = candidate;
            RefinementDiagnostic = $"template={maximum:F3} score={verified:F3} zoom={zoom:F2}";
        }
        if (bestTransform is null) return null;
        using var mask = new Mat(screen.Size(), MatType.CV_8UC1, Scalar.Black);
        Cv2.Rectangle(mask, roi, Scalar.White, -1);
        // New tracking points are corners of the blurred reduced capture inside the window, scaled
        // back to full-capture pixels.
        var corners = Cv2.GoodFeaturesToTrack(screen, 180, 0.025, 8, mask, 5, false, 0.04);
        return bestTransform with { TrackingPoints = corners.Select(p => new Point2f(
            (float)(p.X / factor), (float)(p.Y / factor))).ToArray() };
    }

    // Recalage par corrélation de gabarit de la capture (sans ses bords) sur le terrain
    // réduit, sur une gamme d'échelles. Refuse une vue sans texture et les matchs ambigus.
    internal ResourceMapTransform? MatchTerrain(Mat image)
    {
        if (image.Width is < 100 or > 700 || image.Height is < 100 or > 700)
            return null;
        // Drops 10 pixels on the left, right and top and 24 at the bottom; crop.X and crop.Y
        // return in the final translation.
        var crop = new Rect(10, 10, image.Width - 20, image.Height - 34);
        using var view = new Mat(image, crop);
        Cv2.MeanStdDev(view, out _, out var texture);
        if (texture.Val0 < 8) return null;
        using var reference = new Mat();
        // The map is reduced to 768 pixels, 0.375 of its frame, so zoomed views of up to 700
        // pixels fit inside it.
        Cv2.Resize(terrain, reference, new Size(768, 768), 0, 0, InterpolationFlags.Linear);
        Cv2.GaussianBlur(reference, reference, new Size(5, 5), 0);
        // best starts at 0.68, so only peaks above it count, and bestZoom stays 0 until some zoom
        // gets one.
        double best = 0.68, bestZoom = 0, runner = -1;
        var location = new Point();
        var tested = new System.Collections.Generic.HashSet<int>();
        void Try(double zoom)
        {
            // Zooms are keyed to four decimals, so the fine pass skips zooms the coarse pass
            // already tried.
            if (!tested.Add((int)Math.Round(zoom * 10_000))) return;
            var width = (int)Math.Round(view.Width * zoom);
            var height = (int)Math.Round(view.Height * zoom);
            if (width < 40 || height < 40 || width > 700 || height > 700) return;
            using var scaled = new Mat();
            Cv2.Resize(view, scaled, new Size(width, height), 0, 0, InterpolationFlags.Linear);
            Cv2.GaussianBlur(scaled, scaled, new Size(5, 5), 0);
            using var response = new Mat();
            Cv2.MatchTemplate(reference, scaled, response, TemplateMatchModes.CCoeffNormed);
            Cv2.MinMaxLoc(response, out _, out var maximum, out _, out var peak);
            if (!double.IsFinite(maximum) || maximum <= best) return;
            // The runner-up is the highest response outside a square around the peak, whose
            // half-side is a third of the template's smaller side and at least 12; filling the
            // square with −1 keeps it out of MinMaxLoc.
            var exclude = Math.Max(12, Math.Min(width, height) / 3);
            using var runnerMask = response.Clone();
            Cv2.Rectangle(runnerMask, new Rect(
                Math.Max(0, peak.X - exclude), Math.Max(0, peak.Y - exclude),
                Math.Min(response.Width, peak.X + exclude + 1) - Math.Max(0, peak.X - exclude),
                Math.Min(response.Height, peak.Y + exclude + 1) - Math.Max(0, peak.Y - exclude)),
                Scalar.All(-1), -1);
            Cv2.MinMaxLoc(runnerMask, out double _, out double secondMaximum);
            best = maximum; bestZoom = zoom; runner = secondMaximum; location = peak;
        }
        for (var zoom = 0.2; zoom <= 1.4; zoom += 0.04) Try(zoom);
        if (bestZoom == 0) return null;
        var coarseZoom = bestZoom;
        // Fine pass from 0.04 below to 0.04 above the coarse winner, in steps of 0.004 and never
        // below 0.15.
        for (var zoom = Math.Max(0.15, coarseZoom - 0.04); zoom <= coarseZoom + 0.04; zoom += 0.004)
            Try(zoom);
        // Ambiguous matches are rejected: a peak of 0.80 with a runner-up of 0.78 fails the 0.04
        // margin.
        if (best - runner < 0.04) return null;
        // A view pixel s lands at location + (s − crop)·z in the reduced map, that is map·0.375,
        // so capture = map·0.375/z + crop − location/z; bestZoom 0.5 gives a scale of 0.75.
        var mapPerScreen = 0.375 / bestZoom;
        var result = new ResourceMapTransform(
            [mapPerScreen, 0, crop.X - location.X / bestZoom,
             0, mapPerScreen, crop.Y - location.Y / bestZoom], 0, 0);
        var verified = Verify(image, result);
        RefinementDiagnostic = $"terrain-template={best:F3}, margin={best - runner:F3}, verified={verified:F3}";
        // Inlier and match counts are 0 here, so acceptance rests on Verify alone.
        return verified >= 0.72 ? result : null;
    }

    // Corrélation par cellules entre le fond de carte projeté et la capture ; renvoie
    // la médiane des cellules valides.
    internal double Verify(Mat image, ResourceMapTransform transform)
    {
        var factor = Math.Min(1d, 320d / Math.Max(image.Width, image.Height));
        var size = new Size((int)Math.Round(image.Width * factor), (int)Math.Round(image.Height * factor));
        using var screen = new Mat();
        Cv2.Resize(image, screen, size, 0, 0, InterpolationFlags.Linear);
        using var expected = new Mat();
        using var mask = new Mat();
        using var warp = new Mat(2, 3, MatType.CV_64FC1);
        for (var y = 0; y < 2; y++)
            for (var x = 0; x < 3; x++)
                warp.Set(y, x, transform.Matrix[y * 3 + x] * factor);
        Cv2.WarpAffine(terrain, expected, warp, size, InterpolationFlags.Linear);
        // With marker masking, the terrain mask is computed once and kept in verificationMask.
        var terrainEdgeMask = maskMarkers ? (verificationMask ??= TerrainFeatureMask(terrain)) : terrainMask.Value;
        // Nearest interpolation keeps the mask binary; pixels outside the map become 0 and are
        // left out of every cell.
        Cv2.WarpAffine(terrainEdgeMask, mask, warp, size, InterpolationFlags.Nearest);
        // Les repères temporaires sont aussi masqués sur la capture.
        if (maskMarkers)
        {
            using var volatileMap = TerrainFeatureMask(image);
            using var volatileMask = new Mat();
            // The capture's mask is built at full size, then resized to the reduced grid before
            // the intersection.
            Cv2.Resize(volatileMap, volatileMask, size, 0, 0, InterpolationFlags.Nearest);
            Cv2.BitwiseAnd(mask, volatileMask, mask);
        }
        Cv2.GaussianBlur(screen, screen, new Size(5, 5), 0);
        Cv2.GaussianBlur(expected, expected, new Size(5, 5), 0);
        // Plein écran : la comparaison se limite à l'enveloppe convexe des points de suivi.
        if (image.Width > 800 && transform.TrackingPoints.Length >= 16)
        {
            using var keep = new Mat(size, MatType.CV_8UC1, Scalar.Black);
            var projected = transform.TrackingPoints.Select(p =>
                new Point((int)Math.Round(p.X * factor), (int)Math.Round(p.Y * factor))).ToArray();
            // A hull of fewer than 3 points leaves the mask unchanged.
            var hull = Cv2.ConvexHull(projected);
            if (hull.Length >= 3)
            {
                Cv2.FillConvexPoly(keep, hull, Scalar.White);
                Cv2.BitwiseAnd(mask, keep, mask);
            }
        }
        var strongCells = new List<Point>();
        var scores = new List<double>();
        // Plein écran : les marges gauche et haute sont ignorées.
        var (left, top) = image.Width > 800 ? ((int)(size.Width * 0.25), (int)(size.Height * 0.12)) : (5, 5);
        for (var y = top; y < size.Height - 10; y += 32)
            for (var x = left; x < size.Width - 10; x += 32)
            {
                double n = 0, sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
                // Each 32-pixel cell is sampled every other pixel in both directions, giving up to
                // 256 samples.
                for (var yy = y; yy < Math.Min(y + 32, size.Height - 10); yy += 2)
                    for (var xx = x; xx < Math.Min(x + 32, size.Width - 10); xx += 2)
                    {
                        if (mask.At<byte>(yy, xx) == 0) continue;
                        var a = screen.At<byte>(yy, xx);
                        var b = expected.At<byte>(yy, xx);
                        n++;
                        sa += a; sb += b; saa += a * a; sbb += b * b; sab += a * b;
                    }
                // A cell counts only with at least 80 unmasked samples and, on both images, a
                // variance above 9, a standard deviation of 3 grey levels; flat cells would make
                // the correlation unstable.
                if (n < 80 || saa - sa * sa / n < n * 9 || sbb - sb * sb / n < n * 9) continue;
                // Pearson correlation from the running sums, between −1 and 1; cells of 0.8 or
                // more are strong and feed the support.
                var correlation = (sab - sa * sb / n) / Math.Sqrt((saa - sa * sa / n) * (sbb - sb * sb / n));
                scores.Add(correlation);
                if (correlation >= 0.8) strongCells.Add(new Point(x, y));
            }
        // Spans are measured between cell origins: two adjacent strong cells give 32 divided by
        // the reduced width, and a single cell gives 0.
        LastTerrainSupport = strongCells.Count == 0 ? (0, 0, 0)
            : (strongCells.Count, (strongCells.Max(p => p.X) - strongCells.Min(p => p.X)) / (double)size.Width,
               (strongCells.Max(p => p.Y) - strongCells.Min(p => p.Y)) / (double)size.Height);
        // Fewer than 3 valid cells score 0; otherwise the result is the middle value after
        // sorting, the upper middle one for even counts, so 4 scores give the third smallest.
        return scores.Count < 3 ? 0 : scores.Order().ElementAt(scores.Count / 2);
    }

    /// <summary>
    /// The static terrainMask is shared by all instances and is not freed here.
    /// </summary>
    public void Dispose()
    {
        verificationMask?.Dispose();
        matcher?.Dispose();
        indexParams?.Dispose();
        searchParams?.Dispose();
        descriptors.Dispose();
        frameFeatures?.Dispose();
        terrain.Dispose();
        featureImage.Dispose();
        thumbnail.Dispose();
    }
}
