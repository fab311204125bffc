using System.Collections.Concurrent;
using System.Text.Json;

namespace Obronex.Meter;

/// <summary>
/// One group of the tracked roster editor as it is sent and read back: its label and, per place,
/// the player, the job it is filtered on and the job shown to the raid leader.
/// </summary>
internal sealed record RosterTab(string label, RosterTabMember[] members);

internal sealed record RosterTabMember(string playerId, string job, string displayedJob);

internal static class RosterTrackerEditor
{
    /// <summary>
    /// A group is tracked once a roster member in it is filtered on a job; players who are not in
    /// the roster members do not count.
    /// </summary>
    internal static bool RequiresDpsPreset(JsonElement members, RosterTab group) =>
        group.members.Any(m => m.job.Length > 0 && members.ValueKind == JsonValueKind.Array
            && members.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.Object && x.TryGetProperty("id", out var id) && id.ToString() == m.playerId));

    internal static IEnumerable<string> JobsForAnyTrackedGroup(JsonElement members, IEnumerable<RosterTab> groups) =>
        groups.Where(g => RequiresDpsPreset(members, g)).SelectMany(g => g.members.Select(m => m.job)).Where(j => j.Length > 0).Distinct();

    internal static string TrackedGroupWarningMessage(IEnumerable<string> jobs, bool missingPreset, bool zeroThreshold) =>
        "Les groupes suivis (" + string.Join(", ", jobs) + ") demandent le préréglage de suivi DPS."
        + (missingPreset ? " Aucun préréglage n’est choisi." : "")
        + (zeroThreshold ? " Des seuils sont à zéro et désactivent le suivi." : "")
        + " Ajuste les options de suivi puis enregistre à nouveau.";
}

internal static class RaidTrackingPresets
{
    /// <summary>
    /// The preset named in the tracking preferences, or null when none is chosen.
    /// </summary>
    internal static string? Detect(JsonElement preferences) =>
        preferences.ValueKind == JsonValueKind.Object && preferences.TryGetProperty("preset", out var preset)
        && preset.ValueKind == JsonValueKind.String && preset.GetString() is { Length: > 0 } name ? name : null;

    /// <summary>
    /// The names of the numeric thresholds set to zero, which turn their tracking off.
    /// </summary>
    internal static IReadOnlyList<string> ZeroThreshold(JsonElement preferences) =>
        preferences.ValueKind == JsonValueKind.Object && preferences.TryGetProperty("thresholds", out var thresholds) && thresholds.ValueKind == JsonValueKind.Object
            ? thresholds.EnumerateObject().Where(t => t.Value.ValueKind == JsonValueKind.Number && t.Value.GetDouble() == 0).Select(t => t.Name).ToArray()
            : [];
}

/// <summary>
/// Assignment progress kept per roster while the program runs; a saved roster starts over.
/// </summary>
internal static class AssignmentProgress
{
    static readonly ConcurrentDictionary<string, int> progress = new();

    internal static void Remove(string rosterId) => progress.TryRemove(rosterId, out _);
}

internal static class UiPhrasing
{
    internal const string TooltipDisplayedJob = "Job affiché au raid leader · laisse vide pour afficher le job suivi.";
}
