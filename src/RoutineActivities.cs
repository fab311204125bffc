/*
 * Turns one activity row and the latest LiveRoutine snapshot into a label, an optional 0–1
 * fraction and a flag saying whether progress is shown. Display tries its sources in a fixed
 * order: shop purchases, attendance, Halloween missions, duty, the row's gain key, then counters.
 * It returns the first one with data from the current period, otherwise an unavailable label.
 * Format renders the numbers and All is the row table.
 */
namespace Obronex.Meter;

/// <summary>
/// Champ « maison » de la fiche des activités journalière / hebdomadaire / événements : il ne montre
/// RIEN d’autre que ce que SON propre flux sait vraiment. Une activité dont le flux ne dit rien ne
/// reçoit aucun avancement — on ne reprend pas un chiffre d’un autre flux.
/// </summary>
internal static class RoutineActivities
{
    /// <summary>
    /// (libellé de la valeur, fraction 0…1 ou null, la barre est-elle utile) pour un indicateur du
    /// profil. Un flux non encore reçu, périmé d’un autre cycle, ou qui ne dit rien sur l’activité :
    /// « non disponible », pas un faux 0 %.
    /// </summary>
    internal static (string Summary, double? Fraction, bool HasProgress) Display(RoutineActivity row, LiveRoutine? value, string region, DateTimeOffset now)
    {
        // Le seuil s’obtient en ADDITIONNANT les paliers encore à faire, pas dans un ordre fixe.
        if (row.Key is "orders" or "halloweenShop" && value is not null)
        {
            uint[] ids = row.Key == "orders"
                ? [233019901u, 240019901u, 240019902u, 240019903u, 240019904u]
                : [243175116u, 243175117u, 243175118u, 243175119u, 243175120u,
                   243175121u, 243175122u, 243175123u, 243175124u, 243175125u, 243175127u];
            // Keeps only shop entries with a value and a positive limit read in the current
            // period; event rows fall back to the weekly period.
            var rabais = ids.Select(id => value.Gains.GetValueOrDefault("shop:" + id))
                .Where(g => g is { Value: not null, Limit: > 0 } && AutoRoutineStore.SamePeriod(g.At, region, row.Period == "daily" ? "daily" : "weekly", now))
                .ToArray();
            if (rabais.Length != 0)
            {
                // Example: two entries with limit 5 each and 3 bought show "7 / 10" with a
                // fraction of 0.3. The label shows what remains and the fraction what was bought;
                // every kept limit is positive, so total is above zero.
                long total = rabais.Sum(g => g.Limit!.Value);
                long achats = rabais.Sum(g => g.Value!.Value);
                // When some entries were not read, the label adds how many were, as in "· 3/5
                // lus".
                return (Format(Math.Max(0, total - achats)) + " / " + Format(total)
                        + (rabais.Length < ids.Length ? $" · {rabais.Length}/{ids.Length} lus" : ""),
                    Math.Clamp((double)achats / total, 0, 1), true);
            }
        }

        // Attendance : 0 ou 1 exactement.
        if (row.Key == "attendance" && value is not null)
        {
            var jours = new uint[] { 520320100, 520330100, 520340100 }.Select(id => value.Gains.GetValueOrDefault("achievement:" + id))
                .Where(g => g is not null && AutoRoutineStore.SamePeriod(g.At, region, "daily", now)).ToArray();
            if (jours.Length != 0)
            {
                // Counts as done if any one of the three achievements progressed today.
                int fait = jours.Any(g => g.ProgressAt is > 0 && AutoRoutineStore.SamePeriod(g.ProgressAt.Value, region, "daily", now)) ? 1 : 0;
                return ($"{fait} / 1", fait, true);
            }
        }

        if (row.Key == "halloween" && value is not null)
        {
            // Ten achievement ids, stepping by 100 from 249241400 to 249242300.
            var missions = Enumerable.Range(0, 10).Select(i => value.Gains.GetValueOrDefault("achievement:" + (249241400 + i * 100).ToString())).ToArray();
            // All ten must have been read this period; a partial set falls through to the generic
            // gain lookup.
            if (missions.All(g => g is not null && Fresh(g.At)))
            {
                int fait = missions.Count(g => g is { Limit: > 0, ProgressAt: > 0 } && Fresh(g.ProgressAt.Value));
                return ($"{fait} / 10", fait / 10d, true);
            }
        }

        // The snapshot's own duty count is used only when read this period, out of a fixed five.
        if (row.Gain == "duty" && value?.DutyCompleted is { } duty && Fresh(value.DutyAt))
        {
            return ($"{duty} / 5", Math.Clamp(duty / 5d, 0, 1), true);
        }

        if (row.Gain is { } key && value is not null && value.Gains.GetValueOrDefault(key) is { Value: { } done } gain && Fresh(gain.At))
        {
            // The gain's own limit takes precedence over the row's.
            long? total = gain.Limit ?? row.Limit;
            // Un palier achevé montre son palier (« 51,96 M / 60 M »), pas tout ce qu’on a gagné.
            long shown = row.Remaining && total is > 0
                ? Math.Max(0, total.Value - done)
                : done;
            // Without a positive total the label has no denominator and the fraction is null, but
            // HasProgress stays true.
            return ((gain.Estimated ? "≈ " : "") + Format(shown) + (total is > 0 ? " / " + Format(total.Value) : ""),
                total is > 0 ? Math.Clamp((double)done / total.Value, 0, 1) : null, true);
        }

        if (row.Counters.Length != 0 && value is not null)
        {
            var counters = row.Counters.Select(id => value.Counters.GetValueOrDefault(id)).ToArray();
            // Every listed counter must report the needed field; one missing value sends the row
            // to the unavailable label.
            if (counters.All(c => row.Timed ? c.TimeLeftMs is not null : c.Left is not null))
            {
                // Counts are summed over the counters; timed rows are in milliseconds, so
                // abyssTime's limit of 25,200,000 is seven hours.
                long left = counters.Sum(c => row.Timed ? c.TimeLeftMs!.Value : c.Left!.Value);
                long charged = counters.Sum(c => row.Timed ? c.ChargedTimeMs ?? 0 : c.Charged ?? 0);
                string summary = row.Timed ? OverlaySchedules.Remaining(TimeSpan.FromMilliseconds(left)) : Format(left);
                if (charged > 0)
                    summary += "  (+" + (row.Timed ? OverlaySchedules.Remaining(TimeSpan.FromMilliseconds(charged)) : Format(charged)) + ")";
                if (row.Limit is > 0)
                    summary += " / " + (row.Timed ? OverlaySchedules.Remaining(TimeSpan.FromMilliseconds((double)row.Limit)) : Format(row.Limit.Value));
                // This fraction measures what is left, not what has been used.
                return (summary, row.Limit is > 0 ? Math.Clamp((double)left / row.Limit.Value, 0, 1) : null, true);
            }
        }

        return (row.NativeReady ? "Pas encore lu" : "Non disponible", null, false);

        // Period test shared by the branches; any period other than daily, events included, is
        // checked against the weekly period.
        bool Fresh(long at) => AutoRoutineStore.SamePeriod(at, region, row.Period == "daily" ? "daily" : "weekly", now);
    }

