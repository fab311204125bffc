/*
 * Turns a recorded combat snapshot into ranked meter rows, per-player hit statistics, a JSON
 * export and a built-in demo session. `Players` first narrows the snapshot with
 * `TrainingPersonalScope.Filter` and then ranks players by damage. It divides by `Seconds`, which
 * never drops below 1. `Export` reuses `Players` and `ReportStatistics` for each row and adds a
 * per-skill breakdown, and `Json` serializes that object with indentation. `Demo` builds a fixed
 * 30-second, two-player snapshot that uses the same types.
 */
namespace Obronex.Meter;

public static class MeterMath
{
    /// <summary>
    /// At one million or more the value is shown in millions with up to two decimals, so 1,234,567
    /// becomes "1.23 M". Below that it is a whole number with group separators, using the current
    /// culture.
    /// </summary>
    public static string DpsLabel(double value) => value >= 1_000_000 ? $"{value/1_000_000:0.##} M" : value.ToString("N0");
    /// <summary>
    /// Flooring at one second keeps an empty or sub-second session from dividing by zero or
    /// inflating DPS, so a 0.4 s session counts as 1 s.
    /// </summary>
    public static double Seconds(AionDpsMeter.Services.Services.Session.HistorySessionSnapshot s) => Math.Max(1, s.Duration.TotalSeconds);
    public static List<MeterRow> Players(AionDpsMeter.Services.Services.Session.HistorySessionSnapshot s)
    {
        // The filtered snapshot is reassigned, so the total, the rows and `Seconds(s)` below all
        // use it.
        s = TrainingPersonalScope.Filter(s);
        // With the demo totals of 330000 and 220000, the total is 550000 and the shares are 60 %
        // and 40 %. A zero total gives every player a 0 share.
        var total = s.PlayerStats.Sum(x => x.TotalDamage);
        // `Dps` divides by the common session duration, while `PersonalDps` divides by the
        // player's own combat duration, floored at 1 s. Healing per second and deaths stay null
        // unless they were observed. A `CombatPower` of zero or less becomes null.
        return s.PlayerStats.OrderByDescending(p => p.TotalDamage).Select(p => new MeterRow(p.PlayerId,
            string.IsNullOrWhiteSpace(p.PlayerName) ? $"Joueur {p.PlayerId}" : p.PlayerName, p.ClassName, p.TotalDamage, p.TotalDamage / Seconds(s),
            total > 0 ? p.TotalDamage * 100.0 / total : 0, p.CriticalRate) { ObservedHealing = p.ObservedHealing, Hps = p.ObservedHealing is { } heal ? heal / Seconds(s) : null, Deaths = p.DeathsObserved ? p.PlayerDeaths : null, PersonalDps = p.TotalDamage / Math.Max(1, p.CombatDuration.TotalSeconds), IsUser = p.IsUser, ClassId = p.ClassId, GearScore = p.GearScore, CombatPower = p.CombatPower <= 0 ? null : p.CombatPower }).ToList();
    }
    public static object ReportStatistics(AionDpsMeter.Services.Services.Session.HistorySessionSnapshot snapshot, long id)
    {
        // `First` throws if the id has no entry in `PlayerStats`.
        var stats = snapshot.PlayerStats.First(x => x.PlayerId == id);
        // A player with no skill list gets an empty array, so the sums below become 0.
        var skills = snapshot.SkillStatsByPlayer.GetValueOrDefault(id) ?? Array.Empty<AionDpsMeter.Services.Models.SkillStats>();
        // When the player's own `HitCount` is 0, hits and crits are summed from the skill entries
        // instead. The positional counters always come from the player stats.
        return new { Hits = stats.HitCount > 0 ? stats.HitCount : skills.Sum(k => k.HitCount), CriticalHits = stats.HitCount > 0 ? stats.CriticalHits : skills.Sum(k => k.CriticalHits), stats.BackAttacks, stats.FrontAttacks, stats.PerfectHits, stats.DoubleDamageHits, stats.ParryHits };
    }
    /// <summary>
    /// `SELF_TRAINING` applies only when `TargetIsDummy` is true, so null counts as GROUP. The demo
    /// flag outranks the "[GFN" prefix check for `Source`. Per skill, the `long.MaxValue` sentinel
    /// and any max of zero or less become null. `Share` is relative to the player's damage, so the
    /// demo's 210000 of 330000 gives 63.6 %. `CombatPower` here is the raw value, not the row's
    /// null-mapped one.
    /// </summary>
    public static object Export(AionDpsMeter.Services.Services.Session.HistorySessionSnapshot s, string region, bool demo) => new { Schema = "obronex-combat-v1", Mode = s.TargetIsDummy == true ? "SELF_TRAINING" : "GROUP", Region = Regions.Normalize(region), Source = demo ? "DEMONSTRATION" : s.TargetName.StartsWith("[GFN") ? "GFN_OCR_ESTIMATE" : "CAPTURE_GLOBAL", IsOcrEstimate = s.TargetName.StartsWith("[GFN"), Scope = "GLOBAL",
        Target = FrenchTargetNames.Display(s.TargetName), Start = s.SessionStart, End = s.SessionEnd, DurationSeconds = Seconds(s), DpsFormula = "Total damage / common first-to-last-hit duration, minimum 1 second",
        Players = Players(s).Select(p => new { p.Name, p.Class, p.GearScore, CombatPower = s.PlayerStats.First(x => x.PlayerId == p.Id).CombatPower, p.Damage, p.Dps, p.PersonalDps, p.Share, p.Critical, p.Deaths, Statistics = ReportStatistics(s, p.Id), Skills = s.SkillStatsByPlayer.GetValueOrDefault(p.Id)?.Select(k => new { SkillId = k.SkillId, Name = FrenchSkillNames.Display(k.SkillId, k.SkillName, "Compétence non traduite"), k.SkillIcon, Damage = k.TotalDamage, Hits = k.HitCount, Crit = k.CriticalHits, CritRate = k.CriticalRate, BackAttacks = k.BackAttacks, BackAttackRate = k.BackAttackRate, FrontAttacks = k.FrontAttacks, FrontAttackRate = k.FrontAttackRate, PerfectHits = k.PerfectHits, PerfectRate = k.PerfectRate, DoubleDamageHits = k.DoubleDamageHits, DoubleDamageRate = k.DoubleDamageRate, ParryHits = k.ParryHits, ParryRate = k.ParryRate, Min = k.MinHit == long.MaxValue ? (long?)null : k.MinHit, Max = k.MaxHit <= 0 ? (long?)null : k.MaxHit, k.AverageDamage, Dps = k.TotalDamage / Seconds(s), Share = p.Damage > 0 ? k.TotalDamage * 100.0 / p.Damage : 0 }) }) };
    /// <summary>
    /// Produces indented JSON of the `Export` object.
    /// </summary>
    public static string Json(AionDpsMeter.Services.Services.Session.HistorySessionSnapshot s, string region, bool demo) => System.Text.Json.JsonSerializer.Serialize(Export(s, region, demo), new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    public static AionDpsMeter.Services.Services.Session.HistorySessionSnapshot Demo()
    {
        // The demo spans 30 s ending now, so player 1's 330000 damage gives 11000 DPS. Each
        // player's skill damages add up to that player's total.
        var start = DateTime.UtcNow.AddSeconds(-30); return new() { SessionId = Guid.NewGuid(), TargetId = 1, TargetName = "Mannequin — DÉMONSTRATION", SessionStart = start, SessionEnd = start.AddSeconds(30),
            PlayerStats = new[] { new AionDpsMeter.Services.Models.PlayerStats { PlayerId = 1, PlayerName = "Sorcier démo", ClassName = "Sorcier", FirstHit = start, LastHit = start.AddSeconds(30), TotalDamage = 330000, HitCount = 20, CriticalHits = 8 }, new AionDpsMeter.Services.Models.PlayerStats { PlayerId = 2, PlayerName = "Gladiateur démo", ClassName = "Gladiateur", FirstHit = start.AddSeconds(5), LastHit = start.AddSeconds(30), TotalDamage = 220000, HitCount = 25, CriticalHits = 5 } },
            SkillStatsByPlayer = new Dictionary<long, IReadOnlyCollection<AionDpsMeter.Services.Models.SkillStats>> {
                [1] = new[] { new AionDpsMeter.Services.Models.SkillStats { SkillId = 1, SkillName = "Sort A (exemple)", TotalDamage = 210000, HitCount = 12, CriticalHits = 5 }, new AionDpsMeter.Services.Models.SkillStats { SkillId = 2, SkillName = "Sort B (exemple)", TotalDamage = 120000, HitCount = 8, CriticalHits = 3 } },
                [2] = new[] { new AionDpsMeter.Services.Models.SkillStats { SkillId = 3, SkillName = "Attaque (exemple)", TotalDamage = 220000, HitCount = 25, CriticalHits = 5 } } } };
    }
}
