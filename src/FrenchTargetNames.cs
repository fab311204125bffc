/*
 * Turns a raw combat target name into display text. English mode passes the name through, with a
 * placeholder when it is blank. French mode translates it through a name table loaded once from a
 * JSON file beside the executable, keeps any bracketed prefix and relabels unknown targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obronex.Meter;

public static class FrenchTargetNames
{
    /// <summary>
    /// Built on first access; lookups ignore case, and the raw name is trimmed before lookup.
    /// </summary>
    private static readonly System.Lazy<Dictionary<string, string>> names = new(() =>
    {
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(
            System.AppContext.BaseDirectory, "CombatData", "targets-fr.json")));
        return json.RootElement.GetProperty("names").EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.OrdinalIgnoreCase);
    });

    public static string Display(string raw)
    {
        if (LiveLanguage.English)
            return string.IsNullOrWhiteSpace(raw) ? "Waiting for combat" : raw;
        if (string.IsNullOrWhiteSpace(raw)) return "En attente d’un combat";
        // For "[X] Name", the bracketed part is kept verbatim and only the remainder is
        // translated, by recursion.
        if (raw.StartsWith("[GFN"))
        {
            var end = raw.IndexOf(']');
            if (end >= 0) return raw[..(end + 1)] + " " + Display(raw[(end + 1)..].Trim());
        }
        if (names.Value.TryGetValue(raw.Trim(), out var fr)) return fr;
        return raw.StartsWith("Unknown (", System.StringComparison.Ordinal)
            ? raw.Replace("Unknown (", "Cible inconnue (")
            : raw;
    }
}
