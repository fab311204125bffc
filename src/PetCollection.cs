/*
 * Loads a pet catalogue lazily from a JSON file under the application folder, then filters pets
 * and describes each pet's progress in French. Progress comes from one of three sources: the
 * manually entered collection, the session collection captured while the game profile is pending,
 * or a confirmed game profile. FarmState chooses among these sources from the capture flags.
 * FarmNeeded, MapEligible and FarmCollectionWaiting all build on that choice. Observation and
 * ProgressText turn the same flags into status strings, and Souls validates typed soul counts.
 */
using System.IO;
using System.Text.Json;
namespace Obronex.Meter;
internal static class PetCollection
{
    /// <summary>
    /// The file is read only on the first Catalog access. A JSON null throws InvalidDataException,
    /// and the default Lazy mode caches that exception, so every later access rethrows it.
    /// </summary>
    private static readonly Lazy<PetCatalog> catalog = new(() =>
        JsonSerializer.Deserialize<PetCatalog>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CombatData", "pet-catalog.json")))
        ?? throw new InvalidDataException("Catalogue de familiers indisponible."));
    internal static PetCatalog Catalog => catalog.Value;
    /// <summary>
    /// Any code not listed, including null, is shown as "Autres".
    /// </summary>
    internal static string Family(string value) => value switch
    {
        "feral" => "Sauvages",
        "nature" => "Naturels",
        "intellect" => "Intelligents",
        "special" => "Spéciaux",
        "trans" => "Transformations",
        _ => "Autres"
    };
    /// <summary>
    /// Returns 0 for an owned pet and null when either count is unknown; otherwise it returns the
    /// remainder, floored at zero. For example, 5 required with 3 held gives 2, and 7 held gives 0.
    /// </summary>
    internal static int? Missing(CollectionPet pet, PetProgress state) =>
        state.Owned ? 0 : state.Souls is { } souls && pet.RequiredSouls is { } required ? Math.Max(0, required - souls) : null;
    /// <summary>
    /// The search text is trimmed and matched ignoring case. The family argument is compared with
    /// the translated label, not the raw code. Hiding completed pets is skipped under the
    /// "Terminés" filter, which would otherwise always come back empty.
    /// </summary>
    internal static CollectionPet[] Filter(IEnumerable<CollectionPet> pets, MeterPreferences preferences, string search, string family, string filter) =>
        pets.Where(p => string.IsNullOrWhiteSpace(search) || p.Name.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .Where(p => family == "Toutes les familles" || Family(p.Family) == family)
            .Where(p => !preferences.HideCompletedPets || !State(preferences, p.Id).Completed || filter == "Terminés")
            .Where(p => filter switch
            {
                "Terminés" => State(preferences, p.Id).Completed,
                "Manquants" => !State(preferences, p.Id).Owned,
                "Favoris" => State(preferences, p.Id).Favorite,
                "Possédés" => State(preferences, p.Id).Owned,
                _ => true
            })
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    /// <summary>
    /// A pet with no stored entry gets a fresh default PetProgress, which is not added to the
    /// preferences.
    /// </summary>
    internal static PetProgress State(MeterPreferences preferences, string id) =>
        preferences.PetCollection.GetValueOrDefault(id) ?? new PetProgress();
    /// <summary>
    /// Returns null when no usable game data exists for the pet, but manual mode always returns a
    /// value.
    /// </summary>
    internal static PetProgress? FarmState(MeterPreferences settings, string id)
    {
        if (!settings.GamePetCaptureActive || (!settings.GamePetWaiting && !settings.GamePetPartial)) return State(settings, id);
        if (!settings.GamePetPartial && settings.GamePetWaiting && settings.PetProfile == "Jeu · En attente")
            return settings.SessionPetCollection.GetValueOrDefault(id);
        // A stored profile is used only if its stamp's name and server produce the same key as the
        // profile name.
        if (!settings.GamePetCollections.TryGetValue(settings.PetProfile, out var stamp) ||
            LivePetTracker.Key(stamp.Name, stamp.Server) != settings.PetProfile) return null;
        return settings.PetProfiles.GetValueOrDefault(settings.PetProfile)?.GetValueOrDefault(id);
    }
    /// <summary>
    /// An unknown state (null) does not count as needing farming.
    /// </summary>
    internal static bool FarmNeeded(MeterPreferences settings, string id) =>
        FarmState(settings, id) is { Completed: false };
    /// <summary>
    /// Unlike FarmNeeded, this treats an unknown state as eligible, so only confirmed completion
    /// excludes a pet.
    /// </summary>
    internal static bool MapEligible(MeterPreferences settings, string id) =>
        FarmState(settings, id)?.Completed != true;
    /// <summary>
    /// Calling this forces the catalogue to load, and it scans every pet through FarmState.
    /// </summary>
    internal static bool FarmCollectionWaiting(MeterPreferences settings) => settings.GamePetCaptureActive &&
        (settings.GamePetWaiting || settings.GamePetPartial) && !Catalog.Items.Any(p => FarmState(settings, p.Id) != null);
    internal static string Observation(MeterPreferences settings)
    {
        // These checks run from most to least specific, so the waiting and estimate messages take
        // priority over the generic partial-capture message.
        if (settings.GamePetCaptureActive && !settings.GamePetPartial && settings.GamePetWaiting && settings.PetProfile == "Jeu · En attente") return "Collection reçue · identification du personnage en attente";
        if (settings.GamePetCaptureActive && settings.GamePetPartial && settings.GamePetEstimateProfile.Length > 0 &&
            settings.GamePetCollections.TryGetValue(settings.GamePetEstimateProfile, out var estimateStamp))
            return $"Décompte estimé · {estimateStamp.Name} · personnage à confirmer · dernier total + gains captés";
        if (settings.GamePetCaptureActive && settings.GamePetPartial && settings.SessionPetCollection.Values.Any(p => p.Estimated))
            return "Décompte estimé · dernier total connu + gains captés · lecture complète en attente";
        if (settings.GamePetCaptureActive && settings.GamePetPartial) return "Gains suivis pendant cette capture · total initial non reçu";
        if (settings.GamePetCollections.GetValueOrDefault(settings.PetProfile) is not { } stamp)
            return settings.GamePetCaptureActive
                ? "Pour actualiser les âmes, ouvre la collection de familiers dans AION. Aucune reconnexion nécessaire."
                : "Collection renseignée manuellement.";
        var server = stamp.Name + " · " + LiveServerCatalog.Name(stamp.Server);
        // The clamp keeps the value inside the range FromUnixTimeMilliseconds accepts, so a
        // corrupt stamp cannot throw.
        var updated = DateTimeOffset.FromUnixTimeMilliseconds(Math.Clamp(stamp.UpdatedAt, 0, 253402300799999)).LocalDateTime.ToString("HH:mm:ss");
        var reading = settings.GamePetWaiting || !settings.GamePetCaptureActive
            ? "dernière lecture du jeu"
            : "collection lue en jeu";
        return settings.GamePetWaiting && settings.GamePetCaptureActive
            ? server + " · dernière lecture conservée. Ouvre la collection de familiers dans AION pour actualiser les âmes."
            : server + " · " + reading + " à " + updated;
    }
    internal static string ProgressText(CollectionPet pet, PetProgress state, MeterPreferences settings)
    {
        // The estimated and session-only states are reported before any profile checks.
        if (state.Estimated)
            return $"~{state.Souls} âme(s) · niveau {(state.Owned ? state.Level : 0)}/3 estimé · +{state.SessionSouls ?? 0} captées · à confirmer par le jeu";
        if (state.SessionSouls is { } sessionOnly)
            return $"+{sessionOnly} âme(s) captée(s) · total initial non reçu";
        var hasGameProfile = settings.GamePetCollections.ContainsKey(settings.PetProfile);
        var waitingForGame = settings.GamePetCaptureActive && !settings.GamePetPartial && settings.GamePetWaiting &&
            settings.PetProfile == "Jeu · En attente";
        // This is the manual mode: no game profile exists and none is awaited.
        if (!hasGameProfile && !waitingForGame) return state.Owned
            ? $"Niveau {state.Level}/3 · âmes du prochain niveau inconnues"
            : Missing(pet, state) is { } manual ? $"{manual} âme(s) restante(s) · quantité saisie" : "Quantité d’âmes non lue";
        if (state.Completed) return "Niveau 3/3 · terminé";
        // For an owned pet, the next threshold is known only for non-special pets whose first step
        // is 5 souls: 25 at level 1, otherwise 75. For example, an owned pet at level 1 with 10
        // souls shows 15 for the next level.
        var next = state.Owned
            ? pet.Family != "special" && pet.RequiredSouls == 5 ? (state.Level == 1 ? 25 : 75) : null
            : pet.RequiredSouls;
        return $"Niveau {(state.Owned ? state.Level : 0)}/3 · {state.Souls} âme(s)" +
            (next is { } required ? $" · {Math.Max(0, required - (state.Souls ?? 0))} pour le prochain niveau" : " · seuil suivant inconnu") +
            " · lecture du jeu";
    }
    /// <summary>
    /// Blank input succeeds with a null amount, which clears the count. Non-numeric input or values
    /// outside 0 to 999,999 fail, leaving the amount null.
    /// </summary>
    internal static bool Souls(string text, out int? amount)
    {
        amount = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!int.TryParse(text, out var value) || value is < 0 or > 999_999) return false;
        amount = value;
        return true;
    }
}
/// <summary>
/// Radar records: links from a pet to a monster and soul item, candidate positions with a
/// timestamp, and hit-point readings per NPC code.
/// </summary>
internal sealed record PetRadarLink(string PetId, int NpcCode, string Monster, string SoulItemId);
internal sealed record PetRadarCatalog(string CheckedAt, string Source, PetRadarLink[] Items);
internal sealed record RadarCandidate(int Id, double X, double Y, double Z, long At, string Source = "unknown");
internal sealed record RadarVital(long Hp, long At, int NpcCode);
