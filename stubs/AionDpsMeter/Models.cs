// Stands in for the missing AionDpsMeter library: the class, entity and per-player combat models.
namespace AionDpsMeter.Core.Models
{
    public sealed record CharacterClass(int Id, string Name);

    public sealed record SkillInfo(string Name);

    public class GameEntity
    {
        public int Id { get; set; }
        public bool IsBoss { get; set; }
        public bool IsDummy { get; set; }
    }

    public sealed class PlayerEntity : GameEntity
    {
        public string Name { get; set; } = "";
        public bool IsUser { get; set; }
        public bool IsIdentified { get; set; }
        public int CharacterLevel { get; set; }
        public CharacterClass? CharacterClass { get; set; }
        public int ServerId { get; set; }
    }
}

namespace AionDpsMeter.Services.Models
{
    using AionDpsMeter.Core.Models;

    public sealed class PlayerStats : HitCounts
    {
        public long PlayerId { get; set; }
        public string PlayerName { get; set; } = "";
        public bool IsUser { get; set; }
        public bool IsIdentified { get; set; }
        public int ClassId { get; set; }
        public string ClassName { get; set; } = "";
        public long? ObservedHealing { get; set; }
        public long TotalDamage { get; set; }
        public int CombatPower { get; set; }
        public uint? GearScore { get; set; }
        public int PlayerDeaths { get; set; }
        public bool DeathsObserved { get; set; }
        public DateTime FirstHit { get; set; }
        public DateTime LastHit { get; set; }
        /// <summary>First to last hit of this player; zero when the hits are out of order.</summary>
        public TimeSpan CombatDuration => LastHit > FirstHit ? LastHit - FirstHit : TimeSpan.Zero;
    }

    public sealed class SkillStats : HitCounts
    {
        public long SkillId { get; set; }
        public string? SkillIcon { get; set; }
        public string SkillName { get; set; } = "";
        public long TotalDamage { get; set; }
        /// <summary>long.MaxValue while no hit is recorded.</summary>
        public long MinHit { get; set; } = long.MaxValue;
        public long MaxHit { get; set; }
        public bool IsDot { get; set; }
        public bool[] SpecializationFlags { get; set; } = [];
        public double BackAttackRate => Rate(BackAttacks);
        public double FrontAttackRate => Rate(FrontAttacks);
        public double PerfectRate => Rate(PerfectHits);
        public double DoubleDamageRate => Rate(DoubleDamageHits);
        public double ParryRate => Rate(ParryHits);
        public double AverageDamage => HitCount > 0 ? (double)TotalDamage / HitCount : 0;
    }

    /// <summary>One recorded hit of a player.</summary>
    public sealed class CombatHit
    {
        public DateTime DateTime { get; set; }
        public bool IsCritical { get; set; }
        public long Damage { get; set; }
        public SkillInfo Skill { get; set; } = new("");
        public GameEntity TargetEntity { get; set; } = new();
    }

    /// <summary>The hit counters that a player and a skill both keep.</summary>
    public abstract class HitCounts
    {
        public int HitCount { get; set; }
        public int CriticalHits { get; set; }
        public int BackAttacks { get; set; }
        public int FrontAttacks { get; set; }
        public int PerfectHits { get; set; }
        public int DoubleDamageHits { get; set; }
        public int ParryHits { get; set; }
        public double CriticalRate => Rate(CriticalHits);
        /// <summary>Percent 0–100 of the hits; 0 without hits.</summary>
        protected double Rate(int count) => HitCount > 0 ? count * 100.0 / HitCount : 0;
    }
}
