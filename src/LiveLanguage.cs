using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Obronex.Meter;

/// <summary>
/// Surface utilisateur du Meter. L’anglais est appliqué à l’affichage uniquement.
/// </summary>
public static class LiveLanguage
{
    public static string Current { get; private set; } = "fr";
    public static bool English => Current == "en";

    internal static IReadOnlyDictionary<string, string> Catalog => catalog.Value;

    public static void Set(string? language)
    {
        LiveLocalization.Install();
        // Anything other than "en", including null, falls back to French.
        var v = language == "en" ? "en" : "fr";
        if (Current == v) return;
        Current = v;
        // Cached translations are cleared before refreshing so loaded elements are re-rendered in
        // the new language.
        cache.Clear();
        LiveLocalization.Refresh();
    }

    public static string Text(string french, string english)
    {
        // Records English-to-French pairs so a displayed English string can be mapped back to its
        // source when the language changes; capped at 8192 entries.
        if (English && runtimeSources.Count < 8192) runtimeSources.TryAdd(english, french);
        return English ? english : french;
    }

    /// <summary>
    /// Lookup order: runtime pairs first, then the catalog reversed, else the text itself, so
    /// already-French text passes through unchanged.
    /// </summary>
    internal static string Source(string text)
        => runtimeSources.GetValueOrDefault(text) ?? reverse.Value.GetValueOrDefault(text) ?? text;

    public static string Ui(string value)
    {
        if (!English || string.IsNullOrEmpty(value)) return value;
        if (cache.TryGetValue(value, out var hit)) return hit;
        hit = Translate(value);
        // Stores the reverse pair only when the text actually changed, keeping Source able to undo
        // it.
        if (hit != value && runtimeSources.Count < 8192) runtimeSources.TryAdd(hit, value);
        // Untranslated strings are cached as themselves too; the cap of 8192 bounds memory from
        // dynamic text.
        if (cache.Count < 8192) cache.TryAdd(value, hit);
        return hit;
    }

    private static string Translate(string value)
    {
        if (catalog.Value.TryGetValue(value, out var exact)) return exact;
        var trimmed = value.Trim();
        // Leading and trailing whitespace is kept around the catalog match, e.g. "  Macro\n"
        // becomes "  Macro\n" with only the core replaced.
        if (trimmed != value && catalog.Value.TryGetValue(trimmed, out exact))
            return value[..^value.TrimStart().Length] + exact + value[value.TrimEnd().Length..];
        // Only the first separator present splits the text; each part goes back through Ui, so
        // nested separators are handled recursively and results are cached.
        foreach (var separator in new[] { "\n", " · ", " : ", " → " })
        {
            if (!value.Contains(separator, StringComparison.Ordinal)) continue;
            return string.Join(separator, value.Split(separator).Select(Ui));
        }
        // Patterns run in order and the first that changes the text wins, so more specific
        // patterns must stay ahead of general ones like "^(.+) dégâts$".
        foreach (var (pattern, replacement) in dynamicText)
        {
            var translated = Regex.Replace(value, pattern, replacement, RegexOptions.CultureInvariant);
            if (translated != value) return translated;
        }
        return value;
    }

