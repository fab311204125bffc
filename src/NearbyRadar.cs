/*
 * NearbyCompassAxes loads per-world 2x3 coordinate matrices from the profile's map settings and
 * uses them to convert positions and turn offsets into angles. NearbyRadar works on a RadarFrame
 * that is not paused and not stale. Read counts the present catalog monsters, grouped by code.
 * Bearing finds the newest fresh position of the local player, then picks the nearest present mob
 * that has a fresh position, with its distance and angle.
 */
using System.Text.Json;
using AionDpsMeter.Core.GameData.Services;
using System.IO;

namespace Obronex.Meter;

sealed record NearbyMonster(int Code, string Name, int Count);
sealed record NearbyBearing(int Entity, int Code, string Name, double Distance, double? Angle);

sealed class NearbyCompassAxes
{
    /// <summary>
    /// Keys are calibration names, which Angle matches against the world number as text; only
    /// matrices that pass Valid are stored.
    /// </summary>
    readonly Dictionary<string, double[]> matrices = new();

    internal static NearbyCompassAxes Load()
    {
        var axes = new NearbyCompassAxes();
        // Any listed failure stops loading but keeps the matrices added so far, so Load does not
        // throw for those errors.
        try
        {
            // A new profile starts from the bundled map settings, which frame the minimap.
            var path = Path.Combine(Regions.Root, "pet-game-map.json");
            // The bundled copy is made only when the profile file is missing, so later edits to it
            // are kept.
            if (!File.Exists(path)) { Directory.CreateDirectory(Regions.Root); File.Copy(Path.Combine(AppContext.BaseDirectory, "CombatData", "pet-game-map.json"), path); }
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("PositionCalibrations", out var calibrations))
                foreach (var calibration in calibrations.EnumerateObject())
                    if (calibration.Value.TryGetProperty("Matrix", out var array))
                    {
                        var m = array.EnumerateArray().Select(v => v.GetDouble()).ToArray();
                        if (Valid(m)) axes.matrices[calibration.Name] = m;
                    }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or FormatException)
        {
        }
        return axes;
    }

    /// <summary>
    /// Needs six finite values and a nonzero determinant of the linear part m0*m4 - m1*m3, so the
    /// mapping can be inverted.
    /// </summary>
    internal static bool Valid(double[] m)
        => m.Length == 6 && m.All(double.IsFinite) && Math.Abs(m[0] * m[4] - m[1] * m[3]) > 1e-10;

    /// <summary>
    /// World 1110 has a built-in fallback: scale 1024/408000 plus offset 1024, so native (0,0) maps
    /// to (1024,1024) and native 408000 maps to 2048.
    /// </summary>
    internal double[]? Matrix(string id)
        => matrices.GetValueOrDefault(id)
            ?? (id == "1110" ? new[] { 1024.0 / 408000, 0, 1024, 0, 1024.0 / 408000, 1024 } : null);

    internal (double X, double Y)? Map(string id, double x, double y)
    {
        var m = Matrix(id);
        return m == null ? null : CompassGeometry.Apply(m, x, y);
    }

    internal (double X, double Y)? Native(string id, double x, double y)
    {
        var m = Matrix(id);
        return m == null ? null : CompassGeometry.Inverse(m, x, y);
    }

    /// <summary>
    /// Only the linear part is applied, because a direction has no translation. The result is in
    /// radians. With no stored matrix, 1110 uses the raw atan2(dy, dx), which matches its uniform
    /// default scale.
    /// </summary>
    internal double? Angle(int? world, double dx, double dy)
        => world is not int id ? null
            : matrices.TryGetValue(world.ToString()!, out var m) ? Math.Atan2(m[3] * dx + m[4] * dy, m[0] * dx + m[1] * dy)
            : world == 1110 ? Math.Atan2(dy, dx) : null;
}

static class NearbyRadar
{
    /// <summary>
    /// Built on first use. When several catalog items share an NPC code, the first one's monster
    /// name wins.
    /// </summary>
    static readonly Lazy<Dictionary<int, string>> names = new(() =>
        PetRadar.Catalog.Items.GroupBy(p => p.NpcCode).ToDictionary(g => g.Key, g => g.First().Monster));

    internal static bool Known(int code) => names.Value.ContainsKey(code);

    internal static string Name(int code)
        => names.Value.GetValueOrDefault(code)
            ?? FrenchTargetNames.Display(GameDataProvider.Instance.Mobs.GetName(code));

    /// <summary>
    /// The sample must be 0 to 8000 ms old, and every coordinate must be finite with magnitude
    /// under 2,000,000.
    /// </summary>
    internal static bool Fresh(RadarCandidate p, long now)
        => p.At > 0 && now - p.At is >= 0 and <= 8_000 &&
            new[] { p.X, p.Y, p.Z }.All(v => double.IsFinite(v) && Math.Abs(v) < 2_000_000);

    /// <summary>
    /// Accepts ObservedAt from 2 s ahead of now to 10 s behind it.
    /// </summary>
    internal static bool Usable(RadarFrame f, long now)
        => f is { Paused: false } && now - new DateTimeOffset(f.ObservedAt).ToUnixTimeMilliseconds() is >= -2_000 and <= 10_000;

    internal static NearbyMonster[] Read(RadarFrame frame, long now)
    {
        if (!Usable(frame, now)) return Array.Empty<NearbyMonster>();

        // Mobs maps entity to code. Codes of zero or below and codes missing from the catalog are
        // skipped, and the list is capped at 512 codes.
        return frame.Mobs
            .Where(p => p.Value > 0 && names.Value.ContainsKey(p.Value) &&
                PetRadar.Present(frame, p.Key, now))
            .GroupBy(p => p.Value)
            .Select(g => new NearbyMonster(g.Key, Name(g.Key), g.Count()))
            .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(512)
            .ToArray();
    }

    internal static NearbyBearing? Bearing(RadarFrame frame, int selected, long now, NearbyCompassAxes axes)
    {
        if (!Usable(frame, now) || frame.Session == Guid.Empty ||
            frame.World is not int || frame.LocalId <= 0) return null;

        // Id 0 is accepted as the local player as well, and the newest matching sample wins.
        var self = frame.Candidates.Values
            .Where(p => (p.Id == 0 || p.Id == frame.LocalId) &&
                p.Source is "position" or "movement" or "client" && Fresh(p, now))
            .OrderByDescending(p => p.At).FirstOrDefault();
        if (self == null) return null;

        // A selected value of 0 means any mob. Distance is the planar offset divided by 100, so
        // dx=300 and dy=400 give 5.0. Ties go to the lower entity id.
        return frame.Mobs
            .Where(p => (selected == 0 || p.Value == selected) &&
                PetRadar.Present(frame, p.Key, now))
            .Select(p => frame.Candidates.TryGetValue(p.Key, out var c) &&
                c.Id == p.Key && c.Source is "npc-spawn" or "movement" && Fresh(c, now)
                    ? new NearbyBearing(p.Key, p.Value, Name(p.Value),
                        double.Hypot(c.X - self.X, c.Y - self.Y) / 100.0,
                        axes.Angle(frame.World, c.X - self.X, c.Y - self.Y))
                    : null)
            .Where(p => p is not null && double.IsFinite(p.Distance))
            .OrderBy(p => p!.Distance).ThenBy(p => p!.Entity).FirstOrDefault();
    }
}
