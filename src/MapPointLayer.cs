/*
 * Draws map points as 24-pixel category icons on a WPF element that takes no mouse input, and also
 * reads a JSON pet collection into an immutable record. Set maps each point from world space
 * (−extent..extent on both axes, Y pointing up) into a 32×32 grid of buckets. OnRender uses that
 * grid to visit only cells near the viewport, draws at most one icon per 20-pixel screen cell, and
 * records what it drew. Near answers hover queries from that record, so it reflects only the last
 * render.
 */
using System.Windows;
using System.Windows.Media;

namespace Obronex.Meter;

internal sealed record MapPoint(double X, double Y, string Name, string Category);

internal sealed class MapPointLayer : FrameworkElement
{
    private MapPoint[] points = Array.Empty<MapPoint>();
    private double extent = 1;
    private const int Cells = 32;
    private readonly Dictionary<(int X, int Y), List<MapPoint>> index = new();
    private readonly List<(MapPoint Point, Point Screen)> rendered = new();
    private Rect? viewportBounds;

    /// <summary>
    /// Mouse input passes through this layer, so hover lookups must go through Near instead.
    /// </summary>
    internal MapPointLayer() => IsHitTestVisible = false;

    internal void Set(MapPoint[] value, double worldExtent)
    {
        // The array is compared by reference, so passing the same array instance with the same
        // extent skips reindexing even if its contents changed.
        if (points == value && extent == worldExtent) return;
        points = value;
        extent = worldExtent;
        index.Clear();
        foreach (var point in points)
        {
            // Example with extent 100: X = −50 gives floor((0.5 − 0.25) × 32) = 8, and Y = 50
            // gives floor((0.5 − 0.25) × 32) = 8. The Y term is subtracted because world Y grows
            // upward while screen rows grow downward.
            var key = ((int)Math.Floor((0.5 + point.X / (2 * extent)) * Cells), (int)Math.Floor((0.5 - point.Y / (2 * extent)) * Cells));
            if (!index.TryGetValue(key, out var bucket)) index[key] = bucket = [];
            bucket.Add(point);
        }
        InvalidateVisual();
    }

    internal void SetViewport(Rect bounds)
    {
        if (viewportBounds == bounds) return;
        viewportBounds = bounds;
        InvalidateVisual();
    }

    private IEnumerable<MapPoint> Candidates(Rect visible, double width, double height)
    {
        // When the visible rectangle covers the whole element, the grid is skipped and every point
        // is visited.
        if (visible.Contains(new Rect(0, 0, width, height))) return points;
        // Screen positions divided by the element size land in the same cells as Set's world
        // mapping, since both use the same 0..1 fraction. Example: width 640 and Left 100 give
        // floor(100 / 640 × 32) = 5. The clamp keeps viewports that reach past the element inside
        // the 32×32 grid.
        var minX = Math.Clamp((int)Math.Floor(visible.Left / width * Cells), 0, Cells - 1);
        var maxX = Math.Clamp((int)Math.Floor(visible.Right / width * Cells), 0, Cells - 1);
        var minY = Math.Clamp((int)Math.Floor(visible.Top / height * Cells), 0, Cells - 1);
        var maxY = Math.Clamp((int)Math.Floor(visible.Bottom / height * Cells), 0, Cells - 1);
        return Enumerable.Range(minY, maxY - minY + 1)
            .SelectMany(y => Enumerable.Range(minX, maxX - minX + 1).SelectMany(x => index.GetValueOrDefault((x, y)) ?? Enumerable.Empty<MapPoint>()));
    }

    internal int Count => points.Length;
    internal int LastCandidatesVisited { get; private set; }
    /// Visual elements actually materialised for the current pan and zoom.
    internal int RenderedCount => rendered.Count;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        rendered.Clear();
        // The counter is reset on every render, so it reports only the latest pass.
        LastCandidatesVisited = 0;
        var width = ActualWidth;
        var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        var visible = viewportBounds ?? new Rect(0, 0, width, height);
        // Widens the rectangle by 14 pixels on each side, so points just past the viewport edge
        // are still considered.
        visible.Inflate(14, 14);
        var occupied = new HashSet<(int X, int Y)>();
        foreach (var point in Candidates(visible, width, height))
        {
            LastCandidatesVisited++;
            var x = (0.5 + point.X / (2 * extent)) * width;
            var y = (0.5 - point.Y / (2 * extent)) * height;
            // The occupied set thins out clusters. The first candidate whose centre falls in a
            // given 20×20-pixel cell is drawn, and any later candidates in that cell are skipped.
            // Which point wins therefore depends on the order of the buckets and the points.
            if (x < 0 || x > width || y < 0 || y > height || !visible.Contains(new Point(x, y)) || !occupied.Add(((int)(x / 20), (int)(y / 20)))) continue;
            dc.DrawImage(MapCategoryIcons.Image(point.Category), new Rect(x - 12, y - 12, 24, 24));
            rendered.Add((point, new Point(x, y)));
        }
    }

    internal string? Near(Point point)
    {
        MapPoint? nearest = null;
        // Only icons within 14 pixels count. The comparison is strict, so on equal distances the
        // earlier-rendered point is kept.
        var best = 14.0 * 14.0;
        foreach (var entry in rendered)
        {
            var distance = (entry.Screen - point).LengthSquared;
            if (distance < best) { best = distance; nearest = entry.Point; }
        }
        return nearest is null ? null : $"{nearest.Name} · {MapCategoryIcons.Label(nearest.Category)}";
    }
}