    /// <summary>
    /// This table is case-insensitive but is copied into an ordinal catalog, so lookups there are
    /// case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> ui = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Compétence à améliorer"] = "Skill to improve",
        ["Prochain rang conseillé"] = "Recommended next rank",
        ["Rang et points renseignés manuellement"] = "Enter ranks and points manually",
        ["En attente d’une recommandation"] = "Waiting for a recommendation",
        ["Rang atteint"] = "Current rank", ["Appris"] = "Learned", ["PC"] = "Skill points",
        ["Valider les points"] = "Save points", ["Valider"] = "Save", ["Calibrer les rangs"] = "Calibrate skill ranks",
        ["Calibrer le niveau"] = "Calibrate level", ["Daevanion"] = "Daevanion", ["Aucun plateau disponible"] = "No board available",
        ["Autres plateaux"] = "Other boards", ["Rotation"] = "Rotation", ["Rotation/Macro"] = "Rotation/Macro",
        ["Ordre conseillé"] = "Recommended order", ["Macro"] = "Macro",
        ["Macro Endgame 45+"] = "Endgame Macro 45+", ["Configuration macro"] = "Macro setup", ["Configuration macro 45+"] = "Macro setup 45+",
        ["Copier la séquence"] = "Copy sequence", ["Copier la configuration"] = "Copy setup",
        ["Aucune rotation définie pour cette classe."] = "No rotation defined for this class.",
        ["Aucun sort disponible à ce niveau avec les choix confirmés."] = "No skills available at this level with confirmed choices.",
        ["Aucune séquence disponible à ce niveau."] = "No sequence available at this level.",
        ["Activer l’ancrage des fenêtres"] = "Enable window docking", ["Désancrer toutes les fenêtres"] = "Undock all windows",
        ["Les changements s’appliquent avec Enregistrer."] = "Changes apply when you Save.",
        ["Les fenêtres seront désancrées à l’enregistrement."] = "Windows will be undocked when you Save.",
        ["Paramètres"] = "Settings", ["Apparence"] = "Appearance", ["Combat"] = "Combat", ["Capture"] = "Capture",
        ["Connexion"] = "Connection", ["Progression"] = "Progression", ["Annuler"] = "Cancel", ["Enregistrer"] = "Save",
        ["Tes paramètres"] = "Your settings",
        ["Historique"] = "History", ["Classement"] = "Ranking", ["En attente d’un combat"] = "Waiting for combat",
        ["Dégâts par seconde"] = "Damage per second", ["TEMPS DE COMBAT"] = "COMBAT TIME", ["DÉGÂTS DU GROUPE"] = "GROUP DAMAGE",
        ["DPS DU GROUPE"] = "GROUP DPS", ["CIBLE DU COMBAT"] = "COMBAT TARGET",
    };
    private static readonly Lazy<Dictionary<string, string>> catalog = new(() =>
    {
        // Entries from ui-en.json override built-in ones with the same key; a missing file leaves
        // only the built-in table.
        var result = new Dictionary<string, string>(ui, StringComparer.Ordinal);
        var path = Path.Combine(AppContext.BaseDirectory, "CombatData", "ui-en.json");
        if (File.Exists(path))
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [])
                result[pair.Key] = pair.Value;
        return result;
    });
    /// <summary>
    /// When several French keys share one English value, the first in catalog order wins for
    /// reverse lookup.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> reverse = new(() => catalog.Value
        .GroupBy(p => p.Value, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First().Key, StringComparer.Ordinal));
    private static readonly ConcurrentDictionary<string, string> cache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, string> runtimeSources = new(StringComparer.Ordinal);
    private static readonly (string Pattern, string Replacement)[] dynamicText =
    [
        (@"^~(\d+) restantes$", "~$1 remaining"), (@"^[Nn]iveau (.+) estimé$", "estimated level $1"),
        (@"^Niveau (.+)$", "Level $1"), (@"^niveau (.+)$", "level $1"),
        (@"^Rang (.+)$", "Rank $1"), (@"^rang (.+)$", "rank $1"),
        (@"^Opacité (.+)$", "Opacity $1"), (@"^Joueurs affichés (.+)$", "Players shown $1"),
        (@"^(.+) âme\(s\) restante\(s\)(.*)$", "$1 soul(s) remaining$2"),
        (@"^(.+) âme\(s\) captée\(s\)(.*)$", "$1 captured soul(s)$2"),
        (@"^(.+) captées$", "$1 captured"), (@"^(.+) débloqués$", "$1 unlocked"), (@"^(.+) terminés$", "$1 completed"),
        (@"^(.+) à compléter$", "$1 to complete"), (@"^(.+) monstres? détectés?$", "$1 monsters detected"),
        (@"^(.+) positions reçues$", "$1 received positions"), (@"^(.+) anciennes$", "$1 old"),
        (@"^(.+) sur point natif\.$", "$1 on native markers."), (@"^Capture dans (.+)$", "Capturing in $1"),
        (@"^Relever le point (.+)$", "Record point $1"), (@"^Objectif (.+)$", "Goal $1"),
        (@"^Verrouiller (.+)$", "Lock $1"), (@"^Déverrouiller (.+)$", "Unlock $1"), (@"^Réinitialiser (.+)$", "Reset $1"),
        (@"^(.+) dégâts$", "$1 damage"), (@"^(.+) compétences?$", "$1 skills"), (@"^(.+) âme\(s\)$", "$1 soul(s)"),
        (@"^(.+) pour le prochain niveau$", "$1 to the next level"), (@"^Durée du popup (.+)$", "Popup duration $1"),
        (@"^AionLive · (.+)$", "AionLive · $1")
    ];
}
