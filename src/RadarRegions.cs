namespace Obronex.Meter.Radar;

/// <summary>The radar keeps its files in the meter's profile folder.</summary>
internal static class Regions
{
    internal static string Root => global::Obronex.Meter.Regions.Root;
}