    /// <summary>
    /// Example: 51,960,000 gives "51.96 M" and 1,500 gives "1.5 k", with the current culture's
    /// decimal separator; values below 1,000, negatives included, use grouped integer form.
    /// </summary>
    internal static string Format(long n) => n switch { >= 1_000_000 => (n / 1e6).ToString("0.##") + " M", >= 1_000 => (n / 1000.0).ToString("0.##") + " k", _ => n.ToString("N0") };

    /// <summary>
    /// Gain keys must match keys written into LiveRoutine.Gains; the arena keys are
    /// RoutineArenaTracker.Kind's keys with and without the "Matches" suffix, and rows without a
    /// key use their counter ids.
    /// </summary>
    internal static readonly RoutineActivity[] All =
    [
        new("duty", "Missions de vocation", "daily", "◇", "duty", 5, [], false, true, "", false),
        new("kinah", "Plafond de Kinah", "daily", "◈", "kinahToday", 1_000_000, [], false, true, "", false),
        new("attendance", "Récompense de connexion", "daily", "☀", "attendance", 1, [], false, true, "", false),
        new("corridors", "Corridors des Abysses", "daily", "⌁", null, null, [10000001u, 10000002u, 10000003u], true, true, "", false),
        new("emergency", "Ravitaillement urgent", "daily", "⚑", "supplyEmergency", 10, [], false, true, "", false),
        new("craft", "Fabriquer de l’énergie d’Odyle", "weekly", "✧", "odyleCraftCharacter", 4, [], false, true, "", false),
        new("odyleShop", "Acheter de l’énergie d’Odyle", "weekly", "✧", "odylePurchases", 20, [], false, false, "", false),
        new("riftShop", "Acheter des pierres de faille", "weekly", "◇", "riftPurchases", 7, [], false, false, "", false),
        new("fissure", "Brèche inconnue", "weekly", "◇", null, 14, [101u], false, true, "", false),
        new("ascension", "Épreuve d’éveil", "weekly", "◇", null, 3, [80000001u], false, true, "", false),
        new("abyssTime", "Temps d’Abysse", "weekly", "◷", null, 25_200_000, [3u], true, true, "", false),
        new("weeklySupply", "Ravitaillement hebdomadaire", "weekly", "⚑", "supplyWeekly", 10, [], false, true, "", false),
        // Plusieurs contrats peuvent coexister : aucun palier fixe.
        new("orders", "Ordres de vocation", "weekly", "▤", "dutyCommands", null, [], false, true, "", false),
        new("duelWins", "Récompenses de victoire · 1c1", "weekly", "⚔", "arenaSolitude", 30, [], false, true, "", true),
        new("duelMatches", "Récompenses de participation · 1c1", "weekly", "⚔", "arenaSolitudeMatches", 10, [], false, true, "", true),
        new("teamWins", "Récompenses de victoire · 5c5", "weekly", "⚔", "arenaCooperation", 30, [], false, true, "", true),
        new("teamMatches", "Récompenses de participation · 5c5", "weekly", "⚔", "arenaCooperationMatches", 10, [], false, true, "", true),
        new("battleWins", "Récompenses de victoire · champ de bataille", "weekly", "⚑", "arenaTactics", 3, [], false, true, "", true),
        new("battleMatches", "Récompenses de participation · champ de bataille", "weekly", "⚑", "arenaTacticsMatches", 3, [], false, true, "", true),
        new("abyssPoints", "Plafond de Points d’Abysse", "weekly", "◈", "abyssPoints", 2_000_000, [], false, true, "", false),
        new("halloween", "Missions d’Halloween", "events", "◆", "halloweenMissions", 10, [], false, true, "", false),
        new("halloweenShop", "Marchand de pièces d’Halloween", "events", "◆", "halloweenShop", null, [], false, true, "", false),
        new("candyKeys", "Clés à bonbons", "events", "⚿", "halloweenCandyKeys", 3, [], false, true, "", false),
    ];
}
