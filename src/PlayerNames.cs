/*
 * Chooses a player's display name from candidates in priority order: the profile name for the
 * local player only, the "names" map entry, the actor nickname, the row nickname, and an
 * identified tracker entity's name. The first candidate that Known accepts is trimmed and
 * returned. Otherwise the result is "Player_" followed by the id.
 */
using System;
using System.Text.Json;
using System.Globalization;
using System.Linq;

namespace Obronex.Meter;

static class PlayerNames
{
    /// <summary>
    /// Rejects blanks, the bare id, "#"-prefixed names, generated "Player_" and "Unknown player "
    /// placeholders, and strings made only of '#' or '*'.
    /// </summary>
    internal static bool Known(string name, long id) => !string.IsNullOrWhiteSpace(name) &&
        name.Trim() != id.ToString(CultureInfo.InvariantCulture) && !name.StartsWith('#') &&
        !name.StartsWith("Player_", StringComparison.Ordinal) && !name.StartsWith("Unknown player ", StringComparison.Ordinal) &&
        !name.All(c => c is '#' or '*');
    internal static string Resolve(int id, int local, JsonElement root, JsonElement actor, JsonElement row, AionDpsMeter.Services.Services.Entity.EntityTracker entities)
    {
        var profile = root.TryGetProperty("profile", out var p) ? p : default;
        var names = root.TryGetProperty("names", out var n) ? n : default;
        var entity = entities.GetPlayerEntity(id);
        return new[] { id == local ? Text(profile, "name") : "", Text(names, id.ToString()), Text(actor, "nickname"), Text(row, "nickname"), entity?.IsIdentified == true ? entity.Name : "" }
            .FirstOrDefault(name => Known(name, id))?.Trim() ?? "Player_" + id;
    }
    /// <summary>
    /// Returns "" unless the node is an object whose key holds a string, so default elements and
    /// wrong types fall through to the next candidate.
    /// </summary>
    internal static string Text(JsonElement node, string key) => node.ValueKind == JsonValueKind.Object && node.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}
