/*
 * Tracks where a grayscale mini-map frame sits on a world map and returns a ResourceMapTransform
 * for it. Read tries cheaper methods first: optical flow from the last seeded frame, then a
 * recovery reference built from that frame, then a stored reference crop, then an optional terrain
 * search, and finally the global alignment. A successful match is stored through Seed, which keeps
 * the frame, its corner points and the motion anchor that later flow offsets are composed onto.
 * PetMiniMapSnapshot saves each world's reference crop and matrix as JSON and builds a tracker
 * from them.
 */
using OpenCvSharp;
using AionDpsMeter.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obronex.Meter;

sealed class PetMiniMapTracking : IDisposable
{
    /// <summary>
    /// Built lazily from the previous frame while a placement exists, and dropped by every Seed so
    /// it always mirrors the last seeded frame.
    /// </summary>
    ResourceMapAlignment? recoveryReference;
    double[]? worldToRecovery;
    readonly bool broadReference;
    /// <summary>
    /// Frame and corner points from the last Seed; indices of points line up with the optical-flow
    /// output arrays in Follow.
    /// </summary>
    Mat previous = new(); Point2f[] points = [];
    ResourceMapAlignment? localReference;
    readonly byte[]? localImage;
    /// <summary>
    /// Maps coordinates in the padded square reference into world coordinates, so a match against
    /// localReference composes directly into a world placement.
    /// </summary>
    readonly double[]? worldToSquare;
    /// <summary>
    /// current is the last returned placement; motionAnchor is the placement of the frame held in
    /// previous, onto which flow offsets are composed.
    /// </summary>
    ResourceMapTransform? current, motionAnchor;
    /// <summary>
    /// nextAttempt throttles matching to once per 100 ms while nothing is tracked;
    /// nextTerrainAttempt limits terrain search to once per 2 s.
    /// </summary>
    DateTime last, nextAttempt, nextTerrainAttempt;
    internal bool Following { get; private set; }
    /// <summary>
    /// Crops outside 32 to 1024 pixels per side, or a matrix rejected by CompassGeometry.Valid,
    /// leave the tracker without a local reference. Otherwise the crop is centred in a black
    /// square; for example, 200×120 gives size 200, left 0 and top 40.
    /// </summary>
    internal PetMiniMapTracking(byte[]? image = null, double[]? matrix = null, bool broadReference = false)
    {
        this.broadReference = broadReference;
        if (image == null || !CompassGeometry.Valid(matrix)) return;
        using var crop = Cv2.ImDecode(image, ImreadModes.Grayscale);
        if (crop.Empty() || crop.Width < 32 || crop.Height < 32 || crop.Width > 1024 || crop.Height > 1024) return;
        int size = Math.Max(crop.Width, crop.Height);
        int left = (size - crop.Width) / 2, top = (size - crop.Height) / 2;
        using var square = new Mat(size, size, MatType.CV_8UC1, Scalar.Black);
        using (var area = new Mat(square, new Rect(left, top, crop.Width, crop.Height))) crop.CopyTo(area);
        localImage = square.ToBytes(".png");
        double scale = ResourceMapAlignment.MapSize / (double)size;
        worldToSquare = CompassGeometry.Compose([scale,0,left*scale,0,scale,top*scale], matrix);
    }
    internal string Diagnostic { get; private set; } = "Pas encore de lecture de mini-carte.";
    /// <summary>
    /// Following is true only when flow succeeded. probe skips the 100 ms throttle. allowGlobal
    /// false stops the global fallback, and the method returns null when every stage fails.
    /// </summary>
    internal ResourceMapTransform? Read(Mat image, ResourceMapAlignment global, DateTime now, bool terrainSearch = false, bool probe = false, bool allowGlobal = true)
    {
        Following = false;
        if (image.Empty() || image.Width < 32 || image.Height < 32) return null;
        // Flow and pixel comparisons need identical frame sizes, so a resized frame goes straight
        // to matching.
        if (current != null && image.Size() == previous.Size()) { var follow = Follow(image); if (follow != null) { Following = true; Diagnostic = "Terrain suivi entre deux images."; last = now; return current = follow; } }
        if (!probe && current == null && now < nextAttempt) return null;
        nextAttempt = now.AddMilliseconds(100);
        ResourceMapTransform? match = null;
        if (current != null && image.Size() == previous.Size())
        {
            if (recoveryReference == null)
            {
                // Pads the previous frame the same way the constructor pads the reference crop, so
                // worldToRecovery can be built with the same scale-and-offset step.
                int size=Math.Max(previous.Width,previous.Height), left=(size-previous.Width)/2, top=(size-previous.Height)/2;
                using var square=new Mat(size,size,MatType.CV_8UC1,Scalar.Black); using(var area=new Mat(square,new Rect(left,top,previous.Width,previous.Height))) previous.CopyTo(area);
                recoveryReference=new(square.ToBytes(".png"),true);
                double scale=ResourceMapAlignment.MapSize/(double)size;
                worldToRecovery=CompassGeometry.Compose([scale,0,left*scale,0,scale,top*scale],(motionAnchor??current).Matrix);
            }
            var recovered=recoveryReference.Match(image);
            if (recovered!=null && recoveryReference.TerrainVerified(image,recovered,.72)) match=new(CompassGeometry.Compose(recovered.Matrix,worldToRecovery!),recovered.Inliers,recovered.Matches);
        }
        if (match!=null) { Seed(image,match); last=now; Diagnostic="Mini-carte retrouvée après interruption."; return current=match; }
        EnsureReference();
        ResourceMapTransform? local=null;
        if (localReference!=null && worldToSquare!=null)
        {
            var candidate=localReference.Match(image);
            // A broad reference accepts terrain score .70 instead of .72 when at least 20 matches
            // are inliers and they make up at least 70%; for example, 21 of 30 passes (21 ≥ 20 and
            // 21 ≥ 21).
            bool trusted=candidate!=null && localReference.TerrainVerified(image,candidate,broadReference && candidate.Inliers>=20 && candidate.Inliers>=candidate.Matches*.70?.70:.72);
            double score=localReference.LastTerrainScore;
            Diagnostic=$"Référence mini-carte : {localReference.LastDiagnostic}, terrain={score:0.000}";
            if (candidate!=null && trusted) local=new(CompassGeometry.Compose(candidate.Matrix,worldToSquare),candidate.Inliers,candidate.Matches);
        }
        // Terrain search yields no feature matches, so the placement carries 0 inliers and 0
        // matches.
        if (local==null && terrainSearch && broadReference && localReference!=null && worldToSquare!=null && now>=nextTerrainAttempt)
        {
            nextTerrainAttempt=now.AddSeconds(2);
            var raw=localReference.MatchTerrain(image);
            Diagnostic+=" · "+localReference.RefinementDiagnostic;
            if (raw!=null) local=new(CompassGeometry.Compose(raw.Matrix,worldToSquare),0,0);
        }
        if (local == null && allowGlobal)
        {
            local = global.Match(image);
            // Without a local reference the diagnostic is replaced; otherwise the global result is
            // appended to the reference diagnostic.
            if (localReference == null) Diagnostic = "Référence mini-carte non calibrée.";
            Diagnostic += " · Fond global : " + global.LastDiagnostic;
        }
        if (local == null) return null;
        Seed(image, local); last = now; return current = local;
    }
    /// <summary>
    /// localImage survives ReleaseFeatures, so the reference features can be rebuilt here on
    /// demand.
    /// </summary>
    void EnsureReference() { if (localReference==null && localImage!=null) localReference=new(localImage,true); }
    internal bool CanRecover => localImage!=null || current!=null;
    internal bool FeaturesLoaded => localReference!=null || recoveryReference!=null;
    internal void ReleaseFeatures() { localReference?.Dispose(); localReference=null; recoveryReference?.Dispose(); recoveryReference=null; worldToRecovery=null; }
    /// <summary>
    /// Only the stored reference, verified at .72, is used here; no flow, recovery or global
    /// fallback.
    /// </summary>
    internal ResourceMapTransform? Reanchor(Mat image,DateTime now)
    {
        EnsureReference(); if (localReference==null || worldToSquare==null) return null;
        var raw=localReference.Match(image); if (raw==null || !localReference.TerrainVerified(image,raw,.72)) return null;
        var placed=new ResourceMapTransform(CompassGeometry.Compose(raw.Matrix,worldToSquare),raw.Inliers,raw.Matches);
        Seed(image,placed); last=now; current=placed; Diagnostic="Ancrage mini-carte recalculé sur référence vérifiée."; return placed;
    }
    /// <summary>
    /// Accepts an outside placement without verification and makes it the base for flow tracking.
    /// </summary>
    internal void Adopt(Mat image,ResourceMapTransform transform,DateTime now) { Seed(image,transform); current=transform; last=now; }
    internal void SeedForTest(Mat image,ResourceMapTransform transform,DateTime now) => Adopt(image,transform,now);
    void Seed(Mat image, ResourceMapTransform transform)
    {
        // Any recovery reference belongs to the old frame, so it is discarded here.
        motionAnchor = transform; recoveryReference?.Dispose(); recoveryReference=null; worldToRecovery=null;
        image.CopyTo(previous);
        using var mask = Mask(image);
        // Up to 160 corners with quality .012, at least 5 px apart, block size 5 and no Harris
        // score, taken only where the mask is white.
        points = Cv2.GoodFeaturesToTrack(image, 160, .012, 5, mask, 5, false, .04);
    }
    /// <summary>
    /// Blacks out the top 5 rows and a centred disc of radius 36% of the smaller side (at least
    /// 10); a 200×160 frame loses a disc of radius 57 at (100,80). Feature detection and the
    /// support area in Follow both ignore these regions.
    /// </summary>
    static Mat Mask(Mat image)
    {
        var size = image.Size(); var mask = new Mat(size, MatType.CV_8UC1, Scalar.White);
        Cv2.Rectangle(mask, new Rect(0, 0, size.Width, Math.Min(5, size.Height)), Scalar.Black, -1);
        Cv2.Circle(mask, new Point(size.Width / 2, size.Height / 2), Math.Max(10, (int)(Math.Min(size.Width, size.Height) * .36)), Scalar.Black, -1);
        return mask;
    }
    ResourceMapTransform? Follow(Mat image)
    {
        if (current == null || points.Length < 8) return null;
        // This is the root-mean-square difference per pixel. Below .25 the frame counts as
        // unchanged and the anchor is returned without optical flow.
        double change = Cv2.Norm(previous, image, NormTypes.L2) / Math.Sqrt(image.Total());
        if (change < .25) return motionAnchor ?? current;
        Point2f[] forward = [], backward = [];
        // Points are tracked forward and then back; a point is kept only if both passes succeed,
        // the error is under 30, it returns within √2 px of its start and it lands more than 4 px
        // inside the border.
        Cv2.CalcOpticalFlowPyrLK(previous, image, points, ref forward, out var valid, out var error);
        Cv2.CalcOpticalFlowPyrLK(image, previous, forward, ref backward, out var reverse, out _);
        int[] synchronised = [.. Enumerable.Range(0, points.Length).Where(i => valid[i] != 0 && reverse[i] != 0 && error[i] < 30 && Math.Pow(points[i].X - backward[i].X, 2) + Math.Pow(points[i].Y - backward[i].Y, 2) < 2 && forward[i].X > 4 && forward[i].Y > 4 && forward[i].X < image.Width - 4 && forward[i].Y < image.Height - 4)];
        // With 160 points, at least 72 must survive.
        if (synchronised.Length < 8 || synchronised.Length < points.Length * .45) return null;
        using var inliers = new Mat();
        using var startPoints = InputArray.Create(synchronised.Select(i => points[i]).ToArray());
        using var endPoints = InputArray.Create(synchronised.Select(i => forward[i]).ToArray());
        // RANSAC fits rotation, uniform scale and translation with a 1.5 px threshold, 2000
        // iterations, .99 confidence and 10 refinement passes.
        using var affine = Cv2.EstimateAffinePartial2D(startPoints, endPoints, inliers, RobustEstimationAlgorithms.RANSAC, 1.5, 2000, .99, 10);
        if (affine.Empty() || inliers.Empty()) return null;
        int[] kept = [.. Enumerable.Range(0, synchronised.Length).Where(i => inliers.At<byte>(i) != 0).Select(i => synchronised[i])];
        if (kept.Length < 8 || kept.Length < synchronised.Length * .65) return null;
        // Kept points must cover at least 30% of the width and the height, so a small cluster
        // cannot decide the motion.
        var spread=kept.Select(i=>forward[i]); if (spread.Max(p=>p.X)-spread.Min(p=>p.X)<image.Width*.30 || spread.Max(p=>p.Y)-spread.Min(p=>p.Y)<image.Height*.30) return null;
        var shifts = kept.Select(i => new Point2d(forward[i].X - points[i].X, forward[i].Y - points[i].Y)).ToArray();
        // Median shift; for an even count ElementAt(n/2) takes the upper middle value.
        double dx = shifts.Select(p => p.X).Order().ElementAt(shifts.Length / 2), dy = shifts.Select(p => p.Y).Order().ElementAt(shifts.Length / 2);
        int[] consensus = [.. kept.Where(i => double.Hypot(forward[i].X - points[i].X - dx, forward[i].Y - points[i].Y - dy) <= 1.5)];
        // If enough points agree within 1.5 px of the median shift and are spread widely, the
        // affine becomes a pure translation by their mean shift; otherwise the RANSAC fit is used
        // unchanged.
        if (consensus.Length >= 8 && consensus.Length >= synchronised.Length * .65)
        {
            var consensusPoints=consensus.Select(i=>forward[i]);
            if (consensusPoints.Max(p=>p.X)-consensusPoints.Min(p=>p.X)>=image.Width*.30 && consensusPoints.Max(p=>p.Y)-consensusPoints.Min(p=>p.Y)>=image.Height*.30)
            {
        // Keep the allowed XY motion but erase micro-rotation/scaling.
        affine.Set(0, 0, 1.0); affine.Set(0, 1, 0.0); affine.Set(1, 0, 0.0); affine.Set(1, 1, 1.0);
        affine.Set(0, 2, consensus.Average(i => (double)forward[i].X - points[i].X));
        affine.Set(1, 2, consensus.Average(i => (double)forward[i].Y - points[i].Y));
            }
        }
        // Row-major 2×3 matrix; for a similarity, the length of its first column is the scale.
        double[] m = [.. Enumerable.Range(0, 2).SelectMany(y => Enumerable.Range(0, 3).Select(x => affine.At<double>(y, x)))];
        double scale = Math.Sqrt(m[0] * m[0] + m[3] * m[3]);
        if (!CompassGeometry.Valid(m) || scale < .5 || scale > 2) return null;
        // Previous is warped by the motion together with an all-white image, which after masking
        // marks the pixels the warp actually covers.
        using var moved = new Mat(); using var support = new Mat(previous.Size(), MatType.CV_8UC1, Scalar.White); using var movedSupport = new Mat();
        Cv2.WarpAffine(previous, moved, affine, image.Size(), InterpolationFlags.Linear, BorderTypes.Constant);
        Cv2.WarpAffine(support, movedSupport, affine, image.Size(), InterpolationFlags.Linear, BorderTypes.Constant);
        using (var mask = Mask(image)) Cv2.BitwiseAnd(movedSupport, mask, movedSupport);
        // At least half of the frame must be covered, and the warped frame must correlate at 0.65
        // or better with the new one there.
        if (Cv2.CountNonZero(movedSupport) < image.Total() * .50 || Correlation(moved, image, movedSupport) < 0.65) return null;
        var following = new ResourceMapTransform(CompassGeometry.Compose(m, (motionAnchor ?? current).Matrix), kept.Length, synchronised.Length);
        // Small motion is not reseeded, so the next frame is again measured against the same
        // anchor instead of compounding tiny steps.
        if (double.Hypot(m[2], m[5]) >= 4 || Math.Abs(scale - 1) >= .01 || Math.Abs(m[1]) >= .01) Seed(image, following);
        return following;
    }
    /// <summary>
    /// Pearson correlation on every second pixel in each direction, using only mask values of 250
    /// or more so blended warp edges are skipped; fewer than 80 samples or near-zero variance gives
    /// 0.
    /// </summary>
    static double Correlation(Mat a, Mat b, Mat mask)
    {
        double count = 0, sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0;
        for (int y = 0; y < a.Height; y += 2) for (int x = 0; x < a.Width; x += 2)
            {
                if (mask.At<byte>(y, x) < 250) continue;
                double va = a.At<byte>(y, x), vb = b.At<byte>(y, x);
                count++; sa += va; sb += vb; saa += va * va; sbb += vb * vb; sab += va * vb;
            }
        double denominator = (saa - sa * sa / Math.Max(1, count)) * (sbb - sb * sb / Math.Max(1, count));
        return count < 80 || denominator < 1 ? 0 : (sab - sa * sb / count) / Math.Sqrt(denominator);
    }
    /// <summary>
    /// Clears tracking state but keeps the stored reference and its features for a later match.
    /// </summary>
    internal void Reset()
    {
        recoveryReference?.Dispose(); recoveryReference=null; worldToRecovery=null; current = motionAnchor = null; points = []; previous.Dispose(); previous = new(); last = nextAttempt = DateTime.MinValue;
    }
    public void Dispose()
    {
        recoveryReference?.Dispose();
        previous.Dispose(); localReference?.Dispose();
    }
}

