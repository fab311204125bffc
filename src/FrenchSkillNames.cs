/*
 * Resolves skill display names from two JSON files under CombatData in the application directory,
 * loading each lazily on first use. In English mode, an ID is looked up in the English list.
 * Failing that, a French name is mapped back to an ID through a key built from lowercase letters
 * and digits only. In French mode, lookup runs through the ID, the exact name, and then that
 * normalized key. A name that already looks French is kept as it is, and otherwise a placeholder
 * is returned.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obronex.Meter;
/// <summary>French game labels by AION ID, with a normalized lookup for log names missing the ID.</summary>
public static class FrenchSkillNames
{
    /// <summary>
    /// Ids maps numeric IDs to French labels. Names maps raw names to French labels
    /// case-insensitively.
    /// </summary>
    private sealed record Catalog(Dictionary<long, string> Ids, Dictionary<string, string> Names);
    private sealed record EnglishSkill(string Id, string Name);
    /// <summary>
    /// A non-numeric key under "ids" or a missing property throws here. Lazy caches that exception
    /// and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<Catalog> catalog = new(() =>
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "skills-fr.json")));
        return new(document.RootElement.GetProperty("ids").EnumerateObject().ToDictionary(p => long.Parse(p.Name), p => p.Value.GetString()!), document.RootElement.GetProperty("names").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()!, StringComparer.OrdinalIgnoreCase));
    });
    /// <summary>
    /// Used after lowercasing, so "Frappe-Éclair!" becomes "frappeéclair".
    /// </summary>
    private static readonly Regex keyPattern = new("[^\\p{L}\\p{N}]", RegexOptions.Compiled);
    /// <summary>
    /// "Slash [PvP] (DNT)" becomes "Slash" once the result is trimmed.
    /// </summary>
    private static readonly Regex variantPattern = new("\\s*\\[[^\\]]*\\]|\\s*\\(DNT\\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex frenchPattern = new("[àâçéèêëîïôùûüœ]|^(Sort |Compétence |Attaque )", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Caches BaseName results. It stops growing at 2048 entries, and names beyond that are
    /// recomputed on every call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> baseNames = new(StringComparer.Ordinal);
    private static readonly Lazy<HashSet<string>> frenchNames = new(() => catalog.Value.Ids.Values.Where(v => !string.IsNullOrWhiteSpace(v)).ToHashSet(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// When several names share a key, the first one wins.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> normalizedNames = new(() => catalog.Value.Names.Where(p => !string.IsNullOrWhiteSpace(p.Value)).GroupBy(p => NameKey(p.Key)).ToDictionary(g => g.Key, g => g.First().Value));
    /// <summary>
    /// Reverse map from a normalized French label to its ID. Where labels collide, the first ID
    /// wins.
    /// </summary>
    private static readonly Lazy<Dictionary<string, long>> frenchIds = new(() =>
        catalog.Value.Ids.Where(p => !string.IsNullOrWhiteSpace(p.Value)).GroupBy(p => NameKey(p.Value)).ToDictionary(g => g.Key, g => g.First().Key));
    /// <summary>Removes bracketed variant tags and "(DNT)" markers from a skill name.</summary>
    private static string BaseName(string name)
    {
        if (baseNames.TryGetValue(name, out var cached))
            return cached;
        var result = variantPattern.Replace(name, "").Trim();
        if (baseNames.Count < 2048)
            baseNames.TryAdd(name, result);
        return result;
    }
    private static string NameKey(string name) => keyPattern.Replace(name.ToLowerInvariant(), "");
    /// <summary>
    /// A non-numeric ID returns fallback unchanged, without trying the name-based lookup.
    /// </summary>
    public static string EnglishName(string id, string fallback) => long.TryParse(id, out var key) ? EnglishName(key, fallback) : fallback;
    /// <summary>
    /// Entries with non-numeric IDs are dropped, duplicate IDs keep their first name, and a null
    /// result becomes an empty map.
    /// </summary>
    private static readonly Lazy<Dictionary<long, string>> english = new(() => JsonSerializer.Deserialize<List<EnglishSkill>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "skills-en.json")), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Where(s => long.TryParse(s.Id, out _)).GroupBy(s => long.Parse(s.Id)).ToDictionary(g => g.Key, g => g.First().Name) ?? []);
    public static string EnglishName(long id, string fallback)
    {
        if (english.Value.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)) return name;
        var french = BaseName(fallback);
        // If neither lookup succeeds, the original fallback is returned, including any variant
        // tags.
        return frenchIds.Value.TryGetValue(NameKey(french), out var translated) && english.Value.TryGetValue(translated, out name) ? name : fallback;
    }
    public static string Display(long id, string raw, string fallback = "Compétence non traduite")
    {
        // Blank raw text is replaced so the English fallback is never empty.
        if (LiveLanguage.English) return EnglishName(id, string.IsNullOrWhiteSpace(raw) ? "Unknown skill" : raw);
        if (catalog.Value.Ids.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)) return name;
        // Only leading and trailing whitespace is removed here; variant tags still count toward
        // the exact match.
        if (catalog.Value.Names.TryGetValue(raw.Trim(), out name) && !string.IsNullOrWhiteSpace(name)) return name;
        var baseName = BaseName(raw);
        if (normalizedNames.Value.TryGetValue(NameKey(baseName), out name)) return name;
        if (frenchNames.Value.Contains(raw) || frenchPattern.IsMatch(raw)) return raw;
        // For example, id 0 with raw "Foo" gives "Compétence non traduite", and id 42 gives
        // "Compétence non traduite · 42".
        return raw.Contains("Unknown Skill", StringComparison.OrdinalIgnoreCase) ? "Compétence inconnue" : fallback + (id > 0 ? " · " + id : "");
    }
}
