/*
 * Immutable view of one combat, whose group totals are recomputed from its participants on each
 * read.
 */
namespace DpsMeter.Core.Models;

public sealed record CombatSnapshot(
    Guid Id,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    DateTimeOffset LastEventAt,
    string Title,
    double DurationSeconds,
    bool IsActive,
    IReadOnlyList<ParticipantSnapshot> Participants,
    IReadOnlyList<CombatEvent> Events,
    bool HasDataLoss = false,
    string? QualityNote = null)
{
    /// <summary>
    /// Summing as decimal keeps a total beyond long range from overflowing; it is then capped at
    /// long.MaxValue before the cast back.
    /// </summary>
    public long TotalDamage => (long)Math.Min(long.MaxValue, Participants.Sum(p => (decimal)p.Damage));
    public long TotalHealing => (long)Math.Min(long.MaxValue, Participants.Sum(p => (decimal)p.Healing));
    public double GroupDps => CombatRate.PerSecond(TotalDamage, DurationSeconds);
}
