/*
 * Mirrors live in-game pet snapshots into meter preferences. A snapshot either identifies an
 * account, in which case its full inventory is stored under a hashed profile key, or it only
 * carries pending soul gains, in which case soul progress is estimated from those gains.
 * LivePetTracker.Apply is the entry point, and it remembers the last applied session, revision and
 * preferences object so that a repeated identical snapshot is skipped. For partial snapshots,
 * PetSoulEstimate.Apply advances a per-profile estimate seeded from the stored inventory. Preview
 * runs the same steps on a throwaway copy, so the stored estimate is not touched.
 */
using System.Security.Cryptography;
using System.Text;

namespace Obronex.Meter;

internal sealed class LivePetTracker
{
    /// <summary>
    /// These fields record the session, revision and preferences instance that were last applied;
    /// together with active they let Apply report that nothing changed.
    /// </summary>
    Guid session;
    long revision = -1;
    bool active;
    MeterPreferences? appliedPreferences;

    /// <summary>
    /// Before hashing, the name is normalized to form C so that composed and decomposed spellings
    /// give the same key. The SHA-256 hash of "server:name" is then cut to its first 24 hex
    /// characters behind a fixed prefix, and Known rehashes stored stamps against this.
    /// </summary>
    internal static string Key(string name, int server)
    {
        string value = server.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + name.Normalize(NormalizationForm.FormC);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return "Jeu · " + Convert.ToHexString(hash)[..24];
    }

