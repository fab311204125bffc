using AionDpsMeter.Services.Services.Session;

namespace Obronex.Meter;

/// <summary>
/// The public-site profile (gear score, combat power) of the live character, merged into the live
/// fight where the game stream gave none.
/// </summary>
internal static class PersonalCombatMetadata
{
    /// <summary>A profile read longer ago than this no longer stands for the character's gear.</summary>
    internal static readonly TimeSpan MaximumAge = TimeSpan.FromDays(1);

    /// <summary>Same name, class and server: the test that PublicCharacterSnapshot.Apply makes on Descriptor.</summary>
    internal static bool Matches(LiveCharacterIdentity? identity, PublicCharacterSnapshot? meta) =>
        identity is not null && meta is not null && identity.Server > 0
        && PublicCharacterReader.SameName(meta.Name, identity.Character)
        && meta.ClassId == identity.ClassId && meta.Server == identity.Server;

    /// <summary>The live character as the public site looks it up: name, class, level and server name.</summary>
    internal static SiteCharacter Descriptor(LiveCharacterIdentity identity) =>
        new(LiveIdentityResolver.Key(identity), identity.Character, identity.ClassId, identity.Level > 0 ? identity.Level : null, null,
            "", "", 0, "", true, [], [], new("", null, 0, 0), new("", null, 0, 0), [], LiveServerCatalog.Name(identity.Server));

    /// <summary>
    /// Fills the user's missing gear score and combat power from a matching, fresh profile.
    /// Returns whether the live fight changed.
    /// </summary>
    internal static bool Apply(HistorySessionSnapshot? live, LiveCharacterIdentity? identity, PublicCharacterSnapshot? meta, DateTimeOffset now)
    {
        if (live is null || !Matches(identity, meta) || meta!.ReadAt > now || now - meta.ReadAt > MaximumAge) return false;
        var changed = false;
        foreach (var player in live.PlayerStats.Where(p => p.IsUser && PublicCharacterReader.SameName(p.PlayerName, meta.Name)))
        {
            if (player.GearScore is not > 0 && meta.GearScore is > 0 and <= uint.MaxValue)
            {
                player.GearScore = (uint)Math.Round(meta.GearScore.Value);
                changed = true;
            }
            if (player.CombatPower <= 0 && meta.Power is > 0)
            {
                player.CombatPower = meta.Power.Value;
                changed = true;
            }
        }
        return changed;
    }
}
