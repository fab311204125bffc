using OpenCvSharp;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class VisionTests
{
    /// <summary>A map of random shapes, so feature matching has terrain to hold on to.</summary>
    internal static Mat Terrain(int size, int seed = 7)
    {
        var random = new Random(seed);
        var map = new Mat(size, size, MatType.CV_8UC1, Scalar.All(90));
        for (var i = 0; i < size * size / 2500; i++)
        {
            var at = new Point(random.Next(size), random.Next(size));
            var shade = Scalar.All(random.Next(256));
            if (random.Next(2) == 0) Cv2.Circle(map, at, random.Next(4, 24), shade, -1);
            else Cv2.Rectangle(map, new Rect(at.X, at.Y, random.Next(6, 40), random.Next(6, 40)), shade, -1);
        }
        Cv2.GaussianBlur(map, map, new Size(3, 3), 0);
        return map;
    }

    [Fact]
    public void MenuOpensOnTwoReadingsAndClosesOnlyAfterALastingAbsence()
    {
        var state = new GameMenuVisibilityState();
        state.Observe(true, 0);
        Assert.False(state.IsOpen);
        state.Observe(true, 20);
        Assert.False(state.IsOpen); // two readings, but under 40 ms apart
        state.Observe(true, 80);
        Assert.True(state.IsOpen);
        // Three misses, then a hit: a brief miss never closes the menu.
        foreach (var at in new long[] { 160, 240, 320 }) state.Observe(false, at);
        state.Observe(true, 400);
        Assert.True(state.IsOpen);
        // Four misses spanning 240 ms or more close it.
        foreach (var at in new long[] { 480, 560, 640 }) state.Observe(false, at);
        Assert.True(state.IsOpen);
        state.Observe(false, 720);
        Assert.False(state.IsOpen);
        // Unknown readings keep it open until 3 s pass without evidence.
        state.Observe(true, 800); state.Observe(true, 900);
        state.Observe(null, 2000);
        Assert.True(state.IsOpen);
        state.Observe(null, 3900);
        Assert.False(state.IsOpen);
    }

    [Fact]
    public void GrayFrameConvertsColourCapturesAndKeepsGrayOnes()
    {
        using var bgra = new Mat(4, 4, MatType.CV_8UC4, new Scalar(255, 0, 0, 255));
        using (var frame = new MenuGrayFrame(bgra))
        {
            Assert.Equal(1, frame.Image.Channels());
            Assert.Equal(29, frame.Image.At<byte>(0, 0)); // blue weighs 0.114
        }
        using var gray = new Mat(4, 4, MatType.CV_8UC1, Scalar.All(7));
        using var same = new MenuGrayFrame(gray);
        Assert.Same(gray, same.Image);
    }

    /// <summary>The minimap's view cone: two bright edges with a lighter wedge between them.</summary>
    static Mat Cone(double heading)
    {
        var image = new Mat(220, 220, MatType.CV_8UC1, Scalar.All(30));
        var center = new Point(110, 110);
        Point Edge(double angle) => new(110 + (int)Math.Round(Math.Cos(angle) * 100), 110 + (int)Math.Round(Math.Sin(angle) * 100));
        var spread = Math.PI / 4;
        var wedge = Enumerable.Range(0, 31).Select(i => Edge(heading - spread + i * 2 * spread / 30)).Prepend(center).ToArray();
        Cv2.FillPoly(image, [wedge], Scalar.All(90));
        Cv2.Line(image, center, Edge(heading - spread), Scalar.All(230), 2);
        Cv2.Line(image, center, Edge(heading + spread), Scalar.All(230), 2);
        return image;
    }

    [Fact]
    public void CameraHeadingIsTheMiddleOfTheViewCone()
    {
        var heading = -Math.PI / 2 + 0.6;
        using var cone = Cone(heading);
        var read = PetCameraHeading.Read(cone);
        Assert.NotNull(read);
        Assert.True(Math.Abs(PetCameraHeading.Delta(read.Value - heading)) < 3 * Math.PI / 180, $"read {read}");
        using var flat = new Mat(220, 220, MatType.CV_8UC1, Scalar.All(30));
        Assert.Null(PetCameraHeading.Read(flat));
        using var small = new Mat(90, 90, MatType.CV_8UC1, Scalar.All(30));
        Assert.Null(PetCameraHeading.Read(small));
    }

    [Fact]
    public void MinimapAlignmentRecoversAKnownShiftAndScale()
    {
        using var map = Terrain(1024);
        using var alignment = new ResourceMapAlignment(map.ToBytes(".png"));
        // The view shows the square at (300, 200) of the 1024 map, 400 wide, at 0.75.
        using var view = new Mat();
        using (var area = new Mat(map, new Rect(300, 200, 400, 400))) Cv2.Resize(area, view, new Size(300, 300), 0, 0, InterpolationFlags.Area);
        var placed = alignment.Match(view);
        Assert.NotNull(placed);
        // The transform maps the 2048 terrain onto the view: scale 0.75 / 2, shift −0.75 · (300, 200).
        double[] expected = [0.375, 0, -225, 0, 0.375, -150];
        for (var i = 0; i < 6; i++) Assert.True(Math.Abs(placed.Matrix[i] - expected[i]) < (i is 2 or 5 ? 2 : 0.01), $"m[{i}] = {placed.Matrix[i]}");
    }

    static Mat Glyph()
    {
        var glyph = new Mat(40, 160, MatType.CV_8UC1, Scalar.All(40));
        Cv2.Rectangle(glyph, new Rect(0, 0, 160, 40), Scalar.All(200), 3);
        Cv2.PutText(glyph, "DAEVA", new Point(20, 30), HersheyFonts.HersheySimplex, 0.9, Scalar.All(240), 2);
        return glyph;
    }

    [Fact]
    public void CaptchaWindowIsFoundAndConfirmedOnceOverTime()
    {
        using var glyph = Glyph();
        using var detector = new DaevaVerificationDetector(glyph.ToBytes(".png"));
        using var frame = new Mat(1080, 1920, MatType.CV_8UC3, new Scalar(60, 70, 80));
        using (var gray = new Mat()) { Cv2.CvtColor(glyph, gray, ColorConversionCodes.GRAY2BGR); gray.CopyTo(new Mat(frame, new Rect(880, 500, 160, 40))); }
        var (matched, heatmap) = detector.FindWithHeatmap(frame, 42);
        Assert.True(matched);
        Assert.Equal(42, heatmap!.Game);
        // Found in frame pixels, give or take the 1280-wide search.
        Assert.InRange(heatmap.Match.X, 876, 884);
        Assert.InRange(heatmap.Match.Y, 496, 504);
        Assert.NotEmpty(heatmap.Png);
        using var empty = new Mat(1080, 1920, MatType.CV_8UC3, new Scalar(60, 70, 80));
        Assert.False(detector.Read(empty));
        // The placeholder template shipped in CombatData recognises nothing.
        using var shipped = new DaevaVerificationDetector();
        Assert.False(shipped.Read(frame));

        var gate = new DaevaVerificationGate();
        Assert.False(gate.Observe(true, 0));
        Assert.False(gate.Observe(true, 300)); // not yet 500 ms of evidence
        Assert.True(gate.Observe(true, 900));
        Assert.False(gate.Observe(true, 1800)); // raised once per appearance
        Assert.False(gate.Observe(false, 2700));
        Assert.False(gate.Observe(false, 3600));
        Assert.False(gate.Observe(true, 4500));
        Assert.False(gate.Observe(true, 5400)); // two misses did not re-arm it
        foreach (var at in new long[] { 6300, 7200, 8100 }) Assert.False(gate.Observe(false, at));
        Assert.False(gate.Observe(true, 9000));
        Assert.True(gate.Observe(true, 9900));
        // Matches separated by a long pause do not confirm each other.
        var paused = new DaevaVerificationGate();
        Assert.False(paused.Observe(true, 0));
        Assert.False(paused.Observe(true, 20_000));
        Assert.True(paused.Observe(true, 21_000));
    }
}