    /// <summary>
    /// Returns true when preferences were modified and false when the call changed nothing.
    /// </summary>
    internal bool Apply(MeterPreferences preferences, LivePetCollection? snapshot)
    {
        if (snapshot is null)
        {
            // A null snapshot means the game has closed; only the first one after an active
            // snapshot clears state.
            if (!active) return false;
            active = false;
            preferences.GamePetCaptureActive = false;
            // Fermeture du jeu: jamais de faux souvenir estimé.
            preferences.GamePetWaiting = false;
            preferences.GamePetPartial = false;
            preferences.SessionPetCollection.Clear();
            preferences.GamePetEstimateProfile = "";
            return true;
        }
        // A different preferences instance forces the snapshot to be applied again, even if its
        // session and revision are unchanged.
        if (active && session == snapshot.Session && revision == snapshot.Revision
            && ReferenceEquals(preferences, appliedPreferences)) return false;
        appliedPreferences = preferences;
        active = true;
        session = snapshot.Session; revision = snapshot.Revision;
        preferences.GamePetCaptureActive = true;
        preferences.GamePetPartial = !snapshot.Complete;
        preferences.GamePetEstimateProfile = "";
        if (!snapshot.Complete)
        {
            // La vue complète n'a pas encore été reçue: seules les pastilles de gain sont connues.
            preferences.GamePetWaiting = true;
            // Only catalog pets with a pending gain are listed, and Souls is left null so their
            // totals read as unknown.
            preferences.SessionPetCollection = PetCollection.Catalog.Items
                .Where(p => snapshot.PendingGains.ContainsKey(p.Id))
                .ToDictionary(p => p.Id, p => new PetProgress { SessionSouls = snapshot.PendingGains[p.Id], Souls = null });
        }
        // A blank name or a server outside 1000–2999 is treated as unidentified; for example,
        // server 999 takes this branch.
        if (string.IsNullOrWhiteSpace(snapshot.Name) || snapshot.Server is < 1000 or >= 3000)
        {
            // La pastille de gains ne porte pas le nom de compte.
            string? estimateProfile = null;
            if (!snapshot.Complete)
            {
                // The current profile is used if it is Known. Otherwise the last game profile is
                // used if it is set, but only when it is Known, with no further fallback. Failing
                // both, a profile is chosen only when exactly one known collection exists; Take(2)
                // is enough to tell one from many.
                if (Known(preferences.PetProfile)) estimateProfile = preferences.PetProfile;
                else if (!string.IsNullOrEmpty(preferences.LastGamePetProfile))
                {
                    if (Known(preferences.LastGamePetProfile)) estimateProfile = preferences.LastGamePetProfile;
                }
                else
                {
                    string[] known = preferences.GamePetCollections.Keys.Where(Known).Take(2).ToArray();
                    if (known.Length == 1) estimateProfile = known[0];
                }
            }
            preferences.GamePetWaiting = true;
            preferences.PetProfile = "Jeu · En attente";
            if (snapshot.Complete)
            {
                // A complete but unnamed snapshot fills the session view from the snapshot itself,
                // and nothing is stored because there is no key.
                preferences.SessionPetCollection = PetCollection.Catalog.Items.ToDictionary(
                    p => p.Id, p =>
                    {
                        LivePetEntry? source = snapshot.Pets.GetValueOrDefault(p.Id);
                        return new PetProgress { Owned = source?.Level > 0, Level = Math.Max(1, source?.Level ?? 0), Souls = source?.Souls ?? 0 };
                    });
            }
            else if (estimateProfile is not null)
            {
                // Preview is used so that no estimate is persisted under a guessed profile.
                Dictionary<string, PetProgress> estimated = PetSoulEstimate.Preview(preferences, estimateProfile, snapshot);
                if (estimated.Count > 0)
                {
                    preferences.SessionPetCollection = estimated;
                    preferences.GamePetEstimateProfile = estimateProfile;
                }
            }
            return true;
        }
        string key = Key(snapshot.Name, snapshot.Server);
        preferences.PetProfile = key;
        preferences.LastGamePetProfile = key;
        // Le même compte change souvent de serveur. Le précédent nom+serveur correspond
        // à une fiche différente; il ne doit pas peupler l'onglet Âmes ou le radar.
        preferences.GamePetWaiting = !snapshot.Complete;
        preferences.GamePetCharacter = $"{snapshot.Name} · {LiveServerCatalog.Name(snapshot.Server)}";
        if (!snapshot.Complete)
        {
            // Unlike Preview, this call stores the updated estimate in preferences.PetEstimates.
            Dictionary<string, PetProgress> estimated = PetSoulEstimate.Apply(preferences, key, snapshot);
            if (estimated.Count > 0) preferences.SessionPetCollection = estimated;
            return true;
        }
        // A complete snapshot without a positive SnapshotAt leaves the stored inventory as it is.
        if (snapshot.SnapshotAt <= 0) return true;
        // A fresh full inventory supersedes any running estimate for this key.
        preferences.PetEstimates.Remove(key);
        Dictionary<string, PetProgress> previous = preferences.PetProfiles.GetValueOrDefault(key) ?? [];
        Dictionary<string, PetProgress> inventory = new();
        foreach (CollectionPet pet in PetCollection.Catalog.Items)
        {
            LivePetEntry? source = snapshot.Pets.GetValueOrDefault(pet.Id);
            // Level is floored at 1 even for unowned pets, and the Favorite flag is carried over
            // from the previous inventory.
            inventory[pet.Id] = new PetProgress
            {
                Owned = source?.Level > 0,
                Level = Math.Max(1, source?.Level ?? 0),
                Souls = source?.Souls ?? 0,
                Favorite = previous.GetValueOrDefault(pet.Id)?.Favorite == true
            };
        }
        preferences.PetProfiles[key] = inventory;
        // The stamp's UpdatedAt becomes the estimate baseline, so changing it makes
        // PetSoulEstimate.Apply reseed.
        preferences.GamePetCollections[key] = new(snapshot.Name, snapshot.Server, snapshot.SnapshotAt, snapshot.UpdatedAt);
        return true;

        // A profile is Known only if it has a stamp, rehashing the stamp's name and server
        // reproduces the key, and an inventory exists for it.
        bool Known(string profile) =>
            preferences.GamePetCollections.TryGetValue(profile, out GamePetCollectionStamp? stamp)
            && Key(stamp.Name, stamp.Server) == profile
            && preferences.PetProfiles.ContainsKey(profile);
    }
}

/// <summary>
/// Holds the baseline stamp time, the session last seen, the gains already counted in that session,
/// and the projected pet progress.
/// </summary>
public sealed class PetSoulEstimate
{
    public Guid Session { get; set; }
    public long BaselineAt { get; set; }
    public Dictionary<string, int> Gains { get; set; } = new();
    public Dictionary<string, PetProgress> Pets { get; set; } = new();

