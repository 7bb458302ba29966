/*
 * Immutable snapshot of one entity: its identity, player and boss flags, optional health and
 * per-skill cooldowns. Properties are init-only, so changing a value means building a new record,
 * for example with a with-expression.
 */
namespace DpsMeter.Core.Engine;

internal sealed record EntityInfo(string Name, string ClassName, bool? IsPlayer, bool IsBoss)
{
    public DateTimeOffset? IdentityObservedAt { get; init; }

    public DateTimeOffset BossIdentityObservedAt { get; init; }

    public long? CurrentHp { get; init; }

    public long? MaxHp { get; init; }

    public bool IsLocalPlayer { get; init; }

    public DateTimeOffset HealthObservedAt { get; init; }

    /// <summary>
    /// Each instance made without setting this gets its own empty map, keyed by skill id.
    /// </summary>
    public IReadOnlyDictionary<uint, CooldownInfo> Cooldowns { get; init; } = new Dictionary<uint, CooldownInfo>();
}
