namespace Obronex.Meter;

/// <summary>
/// Called by the session page each time its history picks another combat, with whether one is
/// chosen and whether it can be exported. Nothing in the program reads a result back from it, so
/// it has nothing to keep.
/// </summary>
internal static class PlacementCycle
{
    internal static void NormalizeFor(int limit, bool first, bool second, bool currentSelected, bool historyExportable) { }
}
