/*
 * Resolves a skill id to an icon URL and an optional local icon, using a catalog built once on
 * first use from three JSON files in the CombatData folder beside the app. A lookup falls back
 * from the exact id through normalized and rounded ids to a table keyed by four-digit prefix, so
 * related skill variants can share one icon.
 */
using AionDpsMeter.Core.GameData.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class CombatSkillIcons
{
    private sealed record Entry(string Url, string? Local);
    private sealed record Catalog(Dictionary<long, Entry> Skills, Dictionary<long, Entry> Prefixes);
    /// <summary>
    /// skills.json gives the base id-to-URL map. Local icons are matched by URL from
    /// pvp-skills.json, where the first entry for each URL wins. The skills section of
    /// skill-icons.json then overwrites or adds ids. ToDictionary throws on a repeated id, and Lazy
    /// keeps that failure for every later access.
    /// </summary>
    private static readonly Lazy<Catalog> entries = new(() =>
    {
        using var local = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "pvp-skills.json")));
        var localByUrl = local.RootElement.EnumerateArray()
            .Where(x => x.TryGetProperty("localIcon", out _) && x.TryGetProperty("icon", out var icon) && icon.ValueKind == JsonValueKind.String)
            .GroupBy(x => x.GetProperty("icon").GetString()!, x => x.GetProperty("localIcon").GetString()!)
            .ToDictionary(g => g.Key, g => g.First());
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "skills.json")));
        var skills = doc.RootElement.EnumerateArray()
            .Where(x => x.TryGetProperty("icon", out var icon) && icon.ValueKind == JsonValueKind.String)
            .ToDictionary(x => long.Parse(x.GetProperty("id").ToString()), x =>
            {
                var icon = x.GetProperty("icon").GetString();
                return new Entry(icon!, localByUrl.GetValueOrDefault(icon!));
            });
        using var complete = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "skill-icons.json")));
        Dictionary<long, Entry> Section(string property) => complete.RootElement.GetProperty(property).EnumerateObject()
            .ToDictionary(p => long.Parse(p.Name), p => new Entry(p.Value.GetProperty("icon").GetString()!, p.Value.GetProperty("localIcon").GetString()));
        foreach (var entry in Section("skills")) skills[entry.Key] = entry.Value;
        return new(skills, Section("prefixes"));
    });

    private static Entry? Prefix(long id)
    {
        var value = id.ToString(CultureInfo.InvariantCulture);
        // Uses the first four decimal digits as the key, so 12345678 looks up 1234. Zero, negative
        // or shorter ids get null.
        return id <= 0 || value.Length < 4 ? null : entries.Value.Prefixes.GetValueOrDefault(long.Parse(value[..4]));
    }

    private static Entry? Find(long id)
    {
        var catalog = entries.Value;
        if (catalog.Skills.TryGetValue(id, out var exact)) return exact;
        // Normalization runs only for positive ids that fit in an int. Otherwise resolved stays 0,
        // which also skips its prefix step. The rounding fallback maps 12345678 to 12340000.
        var resolved = id is > 0 and <= int.MaxValue ? GameDataProvider.Instance.Skills.NormalizeSkillCode((int)id) : 0;
        return catalog.Skills.GetValueOrDefault(resolved)
            ?? catalog.Skills.GetValueOrDefault(id / 10_000 * 10_000)
            ?? (resolved > 0 ? Prefix(resolved) : null)
            ?? Prefix(id);
    }

    internal static string? Url(long id) => Find(id)?.Url;
    internal static bool Known(long id) => Find(id) != null;
    internal static ImageSource? Local(long id) => Find(id)?.Local is { } icon ? LocalSkillImages.Load(icon) : null;
}
