/*
 * Describes recognized equipment and its modifiers, where each section lists allowed options with
 * a slot limit and an optional numeric range, and a chosen modifier checks itself against a
 * candidate item's sections.
 */
using System.Collections.Concurrent;
using OpenCvSharp;

namespace Obronex.Meter;

internal sealed record EquipmentModifierOption(string Id, string Label, double? Min = null, double? Max = null, string? Unit = null);
internal sealed record EquipmentModifierSection(string Field, string Label, int MaxCount, EquipmentModifierOption[] Options);
internal sealed record EquipmentModifierReading(string Field, int Index, string OptionId, double? Value = null);
internal sealed class EquipmentModifierChoice
{
    public string Field { get; set; } = "";
    public int Index { get; set; }
    public string OptionId { get; set; } = "";
    public double? Value { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Included { get; set; }
    internal bool Valid(EquipmentCandidate? item)
    {
        // A null item, missing section or unknown option makes the choice invalid.
        var section = item?.ModifierOptions?.FirstOrDefault(s => s.Field == Field);
        var option = section?.Options.FirstOrDefault(o => o.Id == OptionId);
        // Index must be below MaxCount, so MaxCount 3 allows 0 to 2.
        if (option == null || Index < 0 || Index >= section!.MaxCount) return false;
        if (option.Min is { } min)
        {
            // A ranged option needs a finite Value inside Min and Max, and a Min without a Max
            // rejects every value.
            if (Value is not { } actual || !double.IsFinite(actual) || actual < min || option.Max is not { } max || actual > max) return false;
            // Skill values must be whole, so 2.5 fails.
            if (Field == "skills" && actual != Math.Truncate(actual)) return false;
        }
        return true;
    }
}
internal sealed record EquipmentMatch(string Text, int? Enchant, EquipmentCandidate[] Items);
internal sealed record EquipmentRecognition(string CharacterId, string BaseRevision, EquipmentMatch[] Matches);
