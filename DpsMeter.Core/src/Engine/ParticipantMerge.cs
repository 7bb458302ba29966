/*
 * Combines several participant snapshots into one snapshot reported under a single owner id. Merge
 * copies one participant as a template, then overwrites its totals with sums across all
 * participants. Skill, target and per-target-skill rows are grouped by their keys, merged and
 * re-sorted by amount. Long totals are summed through decimal and counts through long, so the
 * merged values cannot overflow during addition.
 */
namespace DpsMeter.Core.Engine;

using DpsMeter.Core.Models;

internal static class ParticipantMerge
{
    public static ParticipantSnapshot Merge(
        int ownerId,
        IEnumerable<ParticipantSnapshot> participants,
        double combatSeconds,
        int maximumEvents)
    {
        var all = participants.ToArray();
        // A single participant keeps its lists unchanged, so maximumEvents is not applied to it.
        // An empty sequence makes FirstOrDefault return null, and the fallback all[0] then throws.
        if (all.Length == 1) return all[0] with { Id = ownerId };
        // Fields that are not summed, such as names, come from the participant whose id equals the
        // owner id, or otherwise from the first participant.
        var template = all.FirstOrDefault(p => p.Id == ownerId) ?? all[0];
        // ActiveSeconds is capped at the combat length, so 40 and 30 seconds within a 60-second
        // fight give 60. Per-target-skill rows are kept only when every participant has them;
        // otherwise the list is empty and the flag is false. Orderings add damage and healing as
        // decimal so the sort key cannot overflow.
        return template with
        {
            Id = ownerId,
            Damage = Sum(all.Select(p => p.Damage)),
            Healing = Sum(all.Select(p => p.Healing)),
            DamageTaken = Sum(all.Select(p => p.DamageTaken)),
            HealingReceived = Sum(all.Select(p => p.HealingReceived)),
            Absorbed = Sum(all.Select(p => p.Absorbed)),
            AbsorptionReceived = Sum(all.Select(p => p.AbsorptionReceived)),
            Deaths = Count(all.Select(p => p.Deaths)),
            Interrupts = Count(all.Select(p => p.Interrupts)),
            ActiveSeconds = Math.Min(combatSeconds, all.Sum(p => p.ActiveSeconds)),
            PeakDps = all.Max(p => p.PeakDps),
            CriticalHits = Count(all.Select(p => p.CriticalHits)),
            CriticalEligibleHits = Count(all.Select(p => p.CriticalEligibleHits)),
            BackAttacks = Count(all.Select(p => p.BackAttacks)),
            BackAttackEligibleHits = Count(all.Select(p => p.BackAttackEligibleHits)),
            PerfectHits = Count(all.Select(p => p.PerfectHits)),
            PerfectEligibleHits = Count(all.Select(p => p.PerfectEligibleHits)),
            HasTargetSkillData = all.All(p => p.HasTargetSkillData),
            TargetSkills = all.All(p => p.HasTargetSkillData)
                ? all.SelectMany(p => p.TargetSkills)
                    .GroupBy(s => (s.TargetId, s.SkillId))
                    .Select(MergeTargetSkill)
                    .OrderByDescending(s => s.Damage)
                    .ThenBy(s => s.TargetId)
                    .ThenBy(s => s.SkillId)
                    .ToArray()
                : [],
            Skills = all.SelectMany(p => p.Skills)
                .GroupBy(s => s.Id)
                .Select(group => MergeSkill(group, maximumEvents))
                .OrderByDescending(s => (decimal)s.Damage + s.Healing)
                .ToArray(),
            Targets = all.SelectMany(p => p.Targets)
                .GroupBy(t => t.Id)
                .Select(g => new TargetSnapshot(g.Key, g.First().Name, Sum(g.Select(t => t.Damage)), Sum(g.Select(t => t.Healing))))
                .OrderByDescending(t => (decimal)t.Damage + t.Healing)
                .ToArray(),
            Effects = all.SelectMany(p => p.Effects).ToArray()
        };
    }
    /// <summary>
    /// Merges rows that share a target and skill. Minimum and Maximum consider only rows with hits.
    /// The result is null when no row has hits or when any row with hits lacks a value.
    /// </summary>
    private static TargetSkillSnapshot MergeTargetSkill(IEnumerable<TargetSkillSnapshot> skills)
    {
        var all = skills.ToArray();
        var observed = all.Where(s => s.Hits > 0).ToArray();
        var merged = all[0] with
        {
            Damage = Sum(all.Select(s => s.Damage)),
            DirectDamage = Sum(all.Select(s => s.DirectDamage)),
            PeriodicDamage = Sum(all.Select(s => s.PeriodicDamage)),
            TargetedCasts = Count(all.Select(s => s.TargetedCasts)),
            Hits = Count(all.Select(s => s.Hits)),
            CriticalHits = Count(all.Select(s => s.CriticalHits)),
            CriticalEligibleHits = Count(all.Select(s => s.CriticalEligibleHits)),
            BackAttacks = Count(all.Select(s => s.BackAttacks)),
            BackAttackEligibleHits = Count(all.Select(s => s.BackAttackEligibleHits)),
            PerfectHits = Count(all.Select(s => s.PerfectHits)),
            PerfectEligibleHits = Count(all.Select(s => s.PerfectEligibleHits))
        };
        return merged with
        {
            Minimum = observed.Length == 0 || observed.Any(s => s.Minimum is null) ? null : observed.Min(s => s.Minimum),
            Maximum = observed.Length == 0 || observed.Any(s => s.Maximum is null) ? null : observed.Max(s => s.Maximum)
        };
    }

