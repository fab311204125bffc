/*
 * Decodes a party roster from a JSON root. It reads at most 64 entries of "party", keeps object
 * rows whose trimmed name has 1 to 60 characters, clamps level, server and slot, and turns power
 * and gear outside 1 to one trillion into null.
 */
using System.Text.Json;

namespace Obronex.Meter;

// Party roster decoded from the parser's JSON snapshot.
internal sealed record LiveGroupMember(
    string Name, string Class, int Level, long? Power, long? Gear, int Server, int Slot);

internal sealed record LiveGroup(long ObservedAt, LiveGroupMember[] Members)
{
    // Decode the party snapshot. Missing power or gear values remain
    // explicitly unknown rather than being reported as zero.
    internal static LiveGroup Read(JsonElement root)
    {
        // A missing, non-numeric or out-of-Int64 value reads as 0, so zero also means absent.
        long Number(JsonElement row, string key) =>
            row.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0;
        string Text(JsonElement row, string key) =>
            row.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        var list = new List<LiveGroupMember>();
        if (root.TryGetProperty("party", out var party) && party.ValueKind == JsonValueKind.Array)
            foreach (var row in party.EnumerateArray().Take(64))
            {
                long? Known(string key)
                {
                    var value = Number(row, key);
                    // For example, 0 or -5 become null, and so does 1_000_000_000_001.
                    return value is > 0 and <= 1_000_000_000_000 ? value : null;
                }
                if (row.ValueKind == JsonValueKind.Object)
                {
                    var name = Text(row, "name").Trim();
                    if (name.Length is > 0 and <= 60)
                        list.Add(new(name, LiveIdentityResolver.ClassLabel(Text(row, "class")),
                            (int)Math.Clamp(Number(row, "level"), 0, 100), Known("combatPower"), Known("gearScore"),
                            (int)Math.Clamp(Number(row, "serverId"), 0, 999_999),
                            (int)Math.Clamp(Number(row, "slot"), 0, 64)));
                }
            }
        // A missing "partyObservedAt" becomes 0. DistinctBy keeps the first row for each name and
        // server pair, and the result is sorted by slot, then by ordinal name.
        return new(Number(root, "partyObservedAt"),
            list.DistinctBy(p => (p.Name, p.Server)).OrderBy(p => p.Slot)
                .ThenBy(p => p.Name, StringComparer.Ordinal).ToArray());
    }
}
