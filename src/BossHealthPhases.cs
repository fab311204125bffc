/*
 * Turns a boss target's health into phase alerts. Phase thresholds come from the user's custom
 * list or from a JSON profile matched by boss name and difficulty. BossPhaseGate compares
 * successive fresh health readings and returns each threshold once, when health drops through it.
 * BossHealthPopup shows the target's health percentage with a name tooltip.
 */
using System.IO;
using System.Text.Json;
using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;
internal sealed record BossPhase(double Percent, string Message, bool Approximate = true);
internal sealed record BossPhaseProfile(string[] Names, string Difficulty, string Source, BossPhase[] Phases);
internal static class BossHealthPhases
{
    /// <summary>
    /// The file is read and parsed once, on the first Profile call; a read or parse error surfaces
    /// from that call.
    /// </summary>
    private static readonly Lazy<BossPhaseProfile[]> profiles = new(() =>
    {
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "boss-phases.json"));
        return JsonSerializer.Deserialize<BossPhaseProfile[]>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    });
    internal static BossPhase[] For(HistorySessionSnapshot? value, MeterPreferences preferences)
    {
        if (value?.TargetIsBoss != true || value.TargetIsDummy == true) return [];
        // Custom thresholds replace any profile and are marked as exact rather than approximate.
        if (preferences.BossCustomThresholds.Length > 0)
            return preferences.BossCustomThresholds.Select(p => new BossPhase(p, "Repère personnel", false)).ToArray();
        return Profile(value, preferences)?.Phases ?? [];
    }
    internal static string Source(HistorySessionSnapshot value, MeterPreferences preferences) => preferences.BossCustomThresholds.Length == 0
        ? Profile(value, preferences)?.Source ?? ""
        : "Repères personnels · aucune mécanique confirmée";
    /// <summary>
    /// The first profile whose names include the target, ignoring case, wins. "Toutes" matches
    /// every difficulty except "Non renseignée".
    /// </summary>
    private static BossPhaseProfile? Profile(HistorySessionSnapshot value, MeterPreferences preferences) =>
        profiles.Value.FirstOrDefault(p => (p.Difficulty == "Toutes" && preferences.BossDifficulty != "Non renseignée" || p.Difficulty == preferences.BossDifficulty) &&
            p.Names.Contains(value.TargetName, StringComparer.OrdinalIgnoreCase));
}
internal sealed class BossPhaseGate
{
    private readonly HashSet<double> passed = [];
    private Guid session;
    private long target;
    private double? previous;
    /// <summary>
    /// Thresholds passed are remembered per session and target pair, and a new pair clears them.
    /// </summary>
    internal BossPhase[] Observe(HistorySessionSnapshot? value, BossPhase[] phases, DateTime now, bool enabled, bool allowObservedPersonal = false)
    {
        if (value is null)
        {
            previous = null;
            return [];
        }
        if (session != value.SessionId || target != value.TargetId)
        {
            session = value.SessionId;
            target = value.TargetId;
            previous = null;
            passed.Clear();
        }
        if (!enabled || value.State == SessionState.Stopped)
        {
            previous = null;
            return [];
        }
        // Readings older than 5 seconds or over 1 second in the future, or with no usable maximum
        // HP, reset previous. The next good reading then reseeds silently.
        if ((!value.TargetHpMaximumKnown && (!allowObservedPersonal || !value.TargetHpMaximumEstimated)) || value.TargetHpObservedAt is not { } observed ||
            now - observed > TimeSpan.FromSeconds(5) || observed > now.AddSeconds(1)) { previous = null; return []; }
        var percent = TargetHealthDisplay.From(value).Percent;
        if (percent is not { } current)
        {
            previous = null;
            return [];
        }
        var before = previous;
        previous = current;
        // A first reading only marks thresholds at or above the current health as passed. Entering
        // a fight at 60 % therefore never fires 75 %.
        if (before is not { } startedAbove)
        {
            foreach (var phase in phases.Where(p => p.Percent >= current))
                passed.Add(phase.Percent);
            return [];
        }
        // With previous 52, current 49 and thresholds 75 (passed) and 50, only 50 is returned.
        // Several crossings in one step come back highest first.
        return phases.Where(p => startedAbove > p.Percent &&
            current <= p.Percent && passed.Add(p.Percent)).OrderByDescending(p => p.Percent).ToArray();
    }
}
internal sealed class BossHealthPopup : System.Windows.Controls.StackPanel
{
    internal string Percentage => percent.Text;
    internal string Target => target;
    private string target = "";
    private readonly System.Windows.Controls.TextBlock percent = new()
    {
        FontSize = 18,
        FontWeight = System.Windows.FontWeights.Bold,
        Foreground = System.Windows.Media.Brushes.White,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = System.Windows.Media.Colors.Black, BlurRadius = 3, ShadowDepth = 1, Opacity = 0.85 },
        TextAlignment = System.Windows.TextAlignment.Center
    };
    internal BossHealthPopup()
    {
        Children.Add(percent);
        Update(null);
    }
    /// <summary>
    /// Unknown health shows "— %", and known health shows one decimal at most, for example 49.5 %.
    /// </summary>
    internal void Update(HistorySessionSnapshot? snapshot)
    {
        var display = TargetHealthDisplay.From(snapshot);
        target = snapshot is null ? "En attente d’une cible" : FrenchTargetNames.Display(snapshot.TargetName);
        percent.Foreground = System.Windows.Media.Brushes.White;
        percent.Text = display.Percent is { } value ? $"{value:0.#} %" : "— %";
        ToolTip = target + " · " + display.Text;
    }
}
