/*
 * Checks that a deserialized combat snapshot is internally consistent before it is used. The
 * public entry point walks the whole tree, from the combat to its participants, their skills,
 * targets, effects and cooldowns, and the events at combat and skill level. It throws one
 * InvalidDataException for any failure, without saying which rule failed. Each private predicate
 * returns false on a null item, so a null anywhere in a collection rejects the whole file.
 */
using System;
using System.IO;
using System.Linq;
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Storage;

internal static class CombatValidation
{
    public static void RequireValid(CombatSnapshot combat)
    {
        // The conditions short-circuit in order, so the null checks protect the collection scans
        // that follow them.
        if (combat is null ||
            combat.Id == Guid.Empty ||
            combat.Participants is null ||
            combat.Events is null ||
            combat.Title is null ||
            !FiniteNonnegative(combat.DurationSeconds) ||
            combat.Participants.Any(p => !ValidParticipant(p)) ||
            combat.Events.Any(e => !ValidEvent(e)))
            throw new InvalidDataException("Le fichier ne contient pas un combat valide.");
    }

    /// <summary>
    /// When HasTargetSkillData is set, Damage must equal the per-target skill total. The sum is
    /// taken in decimal and capped at long.MaxValue, so a huge total cannot overflow. It must then
    /// match a capped Damage value.
    /// </summary>
    private static bool ValidParticipant(ParticipantSnapshot p) =>
        p is not null && p.Id > 0 && p.Name is not null && p.ClassName is not null &&
        p.Damage >= 0 && p.Healing >= 0 && p.DamageTaken >= 0 && p.HealingReceived >= 0 &&
        p.Absorbed >= 0 && p.AbsorptionReceived >= 0 && p.Deaths >= 0 && p.Interrupts >= 0 &&
        FiniteNonnegative(p.ActiveSeconds) && FiniteNonnegative(p.PeakDps) &&
        ValidCount(p.CriticalHits, p.CriticalEligibleHits) &&
        ValidCount(p.BackAttacks, p.BackAttackEligibleHits) &&
        ValidCount(p.PerfectHits, p.PerfectEligibleHits) &&
        ValidHp(p.CurrentHp, p.MaxHp) &&
        p.Skills is not null && p.Targets is not null && p.Effects is not null && p.Cooldowns is not null && p.TargetSkills is not null &&
        p.TargetSkills.All(ValidTargetSkill) &&
        (!p.HasTargetSkillData || p.Damage == Math.Min(long.MaxValue, p.TargetSkills.Sum(s => (decimal)s.Damage))) &&
        p.Skills.All(ValidSkill) && p.Targets.All(ValidTarget) && p.Effects.All(ValidEffect) && p.Cooldowns.All(ValidCooldown);

    /// <summary>
    /// Damage must equal DirectDamage plus PeriodicDamage, capped the same way. For example,
    /// long.MaxValue plus 5 gives a decimal above the cap, so Damage must be exactly long.MaxValue.
    /// No eligible-hit count may exceed Hits.
    /// </summary>
    private static bool ValidTargetSkill(TargetSkillSnapshot s) =>
        s is not null && s.TargetId >= 0 && s.Name is not null && s.TargetName is not null &&
        s.Damage >= 0 && s.DirectDamage >= 0 && s.PeriodicDamage >= 0 &&
        s.Damage == Math.Min(long.MaxValue, (decimal)s.DirectDamage + s.PeriodicDamage) &&
        s.TargetedCasts >= 0 && s.Hits >= 0 &&
        ValidCount(s.CriticalHits, s.CriticalEligibleHits) &&
        s.CriticalEligibleHits <= s.Hits &&
        ValidCount(s.BackAttacks, s.BackAttackEligibleHits) &&
        s.BackAttackEligibleHits <= s.Hits &&
        ValidCount(s.PerfectHits, s.PerfectEligibleHits) &&
        s.PerfectEligibleHits <= s.Hits &&
        (s.Minimum is null || s.Minimum >= 0) && (s.Maximum is null || s.Maximum >= 0) &&
        (s.Minimum is null || s.Maximum is null || s.Minimum <= s.Maximum);

    /// <summary>
    /// Skill events go through the same event rules as combat-level events.
    /// </summary>
    private static bool ValidSkill(SkillSnapshot s) =>
        s is not null && s.Name is not null && s.Damage >= 0 && s.Healing >= 0 &&
        s.DirectDamage >= 0 && s.PeriodicDamage >= 0 && s.Casts >= 0 && s.Hits >= 0 &&
        ValidCount(s.CriticalHits, s.CriticalEligibleHits) &&
        s.CriticalEligibleHits <= s.Hits &&
        (s.Minimum is null || s.Minimum >= 0) && (s.Maximum is null || s.Maximum >= 0) &&
        (s.Minimum is null || s.Maximum is null || s.Minimum <= s.Maximum) &&
        s.Events is not null && s.Events.All(ValidEvent);

    private static bool ValidTarget(TargetSnapshot t) =>
        t is not null && t.Id >= 0 && t.Name is not null && t.Damage >= 0 && t.Healing >= 0;

    /// <summary>
    /// The upper bound accepts percentages just over 100, such as 100.0000005, but rejects
    /// 100.00001.
    /// </summary>
    private static bool ValidEffect(EffectSnapshot e) =>
        e is not null && e.Name is not null && e.Applications >= 0 && e.SourceId >= 0 &&
        FiniteNonnegative(e.UptimeSeconds) && FiniteNonnegative(e.UptimePercent) && e.UptimePercent <= 100.000001;

    private static bool ValidCooldown(CooldownSnapshot c) =>
        c is not null && c.Name is not null && FiniteNonnegative(c.RemainingSeconds);

    private static bool ValidEvent(CombatEvent e)
    {
        // Enum.IsDefined rejects numeric kinds that have no named member, a default Timestamp is
        // treated as missing, and HitCount must be at least 1.
        return e is not null && Enum.IsDefined(e.Kind) && e.Timestamp != default &&
            e.ActorId >= 0 && e.TargetId >= 0 && e.OwnerId >= 0 && e.Amount >= 0 &&
            e.HitCount > 0 && ValidHp(e.CurrentHp, e.MaxHp) &&
            (e.Duration is null || e.Duration >= TimeSpan.Zero) &&
            (e.CooldownRemaining is null || e.CooldownRemaining >= TimeSpan.Zero);
    }

    /// <summary>
    /// Each bound applies only when that value is present, so a current value without a maximum
    /// passes if it is nonnegative.
    /// </summary>
    private static bool ValidHp(long? current, long? maximum) =>
        (current is null || current >= 0) &&
        (maximum is null || maximum >= 0) &&
        (current is null || maximum is null || current <= maximum);

    /// <summary>
    /// Because eligible must be at least successful, eligible is nonnegative too: (3, 5) passes and
    /// (5, 3) fails.
    /// </summary>
    private static bool ValidCount(int successful, int eligible) =>
        successful >= 0 && eligible >= successful;

    /// <summary>
    /// NaN and both infinities fail the IsFinite check.
    /// </summary>
    private static bool FiniteNonnegative(double value) => double.IsFinite(value) && value >= 0;
}
