using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// The local character's stamina and flight, from the engine's "vitals" object: stamina,
/// staminaMax, staminaAt, flight, flightMax, flightAt (times in Unix ms; 0 means not seen yet).
/// Value equality lets unchanged readings keep the previous snapshot.
/// </summary>
internal sealed record LiveVitals(int Local)
{
    public long? Stamina { get; init; }
    public long? StaminaMax { get; init; }
    public long StaminaAt { get; init; }
    public long? Flight { get; init; }
    public long? FlightMax { get; init; }
    public long FlightAt { get; init; }

    /// <summary>Only a running local capture of the same character shows the reading.</summary>
    internal bool Matches(string source, bool paused, int local) => source == "LOCAL" && !paused && local > 0 && Local == local;

    /// <summary>value / max in 0–1; null while either is unknown or max is not positive.</summary>
    internal static double? Ratio(long? value, long? max) => value is { } v && max is > 0 ? Math.Clamp((double)v / max.Value, 0, 1) : null;

    /// <summary>Null without a vitals object or before the local character is known.</summary>
    internal static LiveVitals? Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("vitals", out var vitals) || vitals.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("localId", out var id) || id.ValueKind != JsonValueKind.Number || !id.TryGetInt32(out var local) || local <= 0) return null;
        // Negative or non-integer values read as unknown.
        long? Value(string key) => vitals.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) && v >= 0 ? v : null;
        return new(local)
        {
            Stamina = Value("stamina"), StaminaMax = Value("staminaMax"), StaminaAt = Value("staminaAt") ?? 0,
            Flight = Value("flight"), FlightMax = Value("flightMax"), FlightAt = Value("flightAt") ?? 0
        };
    }
}
