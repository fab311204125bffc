using System.Diagnostics;
using System.Text.Json;
using OpenCvSharp;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

/// <summary>
/// Regions.TestRoot is static, and the shared collection keeps xUnit from running these tests in
/// parallel with others that set it.
/// </summary>
[Collection("Profile")]
public sealed class VisionRadarTests : IDisposable
{
    /// <summary>A fresh profile: the position reader writes its status there, the compass reads its map settings.</summary>
    readonly string profile = Path.Combine(Path.GetTempPath(), "obronex-vision-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every test gets its own empty profile folder.
    /// </summary>
    public VisionRadarTests() => Regions.TestRoot = profile;

    public void Dispose()
    {
        if (Directory.Exists(profile)) Directory.Delete(profile, true);
    }

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The close cross of a game window, as cut from a 1920-wide client.</summary>
    static Mat Cross()
    {
        // The glyph is 35 rows by 33 columns, matching the 33×35 Rect the tests paste it into.
        var glyph = new Mat(35, 33, MatType.CV_8UC1, Scalar.All(25));
        Cv2.Line(glyph, new Point(8, 9), new Point(24, 25), Scalar.All(230), 3);
        Cv2.Line(glyph, new Point(24, 9), new Point(8, 25), Scalar.All(230), 3);
        return glyph;
    }

    [Fact]
    public void GameWindowCloseCrossOverADarkPanelIsAMenu()
    {
        using var cross = Cross();
        using var detector = new GameMenuDetector(cross.ToBytes(".png"));
        using var menu = new Mat(1080, 1920, MatType.CV_8UC1, Scalar.All(20));
        cross.CopyTo(new Mat(menu, new Rect(1800, 40, 33, 35)));
        Assert.True(detector.Read(menu));
        // The cross was pasted at (1800, 40); the match may land a few pixels off.
        Assert.InRange(detector.LastMatch!.Value.X, 1796, 1804);
        Assert.InRange(detector.LastMatch!.Value.Y, 36, 44);
        Assert.True(detector.LastScore > 0.86);
        // Under one of this app's windows the cross may be the app's own, unless the capture
        // cannot contain the app.
        Rect[] overlay = [new Rect(1700, 0, 220, 200)];
        // The overlay spans x 1700 to 1920 and y 0 to 200, so it covers the cross.
        Assert.False(detector.Read(menu, overlay));
        Assert.True(detector.Read(menu, overlay, cleanWindowCapture: true));
        // The same cross on a bright scene is not a menu, and a dark scene without it neither.
        using var bright = new Mat(1080, 1920, MatType.CV_8UC1, Scalar.All(170));
        cross.CopyTo(new Mat(bright, new Rect(1800, 40, 33, 35)));
        Assert.False(detector.Read(bright));
        using var blank = new Mat(1080, 1920, MatType.CV_8UC1, Scalar.All(20));
        Assert.False(detector.Read(blank));
        // A miss clears the last match.
        Assert.Null(detector.LastMatch);
        // The placeholder templates shipped in CombatData recognise nothing.
        using var shipped = new GameMenuDetector(null);
        Assert.False(shipped.Read(menu));
    }

    /// <summary>
    /// Written once per process into the test output's CombatData folder, overwriting any copy
    /// there. Npc 500 gives the wolf pet, 600 the bear and 700 the owl.
    /// </summary>
    static readonly Lazy<bool> catalogs = new(() =>
    {
        var data = Path.Combine(AppContext.BaseDirectory, "CombatData");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "pet-catalog.json"), """
            {"Items":[{"Id":"1001","Name":"Louveteau","Family":"feral","RequiredSouls":5,"Sources":["Loup gris"]},
                      {"Id":"1002","Name":"Ourson","Family":"feral","RequiredSouls":5,"Sources":["Ours brun"]},
                      {"Id":"1003","Name":"Chouette","Family":"intellect","RequiredSouls":5,"Sources":["Hibou"]}]}
            """);
        File.WriteAllText(Path.Combine(data, "pet-radar.json"), """
            {"CheckedAt":"2026-06-01","Source":"test","Items":[{"PetId":"1001","NpcCode":500,"Monster":"Loup gris","SoulItemId":"s1"},
              {"PetId":"1002","NpcCode":600,"Monster":"Ours brun","SoulItemId":"s2"},{"PetId":"1003","NpcCode":700,"Monster":"Hibou","SoulItemId":"s3"}]}
            """);
        return true;
    });

    /// <summary>An npc-spawn payload: nine bytes, then x, y, z as float32.</summary>
    static string Spawn(float x, float y, float z) =>
        "000000000000000000" + Convert.ToHexString([.. BitConverter.GetBytes(x), .. BitConverter.GetBytes(y), .. BitConverter.GetBytes(z)]);

    /// <summary>An engine frame as A2ToolsCapture hands it to PetRadar: two wolves, a bear, a dead owl.</summary>
    static RadarFrame EngineFrame(long now)
    {
        // The catalogs must exist before Parse and Analyze read them.
        _ = catalogs.Value;
        // Mobs 11 and 12 are wolves, 13 is a bear and 14 an owl; the "bad" key is dropped. The
        // spawn probe sits at candidate 11's position, and owl 14 reports 0 hp.
        using var root = JsonDocument.Parse($$"""
            {"radar":{"mobs":{"11":500,"12":500,"13":600,"14":700,"bad":1},
              "candidates":[{"id":0,"x":1000,"y":1000,"z":0,"at_ms":{{now - 1000}}},{"id":11,"x":4000,"y":5000,"z":10,"at_ms":{{now - 100}}}],
              "probe":[{"sequence":1,"id":11,"kind":"npc-spawn","at_ms":{{now - 150}},"raw":"{{Spawn(4000, 5000, 10)}}","npc_code":500}],
              "paused":false,"worldId":1110,"vitals":[{"id":14,"hp":0,"at":{{now - 50}}}]},
             "localId":7}
            """);
        var frame = PetRadar.Parse(root.RootElement)!;
        return PetRadar.StampPresence(frame, null, now) with { Session = Guid.NewGuid() };
    }

    [Fact]
    public void EngineFrameGivesTheFarmablePetsAround()
    {
        var frame = EngineFrame(Now);
        Assert.Equal([11, 12, 13, 14], frame.Mobs.Keys.Order());
        Assert.Equal(1110, frame.World);
        Assert.Equal(7, frame.LocalId);
        // The spawn packet carrying the same position labels where it came from.
        Assert.Equal("npc-spawn", frame.Candidates[11].Source);
        Assert.False(PetRadar.Present(frame, 14));
        var preferences = new MeterPreferences();
        preferences.PetCollection["1002"] = new PetProgress { Owned = true, Level = 3 };
        var summary = PetRadar.Analyze(frame, preferences);
        // Received counts the two wolves and the bear, leaving out the dead owl. Known counts the
        // two pets they give, and the owned level-3 bear is hidden as completed.
        Assert.Equal(3, summary.Received);
        Assert.Equal(2, summary.Known);
        Assert.Equal(1, summary.HiddenCompleted);
        var wolf = Assert.Single(summary.Visible);
        Assert.Equal(("1001", "Loup gris", 2, 500), (wolf.Pet.Id, wolf.Monster, wolf.Count, wolf.NpcCode));
        preferences.RadarShowCompletedPets = true;
        // Showing completed pets brings the bear back beside the wolf.
        Assert.Equal(2, PetRadar.Analyze(frame, preferences).Visible.Length);
        Assert.Empty(PetRadar.Analyze(frame with { Paused = true }, preferences).Visible);
    }

    /// <summary>
    /// Turns the sh script into cmd by translating separators, the stderr redirect and the exit
    /// code. Quotes are stripped because cmd's echo would print them.
    /// </summary>
    static ProcessStartInfo Shell(string script) => OperatingSystem.IsWindows()
        ? new ProcessStartInfo("cmd", "/c " + script.Replace("; ", " & ").Replace(">&2", "1>&2").Replace("exit 1", "exit /b 1").Replace("'", ""))
        : new ProcessStartInfo("sh", ["-c", script]);

    [Fact]
    public void ClientPositionReaderPlacesThePlayerInTheRadarFrame()
    {
        var now = Now;
        var frame = EngineFrame(now);
        using var capture = new ClientPositionCapture();
        // The script writes one valid move line, one line that is not JSON and a permission error
        // on stderr, then exits with code 1.
        capture.Start(Shell("""echo '{"clientAt":5,"session":3,"opcode":"move","x":1000,"y":2000,"z":0}'; echo 'not json'; echo 'PermissionError: [Errno 13] denied' >&2; exit 1"""));
        var waited = Stopwatch.StartNew();
        while (capture.Diagnostics.Phase != "exited" && waited.ElapsedMilliseconds < 10_000) Thread.Sleep(20);
        var diagnostics = capture.Diagnostics;
        // A PermissionError on stderr is classified as needing administrator rights. Started is
        // true because the process did run.
        Assert.Equal(("administrator-required", "PermissionError", 1, true), (diagnostics.State, diagnostics.ErrorType, diagnostics.ExitCode, diagnostics.Started));
        Assert.Equal("Radar : lancer AionLive en administrateur", capture.Status);
        var merged = capture.Merge(frame)!;
        var own = merged.Candidates[7];
        // The client position becomes the candidate under local id 7.
        Assert.Equal(("client", 1000d, 2000d), (own.Source, own.X, own.Y));
        Assert.Equal(7, merged.ClientPosition.LocalId);
        // Without a local id, the candidates come back as the same instance.
        Assert.Same(frame.Candidates, capture.Merge(frame with { LocalId = 0 })!.Candidates);
        Assert.True(File.Exists(Path.Combine(Regions.Root, "radar-reader-status.json")));
    }

    [Fact]
    public void MissingReaderReportsAnInterruptedReading()
    {
        using var capture = new ClientPositionCapture();
        capture.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "no-such-reader")));
        // A reader that cannot start reports an error code and never counts as started.
        Assert.Equal(("capture-error", false), (capture.Diagnostics.State, capture.Diagnostics.Started));
        Assert.Equal("Radar : lecture du déplacement interrompue", capture.Status);
        Assert.NotNull(capture.Diagnostics.ErrorCode);
    }

    [Fact]
    public void CompassTrackerPlacesTheMinimapThroughACalibratedSnapshot()
    {
        using var map = VisionTests.Terrain(1024, 11);
        // The snapshot: a 400 px crop taken at (200, 100) of the map, and the map-to-crop matrix.
        using var reference = new Mat(map, new Rect(200, 100, 400, 400));
        // As a 2×3 affine matrix, this maps map point (x, y) to crop point (x − 200, y − 100).
        var snapshot = new PetMiniMapSnapshot("1110", [1, 0, -200, 0, 1, -100], reference.ToBytes(".png"));
        using var tracking = snapshot.Tracker();
        // The minimap now shows the map from (250, 150), at 0.8.
        using var view = new Mat();
        // 300 px resized to 240 is a scale of 0.8, so map point (x, y) goes to (0.8x − 200, 0.8y −
        // 120).
        using (var area = new Mat(map, new Rect(250, 150, 300, 300))) Cv2.Resize(area, view, new Size(240, 240), 0, 0, InterpolationFlags.Area);
        var placement = tracking.Read(view, null!, DateTime.UtcNow, allowGlobal: false);
        Assert.NotNull(placement);
        double[] expected = [0.8, 0, -200, 0, 0.8, -120];
        // Translations may be off by 2 px and the linear part by 0.01.
        for (var i = 0; i < 6; i++) Assert.True(Math.Abs(placement.Matrix[i] - expected[i]) < (i is 2 or 5 ? 2 : 0.01), $"m[{i}] = {placement.Matrix[i]}");
        // The view's centre is the player's place on the map.
        var (x, y) = CompassGeometry.Inverse(placement.Matrix, 120, 120)!.Value;
        Assert.True(Math.Abs(x - 400) < 2 && Math.Abs(y - 300) < 2, $"({x}, {y})");
        // The minimap scrolls 4 px: the next frame is followed, not taken for the still one.
        using var moved = new Mat();
        // Five map pixels at 0.8 are 4 view pixels, so the offset becomes −0.8 × 255 = −204.
        using (var area = new Mat(map, new Rect(255, 150, 300, 300))) Cv2.Resize(area, moved, new Size(240, 240), 0, 0, InterpolationFlags.Area);
        var followed = tracking.Read(moved, null!, DateTime.UtcNow, allowGlobal: false);
        Assert.True(tracking.Following && Math.Abs(followed!.Matrix[2] - -204) < 1, $"m[2] = {followed?.Matrix[2]}");
        // This matrix has determinant 1×4 − 2×2 = 0, so it has no inverse.
        Assert.Null(CompassGeometry.Inverse([1, 2, 0, 2, 4, 0], 1, 1));
        // The compass reads its map settings in the profile: a new profile gets the bundled ones.
        NearbyCompassAxes.Load();
        Assert.True(File.Exists(Path.Combine(Regions.Root, "pet-game-map.json")));
    }

    /// <summary>
    /// Hands out the given frames in order, then null, and records its disposal.
    /// </summary>
    sealed class Frames(params Mat?[] frames) : IGamePixelCapture
    {
        int next;
        internal bool Disposed;
        public Mat NextLatest() => next < frames.Length ? frames[next++]! : null!;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void ReadersOfOneGameWindowShareItsStream()
    {
        // OpenCV reads the scalar as BGR, so this is pure blue, and its gray value is 0.114 × 255
        // ≈ 29.
        var frame = new Mat(100, 200, MatType.CV_8UC3, new Scalar(255, 0, 0));
        var source = new Frames(frame);
        var menu = new SharedGamePixels(9001, source);
        // A reader without its own source joins the stream already open for window 9001.
        var compass = new SharedGamePixels(9001, null);
        Assert.True(SharedGamePixels.Streaming(9001));
        using (var gray = menu.NextGray(new Rect(10, 10, 50, 40))) Assert.Equal((50, 40, 1, (byte)29), (gray!.Width, gray.Height, gray.Channels(), gray.At<byte>(0, 0)));
        // The stream has no newer frame: the second reader gets the same one.
        using (var color = compass.NextColor(new Rect(0, 0, 200, 100))) Assert.Equal(new Vec3b(255, 0, 0), color!.At<Vec3b>(50, 50));
        // The rect reaches x 250 in a 200-wide frame.
        Assert.Throws<IOException>(() => compass.NextColor(new Rect(150, 0, 100, 100)));
        menu.Dispose();
        // The source is disposed only when its last reader is.
        Assert.False(source.Disposed);
        compass.Dispose();
        Assert.True(source.Disposed);
        Assert.False(SharedGamePixels.Streaming(9001));
    }

    [Fact]
    public void PetProgressTextFollowsWhereTheCountCameFrom()
    {
        var wolf = new CollectionPet("1001", "Louveteau", "feral", 5, []);
        var settings = new MeterPreferences();
        // Entered by hand.
        Assert.Equal("2 âme(s) restante(s) · quantité saisie", PetCollection.ProgressText(wolf, new PetProgress { Souls = 3 }, settings));
        Assert.Equal("Niveau 2/3 · âmes du prochain niveau inconnues", PetCollection.ProgressText(wolf, new PetProgress { Owned = true, Level = 2 }, settings));
        // Read in game: a five-soul pet needs 75 souls past level 2, and level 3 completes it.
        settings.GamePetCollections[settings.PetProfile] = new GamePetCollectionStamp("Moi", 2301, 1, 1);
        // 75 − 10 = 65. At level 0 the next level needs the base 5, so 5 − 1 = 4.
        Assert.Equal("Niveau 2/3 · 10 âme(s) · 65 pour le prochain niveau · lecture du jeu",
            PetCollection.ProgressText(wolf, new PetProgress { Owned = true, Level = 2, Souls = 10 }, settings));
        Assert.Equal("Niveau 0/3 · 1 âme(s) · 4 pour le prochain niveau · lecture du jeu", PetCollection.ProgressText(wolf, new PetProgress { Souls = 1 }, settings));
        var done = new PetProgress { Owned = true, Level = 3 };
        Assert.Equal("Niveau 3/3 · terminé", PetCollection.ProgressText(wolf, done, settings));
        Assert.Equal("~12 âme(s) · niveau 1/3 estimé · +4 captées · à confirmer par le jeu",
            PetCollection.ProgressText(wolf, new PetProgress { Owned = true, Level = 1, Souls = 12, Estimated = true, SessionSouls = 4 }, settings));
    }
}
