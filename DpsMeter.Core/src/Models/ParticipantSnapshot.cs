/*
 * Immutable per-participant combat totals and breakdowns, with damage and healing rates computed
 * on demand from the stored totals.
 */
namespace DpsMeter.Core.Models;

public sealed record ParticipantSnapshot(
    int Id,
    string Name,
    string ClassName,
    long Damage,
    long Healing,
    long DamageTaken,
    long HealingReceived,
    long Absorbed,
    int Deaths,
    int Interrupts,
    double ActiveSeconds,
    double PeakDps,
    int CriticalHits,
    int CriticalEligibleHits,
    int BackAttacks,
    int BackAttackEligibleHits,
    int PerfectHits,
    int PerfectEligibleHits,
    IReadOnlyList<SkillSnapshot> Skills,
    IReadOnlyList<TargetSnapshot> Targets,
    IReadOnlyList<EffectSnapshot> Effects)
{
    /// <summary>
    /// Rate over a duration the caller supplies, such as the whole encounter, unlike ActiveDps,
    /// which divides by this participant's own ActiveSeconds.
    /// </summary>
    public double Dps(double seconds) => CombatRate.PerSecond(Damage, seconds);

    public double Hps(double seconds) => CombatRate.PerSecond(Healing, seconds);

    public double ActiveDps => CombatRate.PerSecond(Damage, ActiveSeconds);

    /// <summary>
    /// Nullable, so a snapshot can be built without hit-point readings.
    /// </summary>
    public long? CurrentHp { get; init; }

    public long? MaxHp { get; init; }

    public bool IsLocalPlayer { get; init; }

    public bool? IsPlayer { get; init; }

    public long AbsorptionReceived { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a snapshot built without cooldowns still needs no null check.
    /// </summary>
    public IReadOnlyList<CooldownSnapshot> Cooldowns { get; init; } = [];

    public IReadOnlyList<TargetSkillSnapshot> TargetSkills { get; init; } = [];

    public bool HasTargetSkillData { get; init; }
}