    /// <summary>
    /// Unlike the target-skill merge, any null Minimum, even on a row with no hits, makes the
    /// merged Minimum null. When no row has hits, the merged Minimum is 0. Events are merged in
    /// timestamp order and only the latest maximumEvents are kept.
    /// </summary>
    private static SkillSnapshot MergeSkill(IEnumerable<SkillSnapshot> skills, int maximumEvents)
    {
        var all = skills.ToArray();
        var merged = all[0] with
        {
            Damage = Sum(all.Select(s => s.Damage)),
            Healing = Sum(all.Select(s => s.Healing)),
            DirectDamage = Sum(all.Select(s => s.DirectDamage)),
            PeriodicDamage = Sum(all.Select(s => s.PeriodicDamage)),
            Casts = Count(all.Select(s => s.Casts)),
            Hits = Count(all.Select(s => s.Hits)),
            CriticalHits = Count(all.Select(s => s.CriticalHits)),
            CriticalEligibleHits = Count(all.Select(s => s.CriticalEligibleHits))
        };
        return merged with
        {
            Minimum = all.Any(s => s.Minimum is null) ? null : all.Where(s => s.Hits > 0).Select(s => s.Minimum).DefaultIfEmpty(0).Min(),
            Maximum = all.Any(s => s.Maximum is null) ? null : all.Max(s => s.Maximum),
            Events = all.SelectMany(s => s.Events).OrderBy(e => e.Timestamp).TakeLast(maximumEvents).ToArray()
        };
    }

    /// <summary>
    /// Adding the amounts as decimal avoids long overflow. ParticipantBuilder.Clamp then turns the
    /// total back into a long.
    /// </summary>
    private static long Sum(IEnumerable<long> amounts) => ParticipantBuilder.Clamp(amounts.Sum(v => (decimal)v));
    /// <summary>
    /// Adding in long and capping the result means int.MaxValue plus 5 yields int.MaxValue instead
    /// of wrapping to a negative number.
    /// </summary>
    private static int Count(IEnumerable<int> values) => (int)Math.Min(int.MaxValue, values.Sum(v => (long)v));
}
