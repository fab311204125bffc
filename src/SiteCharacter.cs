/*
 * Holds a character profile read from JSON, with nested records for equipment, skills and extras
 * such as pet, wings and titles. Read deserializes and then rejects malformed or oversized
 * profiles, and two host allow-lists vet image and portrait URLs.
 */
using System.Text.Json;

namespace Obronex.Meter;

internal sealed record SiteCharacter(string Id, string Name, string ClassLabel, int? Level, double? GearScore, string Mode, string Role, int DaevanionPoints, string Revision, bool Incomplete, SiteCharacterItem[] Equipment, SiteCharacterSkill[] Skills, SiteCharacterExtra Pet, SiteCharacterExtra Wings, SiteCharacterExtra[] Titles, string Server = "", string? Portrait = null, string GearScoreSource = "calculated", int? CombatPower = null, string DataSource = "Obronex", DateTimeOffset? ObservedAt = null, string? DaevanionSummary = null, CharacterProgressPoint[]? History = null)
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON keys bind to the PascalCase positional
    /// parameters.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    internal static SiteCharacter Read(JsonElement json)
    {
        // A JSON null yields null here and is turned into an exception; Pet and Wings are never
        // checked for null.
        var character = JsonSerializer.Deserialize<SiteCharacter>(json, JsonOptions)
                        ?? throw new InvalidOperationException("Personnage indisponible.");
        // Blank Id, a missing Equipment, Skills or Titles array, 61 or more items, or 81 or more
        // skills all throw.
        if (string.IsNullOrWhiteSpace(character.Id) || character.Equipment is null || character.Skills is null || character.Titles is null
            || character.Equipment.Length > 60 || character.Skills.Length > 80)
        {
            throw new InvalidOperationException("Configuration du personnage invalide.");
        }
        return character;
    }

    /// <summary>
    /// Requires absolute https on the default port, no user info, at most 600 characters and an
    /// exact host match, so subdomains fail.
    /// </summary>
    internal static bool ImageAllowed(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && uri.IsDefaultPort && uri.UserInfo.Length == 0 && value.Length <= 600
        && uri.Host is "cdn.questlog.gg" or "assets.playnccdn.com" or "obronex.fr";

    /// <summary>
    /// The same checks with a 1000-character limit and a separate host list.
    /// </summary>
    internal static bool PortraitAllowed(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https"
        && uri.IsDefaultPort && uri.UserInfo.Length == 0 && value.Length <= 1000
        && uri.Host is "profileimg.plaync.com" or "tw.ncsoft.com" or "aion2.plaync.com";
}

/// <summary>
/// One equipped item: its slot key (weapon, ring2…), the slot label, the item and its upgrades.
/// </summary>
internal sealed record SiteCharacterItem(string Slot, string Label, string Name, string Icon, int Enchant, int Exceed, int Surpass);

/// <summary>
/// Read caps how many of these a profile holds at 80 but checks none of their values.
/// </summary>
internal sealed record SiteCharacterSkill(string Name, string Icon, int Rank, int Specializations);

/// <summary>
/// A pet, wings or a title.
/// </summary>
internal sealed record SiteCharacterExtra(string Name, string Icon, int Level, int Enchant);
