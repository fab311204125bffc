namespace Obronex.Meter;

internal sealed record LiveCharacterIdentity(
    string Character,
    string ClassId,
    int Level,
    int Server = 0,
    string Source = "métadonnées du jeu");

internal static class LiveIdentityResolver
{
    /// <summary>
    /// Name is trimmed and upper-cased so case or spacing differences map to the same key; server
    /// and class stay part of it.
    /// </summary>
    internal static string Key(LiveCharacterIdentity i) => $"global|{i.Server}|{i.Character.Trim().ToUpperInvariant()}|{i.ClassId}";
    /// <summary>
    /// Game class ids 10 and 16 both resolve to elementalist; unknown ids give an empty string,
    /// which callers treat as unresolved.
    /// </summary>
    internal static string ClassId(long id) => id switch
    {
        11 => "gladiator",
        12 => "templar",
        13 => "assassin",
        14 => "ranger",
        15 => "sorcerer",
        10 or 16 => "elementalist",
        17 => "cleric",
        18 => "chanter",
        19 => "fighter",
        _ => ""
    };
    /// <summary>
    /// Accepts French, English and alternate labels, case-insensitively after trimming; null or
    /// unknown gives an empty string.
    /// </summary>
    internal static string ClassLabel(string? label) => label?.Trim().ToLowerInvariant() switch
    {
        "rôdeur" or "rodeur" or "archer" or "ranger" => "ranger",
        "gladiateur" or "gladiator" => "gladiator",
        "templier" or "templar" => "templar",
        "assassin" => "assassin",
        "sorcerer" or "sorcier" => "sorcerer",
        "élémentaliste" or "elementaliste" or "spiritualiste" or "elementalist" or "spiritmaster" => "elementalist",
        "cleric" or "clerc" => "cleric",
        "chanter" or "aède" or "aede" => "chanter",
        "combattant" or "pugiliste" or "fighter" or "brawler" => "fighter",
        _ => ""
    };

    internal static LiveCharacterIdentity? Resolve(string? selfName, long classId, int level, int server,
        LiveCharacterIdentity? manual = null, string? linkedName = null, string? linkedClass = null)
    {
        // Without a name from the game, the manual identity is used only when no server is known
        // (0) or it matches the same server.
        if (string.IsNullOrWhiteSpace(selfName))
            return manual is not null && (server == 0 || manual.Server == server) ? manual : null;
        var cls = ClassId(classId);
        // The manual class fills in only when the game class is unknown and the manual entry has
        // the same name, ignoring case, on the same server.
        if (cls.Length == 0 && manual is not null && manual.Server == server &&
            string.Equals(selfName, manual.Character, StringComparison.OrdinalIgnoreCase)) cls = manual.ClassId;
        // The result never carries the manual Source; it uses the default game metadata label.
        return cls.Length == 0 ? null : new LiveCharacterIdentity(selfName, cls, level, server);
    }
}
