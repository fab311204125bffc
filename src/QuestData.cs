/*
 * Matches free text against quest definitions loaded from a JSON catalog. Both the text and the
 * aliases are normalized, and matching is by whole-word phrases. QuestLocalData holds per-user
 * aliases and objectives, keyed by quest id or by "id:step", and Match merges them into its alias
 * sets. The caller can pass the previous match to Match for a small continuity bonus.
 * QuestConfirmation accepts a result only after the same quest and step are seen three times in a
 * row.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Obronex.Meter;

public sealed class QuestStep
{
    /// <summary>
    /// Unknown JSON properties are kept here.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string[] ObjectiveAliases { get; set; } = [];
    public string[] Notes { get; set; } = [];
}

/// <summary>
/// Step is -1 when Match could not settle on a single step.
/// </summary>
public sealed record QuestMatch(QuestDefinition Quest, int Step, double Score, string Provenance = "automatic") { public string Key => Quest.Id + ":" + Step; }

public sealed class QuestLocalData
{
    /// <summary>
    /// QuestCatalog also uses these options to deserialize quest definitions.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    public Dictionary<string, string> Notes { get; set; } = [];
    public Dictionary<string, string[]> Aliases { get; set; } = [];
    public Dictionary<string, string[]> Objectives { get; set; } = [];
    public Dictionary<string, string> Validated { get; set; } = [];
    public string? RouteQuest { get; set; }
    public bool RouteActive { get; set; }
    public static QuestLocalData Load(string path)
    {
        try
        {
            // Files over 2,000,000 bytes, missing files and unreadable JSON all give empty
            // defaults.
            if (new FileInfo(path).Length > 2_000_000) { return new(); }
            return JsonSerializer.Deserialize<QuestLocalData>(File.ReadAllText(path), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The full JSON goes to a temp file first and then replaces the target, so a failed write
        // leaves the old file in place.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, true);
    }
}

public sealed class QuestCatalog
{
    public IReadOnlyList<QuestDefinition> Quests { get; }
    public QuestCatalog(string? directory = null)
    {
        var path = Path.Combine(directory ?? Path.Combine(AppContext.BaseDirectory, "QuestData"), "aion2_asmodian_mythic_quests_lvl1-45.json");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        // Drops null or untitled quests and keeps the first quest for each id. Quests without a
        // RouteIndex are sorted last.
        Quests = document.RootElement.GetProperty("quests").EnumerateArray().Select(x => JsonSerializer.Deserialize<QuestDefinition>(x, QuestLocalData.Json)).Where(q => q != null && q.Title.Length > 0).GroupBy(q => q!.Id).Select(g => g.First()!).OrderBy(q => q.RouteIndex ?? int.MaxValue).ToArray();
    }

    /// <summary>
    /// Decomposes accents and drops the combining marks. Letters and digits are lowercased, all
    /// other characters become spaces, and runs of spaces collapse. For example, "Élan-Noir!"
    /// becomes "elan noir".
    /// </summary>
    public static string Normalize(string value)
    {
        var sb = new StringBuilder();
        var decomposed = value.Normalize(NormalizationForm.FormD);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) { continue; }
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
    }

    /// <summary>
    /// Aliases shorter than 6 characters are ignored. A whole-phrase match scores 1. An alias of at
    /// least 18 characters and 4 words scores 0.9 when every word is longer than 2 characters and
    /// appears somewhere in the text, in any order.
    /// </summary>
    private static double Evidence(string text, IEnumerable<string> aliases)
    {
        var best = 0d;
        foreach (var raw in aliases)
        {
            var a = Normalize(raw); if (a.Length < 6) { continue; }
            if ((" " + text + " ").Contains(" " + a + " ")) { best = Math.Max(best, 1); continue; }
            if (a.Length < 18) { continue; }
            var words = a.Split(' ');
            if (words.Count(w => w.Length > 2 && (" " + text + " ").Contains(" " + w + " ")) == words.Length && words.Length >= 4) { best = Math.Max(best, .9); }
        }
        return best;
    }

    public QuestMatch? Match(string raw, QuestLocalData local, QuestMatch? previous = null)
    {
        if (raw.Length > 16000) { return null; }
        var text = Normalize(raw);
        var matches = new List<QuestMatch>();
        foreach (var q in Quests)
        {
            var aliases = q.Aliases.Append(q.Title).Concat(local.Aliases.GetValueOrDefault(q.Id) ?? []).ToArray();
            var evidence = Evidence(text, aliases);
            // The fallback is an alias of 4 or more words whose first 3 to n-1 words form a prefix
            // of at least 12 characters that appears in the text.
            var strongPrefix = evidence < .9 && aliases.Any(alias =>
            {
                var words = Normalize(alias).Split(' ');
                return words.Length > 3 && Enumerable.Range(3, words.Length - 3).Any(n =>
                {
                    var prefix = string.Join(' ', words.Take(n));
                    return prefix.Length >= 12 && (" " + text + " ").Contains(" " + prefix + " ");
                });
            });
            if (evidence < .9 && !strongPrefix) { continue; }
            var steps = q.OrderedSteps.Select(i => (Step: i, Score: Evidence(text, q.Steps[i].ObjectiveAliases.Append(q.Steps[i].Title).Concat(local.Objectives.GetValueOrDefault(q.Id + ":" + i) ?? [])))).OrderByDescending(x => x.Score).ToList();
            // A step is chosen only if its score is at least 0.9 and strictly beats the runner-up.
            // Otherwise the quest-level objective aliases supply the objective score.
            var step = steps.Count > 0 && steps[0].Score >= .9 && (steps.Count == 1 || steps[0].Score > steps[1].Score) ? steps[0].Step : -1;
            var objectiveScore = step >= 0 ? steps[0].Score : Evidence(text, q.ObjectiveAliases);
            // A prefix-only match must also have a full objective match, and its evidence is then
            // fixed at 0.9.
            if (strongPrefix) { if (objectiveScore < 1) { continue; } evidence = .9; }
            // Accepts the bare number or one prefixed by a label such as "lv" or "niveau", bounded
            // by spaces or the text edges.
            var hasLevel = q.RecommendedLevel is { } level && Regex.IsMatch(text, "(?:^| )(?:lv|lvl|level|niveau|niv)? ?" + level + "(?: |$)");
            if (evidence < 1 && !q.AllowWithoutLevel && !hasLevel && objectiveScore < .9) { continue; }
            var neighbor = previous?.Quest.RouteIndex is { } p && q.RouteIndex is { } r && r == p + 1 ? .01 : 0;
            // For example, evidence 1, objective 1 and a level hit give .7+.2+.08=.98. The same
            // quest as before adds .02, and the next quest on the route adds .01 instead.
            var score = evidence * .7 + objectiveScore * .2 + (hasLevel ? .08 : 0) + (previous?.Quest.Id == q.Id ? .02 : neighbor);
            matches.Add(new(q, step, score));
        }
        var ordered = matches.OrderByDescending(m => m.Score).ToList();
        // When the top two scores are within .06 of each other, the result is null.
        return ordered.Count == 0 || (ordered.Count > 1 && ordered[0].Score - ordered[1].Score < .06) ? null : ordered[0];
    }
}

public sealed class QuestConfirmation
{
    private string? pending;
    private int count;
    public QuestMatch? Confirmed { get; private set; }
    /// <summary>
    /// A null candidate breaks the streak but leaves Confirmed set; only Reset clears it. From the
    /// third repeat on, every further repeat is returned again.
    /// </summary>
    public QuestMatch? Observe(QuestMatch? candidate)
    {
        if (candidate is null) { pending = null; count = 0; return null; }
        if (candidate.Key != pending) { pending = candidate.Key; count = 1; } else { count++; }
        if (count >= 3) { Confirmed = candidate; return candidate; }
        return null;
    }
    public void Reset() { pending = null; count = 0; Confirmed = null; }
}