sealed record PetMiniMapSnapshot(string World,double[] Matrix,byte[] Image)
{
    /// <summary>
    /// The world is parsed as an integer for the file name, while Load also requires the stored
    /// World string to equal the requested one.
    /// </summary>
    static string FileName(string world) => Path.Combine(Regions.Root,"pet-mini-map-references",int.Parse(world,CultureInfo.InvariantCulture)+".json");
    internal static PetMiniMapSnapshot? Load(string world)
    {
        try
        {
            var file=FileName(world);
            // Files above 4,000,000 bytes are refused before reading, and images must be 1 to
            // 2,999,999 bytes.
            if (!File.Exists(file) || new FileInfo(file).Length>4_000_000) return null;
            var snapshot=JsonSerializer.Deserialize<PetMiniMapSnapshot>(File.ReadAllText(file));
            return snapshot?.World==world && CompassGeometry.Valid(snapshot.Matrix) && snapshot.Image.Length is > 0 and < 3_000_000 ? snapshot : null;
        }
        catch (Exception error) when (error is IOException or JsonException) { return null; }
    }
    internal static void Save(string world,Mat crop,ResourceMapTransform placement)
    {
        var file=FileName(world); Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file+".tmp",JsonSerializer.Serialize(new PetMiniMapSnapshot(world,placement.Matrix,crop.ToBytes(".png"))));
        // Writing to a temporary file and then moving it over the target means the target is
        // replaced in one step rather than left half-written.
        File.Move(file+".tmp",file,true);
    }
    /// <summary>
    /// Trackers built from a snapshot use the default narrow reference, so the relaxed .70
    /// threshold and terrain search stay off.
    /// </summary>
    internal PetMiniMapTracking Tracker() => new(Image,Matrix);
}