internal sealed record LivePetEntry(int Level, int Souls);

internal sealed record LivePetCollection(
    Guid Session,
    long Revision,
    string Name,
    int Server,
    bool Complete,
    long SnapshotAt,
    long UpdatedAt,
    IReadOnlyDictionary<string, LivePetEntry> Pets)
{
    /// <summary>
    /// Defaults to an empty map when the initialiser does not set it.
    /// </summary>
    internal IReadOnlyDictionary<string, int> PendingGains { get; init; } = new Dictionary<string, int>();

    /// <summary>
    /// Returns null if anything is malformed or out of range, rather than keeping partial data.
    /// </summary>
    internal static LivePetCollection? Read(System.Text.Json.JsonElement root, Guid session)
    {
        if (!root.TryGetProperty("pets", out var collection) || collection.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        // A key that is missing, not a number, or not a 64-bit integer reads as 0.
        long Number(string key) => collection.TryGetProperty(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;
        var ownerName = collection.TryGetProperty("ownerName", out var owner) && owner.ValueKind == System.Text.Json.JsonValueKind.String ? owner.GetString() ?? "" : "";
        var server = Number("serverId");
        var revision = Number("revision");
        var snapshotAt = Number("snapshotAt");
        var updatedAt = Number("updatedAt");
        if (ownerName.Length > 60 || revision < 0 || server is < 0 or > 999999 || snapshotAt < 0 || updatedAt < 0 || snapshotAt > 253402300799999L || updatedAt > 253402300799999L) return null;
        var pets = new Dictionary<string, LivePetEntry>();
        if (!collection.TryGetProperty("pets", out var entries) || entries.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        foreach (var entry in entries.EnumerateObject())
        {
            // A single bad entry, a 1025th entry, or a repeated key rejects the whole collection.
            // Keys are stored as raw text, so "01000" passes the 1000..99999 check but stays
            // "01000".
            if (pets.Count >= 1024 || !int.TryParse(entry.Name, out var petId) || petId is < 1000 or > 99999 ||
                entry.Value.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !entry.Value.TryGetProperty("level", out var level) || level.ValueKind != System.Text.Json.JsonValueKind.Number || !level.TryGetInt32(out var levelValue) || levelValue is < 0 or > 3 ||
                !entry.Value.TryGetProperty("souls", out var souls) || souls.ValueKind != System.Text.Json.JsonValueKind.Number || !souls.TryGetInt32(out var soulCount) || soulCount is < 0 or > 999999 ||
                !pets.TryAdd(entry.Name, new LivePetEntry(levelValue, soulCount))) return null;
        }
        var pending = new Dictionary<string, int>();
        if (collection.TryGetProperty("pendingGains", out var gains))
        {
            if (gains.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            foreach (var gain in gains.EnumerateObject())
            {
                // Gains must be 1..999999. Unlike pets, a repeated key here overwrites the earlier
                // value instead of failing.
                if (pending.Count >= 1024 || !int.TryParse(gain.Name, out var petId) || petId is < 1000 or > 99999 ||
                    gain.Value.ValueKind != System.Text.Json.JsonValueKind.Number || !gain.Value.TryGetInt32(out var souls) || souls is < 1 or > 999999) return null;
                pending[gain.Name] = souls;
            }
        }
        // Complete is true only if "complete" is the JSON literal true and snapshotAt is positive.
        return new LivePetCollection(session, revision, ownerName, (int)server, collection.TryGetProperty("complete", out var complete) && complete.ValueKind == System.Text.Json.JsonValueKind.True && snapshotAt > 0, snapshotAt, updatedAt, pets) { PendingGains = pending };
    }
}

public sealed record GamePetCollectionStamp(string Name, int Server, long SnapshotAt, long UpdatedAt);