    internal static Dictionary<string, PetProgress> Preview(MeterPreferences settings, string key, LivePetCollection snapshot)
    {
        if (!settings.GamePetCollections.TryGetValue(key, out GamePetCollectionStamp? stamp)
            || !settings.PetProfiles.TryGetValue(key, out Dictionary<string, PetProgress>? inventory))
            return [];
        // The copy holds only this key's stamp and inventory, and the existing estimate is cloned,
        // so Apply mutates the clone rather than the stored one.
        MeterPreferences copy = new();
        copy.GamePetCollections[key] = stamp;
        copy.PetProfiles[key] = inventory;
        if (settings.PetEstimates.TryGetValue(key, out PetSoulEstimate? existing))
        {
            copy.PetEstimates[key] = new()
            {
                BaselineAt = existing.BaselineAt,
                Session = existing.Session,
                Gains = new(existing.Gains),
                Pets = existing.Pets.ToDictionary(p => p.Key, p => RadarProgress.Copy(p.Value))
            };
        }
        return Apply(copy, key, snapshot);
    }

    internal static Dictionary<string, PetProgress> Apply(
        MeterPreferences settings, string key, LivePetCollection snapshot)
    {
        if (!settings.GamePetCollections.TryGetValue(key, out GamePetCollectionStamp? stamp)
            || !settings.PetProfiles.TryGetValue(key, out Dictionary<string, PetProgress>? inventory))
            return [];
        // The estimate is reseeded from the inventory when it is missing or was built against an
        // older UpdatedAt.
        if (!settings.PetEstimates.TryGetValue(key, out PetSoulEstimate? estimate)
            || estimate.BaselineAt != stamp.UpdatedAt)
        {
            estimate = new PetSoulEstimate
            {
                BaselineAt = stamp.UpdatedAt,
                Pets = inventory.ToDictionary(p => p.Key, p => RadarProgress.Copy(p.Value))
            };
            settings.PetEstimates[key] = estimate;
        }

        bool continuing = estimate.Session == snapshot.Session;
        Dictionary<string, CollectionPet> definitions = PetCollection.Catalog.Items.ToDictionary(p => p.Id);
        foreach ((string id, int gain) in snapshot.PendingGains)
        {
            if (!estimate.Pets.TryGetValue(id, out PetProgress? current) || current.Souls is null
                || !definitions.TryGetValue(id, out CollectionPet? definition)) continue;
            // Within the same session, gains already counted are subtracted. For example, if 30
            // was counted before and 50 is reported now, net is 20; in a new session the full 50
            // is applied. Max(0, …) ignores decreases.
            int net = Math.Max(0, gain - (continuing ? estimate.Gains.GetValueOrDefault(id) : 0));
            // Soul totals are capped at 999,999.
            current.Souls = Math.Min(999_999, current.Souls.Value + net);
            // Each tier whose positive cost is covered is paid for, starting with ownership at
            // level 1. For example, 120 souls against a tier costing 100 leaves 20 souls and one
            // level more; a zero cost ends the loop.
            while (!current.Completed
                   && PetRadarListView.NextTier(definition, current) is { } needed and > 0
                   && current.Souls >= needed)
            {
                current.Souls = current.Souls.Value - needed;
                if (!current.Owned) { current.Owned = true; current.Level = 1; }
                else current.Level++;
            }
            // Completed pets keep no leftover souls.
            if (current.Completed) current.Souls = 0;
        }
        // The session and gains are recorded so that the next call can compute deltas.
        estimate.Session = snapshot.Session;
        estimate.Gains = snapshot.PendingGains.ToDictionary(p => p.Key, p => p.Value);
        // Copies are returned, flagged as estimated and carrying this session's gains, so that
        // display code cannot alter the stored estimate.
        return estimate.Pets.ToDictionary(p => p.Key, p =>
        {
            PetProgress shown = RadarProgress.Copy(p.Value);
            shown.Estimated = true;
            shown.SessionSouls = snapshot.PendingGains.GetValueOrDefault(p.Key);
            return shown;
        });
    }
}
