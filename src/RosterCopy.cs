/*
 * Defines the shape of a roster export and parses it from JSON within strict limits, alongside an
 * exception that carries an integer status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obronex.Meter;

public sealed class CompanionHttpException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class RosterSlot { public string Name { get; set; } = ""; public string ClassName { get; set; } = ""; public string Role { get; set; } = "dps"; }
public sealed class RosterGroup { public int Number { get; set; } public List<RosterSlot> Slots { get; set; } = []; }
public sealed class RosterCopy
{
    public string Format { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTimeOffset ExportedAt { get; set; }
    public List<RosterGroup> Groups { get; set; } = [];
    public List<RosterSlot> Reserve { get; set; } = [];

    public static RosterCopy Parse(string json)
    {
        // The size cap runs before deserializing. A JSON null yields the empty-roster error.
        if (json.Length > 500_000) throw new InvalidDataException("Roster trop volumineux.");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var value = JsonSerializer.Deserialize<RosterCopy>(json, options) ?? throw new InvalidDataException("Roster vide.");
        // Property names match case-insensitively. The format must match exactly, the name must be
        // non-blank and at most 60 characters, and the export date must be set. There must be 1–20
        // groups of 1–40 slots each and at most 400 reserve slots, so at most 1,200 members pass.
        if (value.Format != "obronex-roster-v1" || string.IsNullOrWhiteSpace(value.Name) || value.Name.Length > 60 || value.ExportedAt == default ||
            value.Groups == null || value.Groups.Count is < 1 or > 20 || value.Reserve == null || value.Reserve.Count > 400 ||
            value.Groups.Any(g => g == null || g.Slots == null || g.Slots.Count is < 1 or > 40))
            throw new InvalidDataException("Export de roster invalide.");
        // Empty names pass, since only lengths are capped. A missing role keeps its default of
        // dps, while an explicit null fails.
        foreach (var slot in value.Groups.SelectMany(g => g.Slots).Concat(value.Reserve))
            if (slot == null || slot.Name == null || slot.Name.Length > 100 || slot.ClassName == null || slot.ClassName.Length > 60 || slot.Role == null || slot.Role.Length > 30)
                throw new InvalidDataException("Membre invalide.");
        return value;
    }
}
