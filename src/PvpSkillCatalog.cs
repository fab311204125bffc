/*
 * Looks up PvP skill data read once from a JSON array under CombatData and keyed by skill id.
 * Every lookup goes through ResolveId, which tries the raw id, then the normalized skill code,
 * then that code rounded down to a multiple of 10000. Name, cooldown text and icon each supply a
 * fallback when no entry matches.
 */
using AionDpsMeter.Core.GameData.Services;
using System.IO;
using System.Text.Json;
namespace Obronex.Meter;
/// <summary>
/// Rounding uses integer division, so a normalized code of 1234567 is tried as 1230000. When
/// nothing matches the result is 0, and Find then looks up key 0.
/// </summary>
internal static class PvpSkillCatalog{internal static int ResolveId(int id){if(entries.Value.ContainsKey(id))return id;var normalized=GameDataProvider.Instance.Skills.NormalizeSkillCode(id);if(entries.Value.ContainsKey(normalized))return normalized;var rounded=normalized/10000*10000;return entries.Value.ContainsKey(rounded)?rounded:0;}

    internal static Entry? Find(int id) => entries.Value.GetValueOrDefault(ResolveId(id));

    /// <summary>
    /// A cooldown counts only when it is finite and between 0 and 86400 seconds (one day); anything
    /// else gives null.
    /// </summary>
    internal static double? CooldownSeconds(int id) => Find(id)?.Cooldown is { } v && double.IsFinite(v) && v is >= 0 and <= 86400 ? v : null;

    internal static string Name(int id, string raw) =>
        LiveLanguage.English ? FrenchSkillNames.EnglishName(id, raw) : Find(id)?.Name ?? FrenchSkillNames.Display(id, raw, "Compétence non traduite");

    internal static string CooldownText(int id) =>
        Find(id)?.Cooldown is { } v ? $"{v:0.#} s" : "—";

    internal static System.Windows.Media.ImageSource Icon(int id)
    {
        var resolved = ResolveId(id);
        // The local PNG is named after the resolved id, but the fallback icon lookup is given the
        // original id.
        return Find(resolved)?.LocalIcon == true
            ? LocalSkillImages.Load(resolved + ".png") ?? UiAssets.Unknown
            : CombatSkillIcons.Local(id) ?? UiAssets.Unknown;
    }

    /// <summary>
    /// Lazy defers reading the file until the first lookup. IO or JSON errors give an empty
    /// dictionary, so every later lookup misses.
    /// </summary>
    private static readonly Lazy<Dictionary<int, Entry>> entries = new(() =>
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "CombatData", "pvp-skills.json");
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // Only the presence of a localIcon property matters, not its value. A cooldown that is
            // not a JSON number is stored as null.
            return document.RootElement.EnumerateArray().ToDictionary(
                x => x.GetProperty("id").GetInt32(),
                x => new Entry(
                    x.TryGetProperty("icon", out var icon) ? icon.GetString() : null,
                    x.TryGetProperty("cooldownSeconds", out var cooldown) && cooldown.ValueKind == JsonValueKind.Number ? cooldown.GetDouble() : null,
                    x.TryGetProperty("localIcon", out _),
                    x.TryGetProperty("name", out var name) ? name.GetString() : null));
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return [];
        }
    });
    internal sealed record Entry(string? Icon, double? Cooldown, bool LocalIcon, string? Name = null);
}
