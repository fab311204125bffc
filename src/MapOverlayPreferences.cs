/*
 * Stores a single overlay opacity as JSON in map-overlay.json, under the given root or
 * Regions.Root. Load and Save both clamp the value to 0.25–1 and replace a non-finite value with
 * 0.9.
 */
using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>Préférences locales de l'overlay de carte.</summary>
internal static class MapOverlayPreferences
{
    const double DefaultOpacity = 0.9;
    static string PathFor(string? root) => Path.Combine(root ?? Regions.Root, "map-overlay.json");

    internal static double Load(string? root = null)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(PathFor(root)));
            var value = document.RootElement.GetProperty("opacity").GetDouble();
            // For example, a stored 1.4 loads as 1, and NaN loads as 0.9.
            return double.IsFinite(value) ? Math.Clamp(value, .25, 1) : DefaultOpacity;
        }
        catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { return DefaultOpacity; }
    }

    internal static void Save(double opacity, string? root = null)
    {
        var path = PathFor(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, .25, 1) : DefaultOpacity }));
        // Writing to a .tmp file first lets the move replace the target in one step rather than
        // rewriting it in place.
        File.Move(path + ".tmp", path, true);
    }
}
