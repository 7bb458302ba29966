/*
 * Turns an ordered stream of CombatEvents into per-entity builders, per-holder effect accumulators
 * and a separate damage-taken total, then turns them into sorted snapshots on demand. Append only
 * adds to this state, and Build may run many times over the same builders, each time refilling
 * effects and reading the live entity and owner maps. At Build, snapshots are grouped under each
 * id's final owner, merged, enriched with live health, cooldowns and boss flags, then ordered by
 * damage with the lowest id breaking ties.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Engine;

/// <summary>
/// Live aggregate of one encounter: one ParticipantBuilder per actor, fed in the engine's order.
/// Names, classes, health, cooldowns and owners are read from the engine's live maps at Build, so
/// an identity or an owner learnt after the first hit still applies.
/// </summary>
internal sealed class CombatProjection
{
    private readonly IReadOnlyDictionary<int, EntityInfo> entities;
    private readonly IReadOnlyDictionary<int, int> owners;
    private readonly DateTimeOffset startedAt;
    private readonly int maximumStoredEvents;
    private readonly IReadOnlySet<int> encounterBossRoles;
    private readonly Func<int, bool> isConfirmedDeadNpc;
    /// <summary>
    /// Keyed by entity id; a row is created on first sight as actor, target, death victim or effect
    /// holder, so a target that never acts still gets one.
    /// </summary>
    private readonly Dictionary<int, ParticipantBuilder> participants = new();
    /// <summary>
    /// Keyed by holder id, then by effect id and debuff flag, so the same effect id used as a buff
    /// and as a debuff is tracked apart.
    /// </summary>
    private readonly Dictionary<int, Dictionary<(int EffectId, bool IsDebuff), EffectAccumulator>> effects = new();
    /// <summary>
    /// Kept as decimal outside the builders so a sum past long.MaxValue is not lost; HasOverflow
    /// reports it and Build clamps it.
    /// </summary>
    private readonly Dictionary<int, decimal> damageTaken = new();
    private string? announcedOpponent;

    public CombatProjection(
        IReadOnlyDictionary<int, EntityInfo> entities,
        IReadOnlyDictionary<int, int> owners,
        DateTimeOffset startedAt,
        int maximumStoredEvents,
        IReadOnlySet<int> encounterBossRoles,
        Func<int, bool> isConfirmedDeadNpc)
    {
        this.entities = entities;
        this.owners = owners;
        this.startedAt = startedAt;
        this.maximumStoredEvents = maximumStoredEvents;
        this.encounterBossRoles = encounterBossRoles;
        this.isConfirmedDeadNpc = isConfirmedDeadNpc;
    }

    /// <summary>
    /// The opponent the game announced at the start, else the most damaged NPC, bosses first.
    /// </summary>
    public string Title => (announcedOpponent ?? MainOpponent()) is { } opponent ? "Défi : " + opponent : "Combat";

    public bool HasOverflow =>
        participants.Values.Any(p => p.HasOverflow) || damageTaken.Values.Any(v => v > long.MaxValue);

    public void Append(IReadOnlyList<CombatEvent> events)
    {
        foreach (var e in events)
        {
            switch (e.Kind)
            {
                case CombatEventKind.Damage:
                    // Actor gives null for an unknown source or an id of zero or less; the hit
                    // then credits no one but still counts as damage taken by a known target.
                    Actor(e)?.ApplyDamage(e, e.TargetId, NameOf(e.TargetId, e.TargetName));
                    if (e.TargetId > 0)
                    {
                        Builder(e.TargetId);
                        damageTaken[e.TargetId] = damageTaken.GetValueOrDefault(e.TargetId) + e.Amount;
                    }
                    break;
                case CombatEventKind.Heal:
                    Actor(e)?.ApplyHealing(e, e.TargetId, NameOf(e.TargetId, e.TargetName));
                    // Received healing is recorded even when the healer is unknown, since only the
                    // actor side depends on Actor.
                    if (e.TargetId > 0) Builder(e.TargetId).ApplyReceivedHealing(e.Amount);
                    break;
                case CombatEventKind.Absorb:
                    Actor(e)?.ApplyAbsorb(e.Amount);
                    if (e.TargetId > 0) Builder(e.TargetId).ApplyReceivedAbsorption(e.Amount);
                    break;
                case CombatEventKind.SkillCast:
                    Actor(e)?.ApplyCast(e);
                    break;
                case CombatEventKind.Interrupt:
                    Actor(e)?.ApplyInterrupt();
                    break;
                case CombatEventKind.Death:
                    // The victim is the target, or the actor when none is named, as the engine reads it.
                    var victim = e.TargetId > 0 ? e.TargetId : e.ActorId;
                    if (victim > 0) Builder(victim).ApplyDeath();
                    break;
                case CombatEventKind.BuffApplied or CombatEventKind.BuffRemoved:
                    ApplyEffect(e);
                    break;
                // Only the first non-blank name is kept, trimmed; later CombatStarted events leave
                // it unchanged.
                case CombatEventKind.CombatStarted when !string.IsNullOrWhiteSpace(e.TargetName):
                    announcedOpponent ??= e.TargetName.Trim();
                    break;
            }
        }
    }

    public IReadOnlyList<ParticipantSnapshot> Build(DateTimeOffset end, DateTimeOffset now)
    {
        // Clamped to zero so an end before the start gives no negative duration to the merge.
        var combatSeconds = Math.Max(0, (end - startedAt).TotalSeconds);
        return participants
            .Select(pair =>
            {
                // Cleared before refilling because Build reuses the same builders on every call;
                // without it each call would add the effects again.
                pair.Value.Effects.Clear();
                if (effects.TryGetValue(pair.Key, out var held))
                    pair.Value.Effects.AddRange(held.Values.Select(effect => effect.Build(startedAt, end)));
                // DamageTaken comes from the decimal total, clamped, rather than from the builder.
                return pair.Value.Build(startedAt, end) with
                {
                    DamageTaken = ParticipantBuilder.Clamp(damageTaken.GetValueOrDefault(pair.Key))
                };
            })
            // A summon's totals are folded into its owner.
            .GroupBy(snapshot => OwnerOf(snapshot.Id))
            .Select(group => Describe(ParticipantMerge.Merge(group.Key, group, combatSeconds, maximumStoredEvents), now))
            .OrderByDescending(p => p.Damage)
            .ThenBy(p => p.Id)
            .ToArray();
    }

    /// <summary>
    /// Buffs are listed on who received them, debuffs on who applied them. A removal reaches every
    /// effect that holds its instance, or the same effect, on its target.
    /// </summary>
    private void ApplyEffect(CombatEvent e)
    {
        if (e.Kind == CombatEventKind.BuffApplied)
        {
            var holder = e.IsDebuff ? e.ActorId : e.TargetId;
            if (holder <= 0) return;
            Builder(holder);
            if (!effects.TryGetValue(holder, out var held)) effects[holder] = held = new();
            if (!held.TryGetValue((e.EffectId, e.IsDebuff), out var accumulator))
                held[(e.EffectId, e.IsDebuff)] = accumulator = new EffectAccumulator(e.EffectId, e.IsDebuff, startedAt);
            accumulator.Apply(e);
            return;
        }

        // A removal with a positive instance id matches by instance on its target; otherwise it
        // matches the same effect key holding that target. A removal that matches nothing changes
        // nothing.
        foreach (var accumulator in effects.Values
                     .SelectMany(held => held)
                     .Where(pair => e.EffectInstanceId > 0
                         ? pair.Value.HasInstance(e.TargetId, e.EffectInstanceId)
                         : pair.Key == (e.EffectId, e.IsDebuff) && pair.Value.HasTarget(e.TargetId))
                     .Select(pair => pair.Value)
                     .ToArray())
            accumulator.Apply(e);
    }

    private ParticipantBuilder? Actor(CombatEvent e) =>
        e.ActorId > 0 && !e.IsSourceUnknown ? Builder(e.ActorId) : null;

    private ParticipantBuilder Builder(int id)
    {
        // The name and class stored here are only a fallback, since Describe replaces them with
        // the live entity's values whenever the entity is known.
        if (!participants.TryGetValue(id, out var builder))
            participants[id] = builder = new ParticipantBuilder(
                id, NameOf(id, null), entities.GetValueOrDefault(id)?.ClassName ?? "Inconnue", maximumStoredEvents, startedAt);
        return builder;
    }

    private string NameOf(int id, string? observed) =>
        entities.GetValueOrDefault(id)?.Name ?? observed ?? $"Entité #{id}";

    /// <summary>
    /// Follows a summon's owner, and that owner's own, at most once per known link, so a loop ends.
    /// </summary>
    private int OwnerOf(int id)
    {
        // With owners {5→3, 3→1}, OwnerOf(5) steps to 3, then to 1, and stops at the bound of two
        // links, returning 1. With the loop {1→2, 2→1}, OwnerOf(1) goes to 2, back to 1, and stops
        // there.
        for (var links = 0; links < owners.Count && owners.TryGetValue(id, out var owner); links++)
            id = owner;
        return id;
    }

    private ParticipantSnapshot Describe(ParticipantSnapshot participant, DateTimeOffset now)
    {
        var entity = entities.GetValueOrDefault(participant.Id);
        // IsPlayer stays null for an unknown entity, and IsLocalPlayer falls back to false. Only
        // cooldowns still running at now are listed, soonest first, each with its seconds left.
        return participant with
        {
            Name = entity?.Name ?? participant.Name,
            ClassName = entity?.ClassName ?? participant.ClassName,
            IsPlayer = entity?.IsPlayer,
            IsLocalPlayer = entity?.IsLocalPlayer ?? false,
            CurrentHp = CurrentHp(participant.Id, entity),
            MaxHp = entity?.MaxHp,
            Cooldowns = entity is null
                ? []
                : entity.Cooldowns.Values
                    .Where(cooldown => cooldown.ReadyAt > now)
                    .OrderBy(cooldown => cooldown.ReadyAt)
                    .Select(cooldown => new CooldownSnapshot(cooldown.SkillId, cooldown.Name, cooldown.ReadyAt, (cooldown.ReadyAt - now).TotalSeconds))
                    .ToArray(),
            Targets = participant.Targets
                .Select(target => target with
                {
                    IsBoss = encounterBossRoles.Contains(target.Id),
                    CurrentHp = CurrentHp(target.Id, entities.GetValueOrDefault(target.Id)),
                    MaxHp = entities.GetValueOrDefault(target.Id)?.MaxHp
                })
                .ToArray()
        };
    }

    /// <summary>
    /// A confirmed kill reads 0, whatever the last health packet said.
    /// </summary>
    private long? CurrentHp(int id, EntityInfo? entity) =>
        isConfirmedDeadNpc(id) ? 0 : entity?.CurrentHp;

    /// <summary>
    /// Only known non-player entities that are not summons count. Boss roles rank first, then the
    /// most damage taken, then the lowest id. The indexer finds each name because the filter
    /// already required the entity.
    /// </summary>
    private string? MainOpponent() =>
        damageTaken
            .Where(pair => entities.GetValueOrDefault(pair.Key) is { IsPlayer: false } && !owners.ContainsKey(pair.Key))
            .OrderByDescending(pair => encounterBossRoles.Contains(pair.Key))
            .ThenByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .Select(pair => entities[pair.Key].Name)
            .FirstOrDefault();
}
