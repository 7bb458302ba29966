/*
 * Narrows each player's figures to boss damage or to add damage. This happens only when bosses
 * were seen and every damaging participant not marked as a non-player carries per-target skill
 * data. The constructor collects the boss targets once. ForPlayer then filters a player's
 * per-target skill rows by that set and rebuilds damage, skills, targets and hit counters from the
 * rows it keeps. Otherwise players pass through unchanged.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.Presentation;

public sealed class EncounterDamageScope
{
    private readonly IReadOnlyDictionary<int, TargetSnapshot> bosses;
    public bool IsBossOnly { get; }
    /// <summary>
    /// True when bosses were seen but some damaging participant lacks per-target data, so
    /// whole-combat figures stand in.
    /// </summary>
    public bool IsLegacyFallback => bosses.Count > 0 && !IsBossOnly;
    public string Label => IsBossOnly ? "Boss · adds séparés" : IsLegacyFallback ? "Combat entier · détail boss indisponible" : "Combat entier";

    private EncounterDamageScope(CombatSnapshot snapshot)
    {
        // Keeps one entry per positive boss id; when several participants report the same boss,
        // the copy with the highest MaxHp wins, with a missing MaxHp counted as 0.
        bosses = snapshot.Participants.SelectMany(p => p.Targets).Where(t => t.IsBoss && t.Id > 0).GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.MaxHp ?? 0).First());
        IsBossOnly = bosses.Count > 0 && snapshot.Participants.Where(p => p.IsPlayer != false && p.Damage > 0).All(p => p.HasTargetSkillData);
    }

    public static EncounterDamageScope Create(CombatSnapshot snapshot) => new(snapshot);

    public ParticipantSnapshot ForPlayer(ParticipantSnapshot player, bool adds = false)
    {
        if (!IsBossOnly) return player;
        // With adds false, only rows aimed at a known boss are kept; with adds true, all other
        // rows are kept.
        var skillEvidence = player.TargetSkills.Where(s => bosses.ContainsKey(s.TargetId) != adds).ToArray();
        var skills = skillEvidence.GroupBy(s => s.SkillId).Select(g =>
        {
            var evidence = g.Where(s => s.Hits > 0).ToArray();
            // Minimum and maximum stay null when no row has hits or any row with hits lacks them.
            return new SkillSnapshot(g.Key, g.First().Name, Sum(g.Select(s => s.Damage)), 0, Sum(g.Select(s => s.DirectDamage)), Sum(g.Select(s => s.PeriodicDamage)), Count(g.Select(s => s.TargetedCasts)), Count(g.Select(s => s.Hits)), Count(g.Select(s => s.CriticalHits)), Count(g.Select(s => s.CriticalEligibleHits)), evidence.Length == 0 || evidence.Any(s => !s.Minimum.HasValue) ? null : evidence.Min(s => s.Minimum), evidence.Length == 0 || evidence.Any(s => !s.Maximum.HasValue) ? null : evidence.Max(s => s.Maximum), Array.Empty<CombatEvent>());
        }).ToArray();
        var targets = skillEvidence.GroupBy(s => s.TargetId).Select(g =>
        {
            // Name and HP come from the boss record first, then from the player's own target
            // entry, and finally from the row's target name.
            var snapshot = bosses.GetValueOrDefault(g.Key) ?? player.Targets.FirstOrDefault(t => t.Id == g.Key);
            return new TargetSnapshot(g.Key, snapshot?.Name ?? g.First().TargetName, Sum(g.Select(s => s.Damage)), 0)
            {
                IsBoss = bosses.ContainsKey(g.Key),
                CurrentHp = snapshot?.CurrentHp,
                MaxHp = snapshot?.MaxHp
            };
        }).ToArray();
        return player with
        {
            Damage = Sum(skillEvidence.Select(s => s.Damage)),
            Skills = skills,
            Targets = targets,
            TargetSkills = skillEvidence,
            CriticalHits = Count(skillEvidence.Select(s => s.CriticalHits)),
            CriticalEligibleHits = Count(skillEvidence.Select(s => s.CriticalEligibleHits)),
            BackAttacks = Count(skillEvidence.Select(s => s.BackAttacks)),
            BackAttackEligibleHits = Count(skillEvidence.Select(s => s.BackAttackEligibleHits)),
            PerfectHits = Count(skillEvidence.Select(s => s.PerfectHits)),
            PerfectEligibleHits = Count(skillEvidence.Select(s => s.PerfectEligibleHits)),
            PeakDps = 0d
        };
    }

    /// <summary>
    /// Sums in decimal and caps the result, so two values near long.MaxValue yield long.MaxValue
    /// instead of wrapping.
    /// </summary>
    private static long Sum(IEnumerable<long> values) => (long)Math.Min(long.MaxValue, values.Sum(v => (decimal)v));
    /// <summary>
    /// Counts are summed as long, then capped at int.MaxValue.
    /// </summary>
    private static int Count(IEnumerable<int> values) => (int)Math.Min(int.MaxValue, values.Sum(v => (long)v));
}
