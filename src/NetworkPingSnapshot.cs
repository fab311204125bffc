namespace Obronex.Meter;

/// <summary>Latest proven public client ping plus bounded live extremes.</summary>
public sealed record NetworkPingSnapshot(
    int? CurrentMs,
    int? AverageMs,
    int? MinimumMs,
    int? MaximumMs,
    int? JitterMs,
    int Samples);
