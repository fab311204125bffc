using System.IO;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// A route guide handed over by obronex.fr: its steps in order, each with its place in world
/// coordinates (x, y) for the map and an optional database entry ({type, id}) that the route
/// window opens on the site.
/// </summary>
public sealed class LiveRoute
{
    /// <summary>camelCase names, read case-insensitively; also used for the saved session file.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public List<RoutePoint> Points { get; set; } = [];

    /// <summary>A route needs at least one step, and every step a name.</summary>
    public static LiveRoute Parse(string text)
    {
        LiveRoute? route;
        try { route = JsonSerializer.Deserialize<LiveRoute>(text, Json); }
        catch (JsonException) { throw new InvalidDataException("Itinéraire illisible."); }
        if (route?.Points is not { Count: > 0 } points || points.Any(p => p is null || string.IsNullOrWhiteSpace(p.Name)))
            throw new InvalidDataException("Itinéraire vide ou incomplet.");
        return route;
    }

    public sealed class RoutePoint
    {
        public string Name { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public RouteEntity? Entity { get; set; }
    }

    public sealed class RouteEntity
    {
        public string Type { get; set; } = "";
        public string Id { get; set; } = "";
    }
}

/// <summary>
/// Where a route session stands: the current step and its time, the total time, the lap and the
/// number of laps (0 for no limit), "running", "paused" or "finished", and the validated steps.
/// </summary>
public sealed class LiveProgress
{
    public int Step { get; set; }
    public long StepMs { get; set; }
    public long ElapsedMs { get; set; }
    public int Lap { get; set; } = 1;
    public int Laps { get; set; }
    public string Status { get; set; } = "running";
    public List<int> Validated { get; set; } = [];
}
