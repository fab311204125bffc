/*
 * Carries a character profile read from the public site and merges it into a saved character, once
 * name, class and server are confirmed to match.
 */
using System;
using System.IO;

namespace Obronex.Meter;

internal sealed record PublicCharacterSnapshot(
    string Name, string ClassId, int Level, int Server, double? GearScore,
    int? Power, SiteCharacterItem[] Equipment, SiteCharacterSkill[] Skills,
    SiteCharacterExtra? Pet, SiteCharacterExtra? Wings, SiteCharacterExtra[] Titles,
    string? Portrait, string? Daevanion, string Revision, DateTimeOffset ReadAt)
{
    internal SiteCharacter Apply(SiteCharacter saved)
    {
        // Any mismatch throws instead of returning, so a profile for a different character never
        // overwrites the saved one.
        if (!PublicCharacterReader.SameName(Name, saved.Name)
            || ClassId != LiveIdentityResolver.ClassLabel(saved.ClassLabel)
            || Server != PublicCharacterReader.Server(saved.Server))
            throw new InvalidDataException("Ce profil ne correspond pas au personnage sélectionné.");
        // A null Portrait keeps the saved value, while a null Daevanion becomes "—".
        return saved with
        {
            Level = Level, GearScore = GearScore, Equipment = Equipment, Skills = Skills,
            Pet = Pet, Wings = Wings, Titles = Titles, Portrait = Portrait ?? saved.Portrait,
            Revision = Revision, Incomplete = false, GearScoreSource = "NCsoft",
            CombatPower = Power, DataSource = "NCsoft", ObservedAt = ReadAt,
            DaevanionSummary = Daevanion ?? "—"
        };
    }
}
