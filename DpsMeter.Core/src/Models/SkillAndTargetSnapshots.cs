/*
 * Immutable records carry combat totals per skill, per skill on one target, and per target, with
 * per-hit averages computed on read.
 */
using System.Collections.Generic;

namespace DpsMeter.Core.Models
{
    /// <summary>
    /// Average adds Damage and Healing as decimal so two large longs cannot overflow before
    /// dividing; Damage 300, Healing 100 and Hits 4 give 100.
    /// </summary>
    public sealed record SkillSnapshot(
        uint Id,
        string Name,
        long Damage,
        long Healing,
        long DirectDamage,
        long PeriodicDamage,
        int Casts,
        int Hits,
        int CriticalHits,
        int CriticalEligibleHits,
        long? Minimum,
        long? Maximum,
        IReadOnlyList<CombatEvent> Events)
    {
        // Moyenne combinée dégâts + soins.
        public double Average => Hits > 0 ? (double)((decimal)Damage + Healing) / Hits : 0;
    }

    public sealed record TargetSkillSnapshot(
        int TargetId,
        uint SkillId,
        string Name,
        long Damage,
        long DirectDamage,
        long PeriodicDamage,
        int TargetedCasts,
        int Hits,
        int CriticalHits,
        int CriticalEligibleHits,
        int BackAttacks,
        int BackAttackEligibleHits,
        int PerfectHits,
        int PerfectEligibleHits,
        long? Minimum,
        long? Maximum)
    {
        /// <summary>
        /// Counts damage only and returns 0 when Hits is 0.
        /// </summary>
        public double Average => Hits > 0 ? (double)Damage / Hits : 0;
        /// <summary>
        /// Unless an initializer sets it, TargetId 7 yields "Cible #7".
        /// </summary>
        public string TargetName { get; init; } = $"Cible #{TargetId}";
    }

    public sealed record TargetSnapshot(
        int Id,
        string Name,
        long Damage,
        long Healing)
    {
        /// <summary>
        /// Stays null unless set by an initializer.
        /// </summary>
        public long? CurrentHp { get; init; }
        public long? MaxHp { get; init; }
        public bool IsBoss { get; init; }
    }
}
