using DpsMeter.Core.Models;

namespace DpsMeter.Capture;

/// <summary>
/// Turns one frame (header, 2-byte opcode, fields) into combat events and game metadata. A frame
/// is read whole before anything is emitted, so one that does not read cleanly changes no state.
/// </summary>
internal sealed class GameProtocolDecoder
{
    private readonly Action<CombatEvent> onEvent;
    private readonly IProtocolCatalog? catalog;
    private readonly PacketProfile profile;
    private readonly Action<string>? onDataLoss;
    private readonly Action<GameMetadata>? onMetadata;
    private readonly GameSceneTracker sceneTracker;
    private readonly List<CombatEvent> events = [];
    private GameMetadata? metadata;

    public GameProtocolDecoder(Action<CombatEvent> onEvent, IProtocolCatalog? catalog, PacketProfile profile, Action<string>? onDataLoss, Action<GameMetadata>? onMetadata, GameSceneTracker sceneTracker)
    {
        this.onEvent = onEvent;
        this.catalog = catalog;
        this.profile = profile;
        this.onDataLoss = onDataLoss;
        this.onMetadata = onMetadata;
        this.sceneTracker = sceneTracker;
    }

    public void Decode(byte[] frame, DateTimeOffset at)
    {
        events.Clear(); metadata = null;
        if (!FrameHeader.Read(frame, out var length, out var header) || length != frame.Length)
        {
            onDataLoss?.Invoke("Trame de jeu mal délimitée ; ignorée.");
            return;
        }
        var reader = new WireReader(frame.AsSpan(header));
        var type = (MessageType)reader.U16();
        var scene = Read(ref reader, type, at);
        // Unknown opcodes, short fields and trailing bytes all mean the frame was not understood.
        if (!reader.Complete)
        {
            onDataLoss?.Invoke($"Message de jeu {(ushort)type} illisible ; trame ignorée.");
            return;
        }
        // The scene tracker is asked only once the frame is known good, since it keeps state.
        metadata ??= scene?.Invoke();
        foreach (var observation in events) onEvent(observation);
        if (metadata is not null) onMetadata?.Invoke(metadata);
    }

    private Func<SceneChangedObserved?>? Read(ref WireReader r, MessageType type, DateTimeOffset at)
    {
        switch (type)
        {
            case MessageType.MapEnter or MessageType.MapInfo:
            {
                var (map, physical, fingerprint) = (r.Id(), r.Bool(), r.Text());
                return () => sceneTracker.ObserveMap(map, (int)type, at, physical, fingerprint.Length > 0 ? fingerprint : null);
            }
            case MessageType.Arrival:
                return () => sceneTracker.ObserveArrival(at);
            case MessageType.InstanceEvent:
            {
                var (eventId, key) = (r.V32(), r.Text());
                return () => sceneTracker.ObserveEvent(eventId, key, at);
            }
            case MessageType.Damage:
            {
                var (actor, target, skill, amount, hits) = (r.Id(), r.Id(), r.V32(), r.V64(), r.Id());
                var (critical, back, perfect, periodic, health) = (r.Bool(), r.Bool(), r.Bool(), r.Bool(), r.Bool());
                // Periodic ticks cannot crit, so their flags stay unknown rather than false.
                events.Add(Skill(CombatEventKind.Damage, at, actor, target, amount, skill) with
                {
                    IsCritical = periodic ? null : critical, IsBackAttack = periodic ? null : back,
                    IsPerfectHit = periodic ? null : perfect, IsPeriodic = periodic, HitCount = hits
                });
                // The target's remaining health travels with the hit; an event's HP is its actor's.
                if (health) events.Add(new CombatEvent(CombatEventKind.HealthUpdated, at, target, CurrentHp: r.V64(), MaxHp: r.V64()));
                return null;
            }
            case MessageType.Heal:
            {
                var (actor, target, skill, amount, critical, periodic) = (r.Id(), r.Id(), r.V32(), r.V64(), r.Bool(), r.Bool());
                events.Add(Skill(CombatEventKind.Heal, at, actor, target, amount, skill) with { IsCritical = critical, IsPeriodic = periodic });
                return null;
            }
            case MessageType.EffectTick:
            {
                var (actor, target, effect, amount, periodic) = (r.Id(), r.Id(), r.V32(), r.V64(), r.Bool());
                EffectTick(at, actor, target, effect, amount, periodic);
                return null;
            }
            case MessageType.Absorb or MessageType.Interrupt:
            {
                var (actor, target, skill, amount) = (r.Id(), r.Id(), r.V32(), type == MessageType.Absorb ? r.V64() : 0);
                events.Add(Skill(type == MessageType.Absorb ? CombatEventKind.Absorb : CombatEventKind.Interrupt, at, actor, target, amount, skill));
                return null;
            }
            case MessageType.SkillCast:
            {
                var (actor, target, skill, duration) = (r.Id(), r.Id(), r.V32(), Duration(ref r));
                events.Add(Skill(CombatEventKind.SkillCast, at, actor, target, 0, skill) with { Duration = duration });
                return null;
            }
            case MessageType.BuffApplied or MessageType.BuffRemoved:
            {
                var (actor, target, effect, instance) = (r.Id(), r.Id(), r.Id(), r.Id());
                var duration = type == MessageType.BuffApplied ? Duration(ref r) : null;
                events.Add(new CombatEvent(type == MessageType.BuffApplied ? CombatEventKind.BuffApplied : CombatEventKind.BuffRemoved, at, actor, target,
                    SkillName: catalog?.EffectName(effect), Duration: duration, EffectId: effect, EffectInstanceId: instance,
                    IsDebuff: catalog?.IsDebuff(effect) == true));
                return null;
            }
            case MessageType.Death or MessageType.CombatStarted or MessageType.CombatEnded:
            {
                // Death names its killer then its victim; an encounter names only its opponent.
                var (actor, target) = (type == MessageType.Death ? r.Id() : 0, r.Id());
                events.Add(new CombatEvent(type switch
                {
                    MessageType.Death => CombatEventKind.Death,
                    MessageType.CombatStarted => CombatEventKind.CombatStarted,
                    _ => CombatEventKind.CombatEnded
                }, at, actor, target));
                return null;
            }
            case MessageType.EntityDiscovered:
            {
                var (actor, code, name, className) = (r.Id(), r.Id(), r.Text(), r.Text());
                var (player, local, health) = (r.Bool(), r.Bool(), r.Bool());
                var (current, maximum) = health ? (r.V64(), r.V64()) : ((long?)null, (long?)null);
                // A player sends its own name; a creature is named and flagged by its template code.
                events.Add(new CombatEvent(CombatEventKind.EntityDiscovered, at, actor,
                    ActorName: name.Length > 0 ? name : code > 0 ? catalog?.EntityName(code) : null,
                    ClassName: className.Length > 0 ? className : null, IsPlayer: player,
                    IsBoss: !player && catalog?.IsBoss(code) == true, CurrentHp: current, MaxHp: maximum, IsLocalPlayer: local));
                return null;
            }
            case MessageType.SummonMapped:
            {
                var (summon, owner, code) = (r.Id(), r.Id(), r.Id());
                events.Add(new CombatEvent(CombatEventKind.SummonMapped, at, summon, ActorName: code > 0 ? catalog?.EntityName(code) : null, OwnerId: owner));
                return null;
            }
            case MessageType.HealthUpdated:
                events.Add(new CombatEvent(CombatEventKind.HealthUpdated, at, r.Id(), CurrentHp: r.V64(), MaxHp: r.V64()));
                return null;
            case MessageType.CooldownStarted:
            {
                var (actor, skill, remaining) = (r.Id(), r.V32(), Duration(ref r));
                events.Add(Skill(CombatEventKind.CooldownStarted, at, actor, 0, 0, skill) with { CooldownRemaining = remaining ?? TimeSpan.Zero });
                return null;
            }
            case MessageType.BattleStateUpdated:
                events.Add(new CombatEvent(CombatEventKind.BattleStateUpdated, at, r.Id(), IsInCombat: r.Bool()));
                return null;
            case MessageType.GroupRoster:
            {
                var (group, raid, complete) = (r.V64(), r.Bool(), r.Bool());
                var members = new GroupMember[r.Count(minimumBytes: 5)];
                for (var i = 0; i < members.Length; i++)
                {
                    var (actor, name, className) = (r.Id(), r.Text(), r.Text());
                    members[i] = new GroupMember(actor, name.Length > 0 ? name : null, className.Length > 0 ? className : null, r.Id(), r.Id());
                }
                metadata = new GroupRosterObserved(at, group, raid ? GroupKind.Raid : GroupKind.Party, members, complete);
                return null;
            }
            case MessageType.PartySummary:
            {
                var members = new PartySummaryMember[r.Count(minimumBytes: 2)];
                for (var i = 0; i < members.Length; i++) members[i] = new PartySummaryMember(r.Text(), r.Text());
                metadata = new PartySummaryObserved(at, members);
                return null;
            }
            case MessageType.EntityFocus:
                metadata = new EntityFocusObserved(at, r.Id(), r.Id());
                return null;
            case MessageType.ChildEventTimeNotify:
            {
                var (code, region, startsAt, spawned, scheduled, slot) = (r.Id(), r.Id(), r.V64(), r.Bool(), r.Bool(), r.Id());
                if (startsAt > DateTimeOffset.MaxValue.ToUnixTimeSeconds()) r.Reject();
                // Only timers the catalogue knows as a field boss are kept, under its entity's key.
                else if (catalog?.TryFieldBoss(code, region, out var boss) == true)
                    metadata = new WorldTimerObserved(at, slot > 0 ? $"field-boss:{boss}:slot:{slot}" : $"field-boss:{boss}", catalog.EntityName(boss),
                        DateTimeOffset.FromUnixTimeSeconds(startsAt), spawned, (int)type) { HasSchedule = scheduled };
                return null;
            }
            case MessageType.ServerClock:
            {
                var milliseconds = r.V64();
                if (milliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()) r.Reject();
                else metadata = new ServerClockObserved(at, DateTimeOffset.FromUnixTimeMilliseconds(milliseconds));
                return null;
            }
            case MessageType.LocalCharacter:
                metadata = new LocalCharacterObserved(at, r.Id(), r.Text(), r.Id());
                return null;
            case MessageType.AbyssPoints:
                metadata = new AbyssPointsObserved(at, r.V64(), r.Bool(), r.Byte(), r.Byte(), r.Byte());
                return null;
            case MessageType.FamiliarCollection:
            {
                var levels = new FamiliarLevel[r.Count(minimumBytes: 2)];
                for (var i = 0; i < levels.Length; i++) levels[i] = new FamiliarLevel(r.Id(), r.Id());
                metadata = new FamiliarCollectionObserved(at, levels, Souls(ref r));
                return null;
            }
            case MessageType.FamiliarSoulNotification:
            {
                var observationId = ObservationId(r.Text());
                metadata = new FamiliarSoulNotificationObserved(at, Souls(ref r), observationId);
                return null;
            }
            case MessageType.FamiliarSoulConsumption:
            {
                var observationId = ObservationId(r.Text());
                metadata = new FamiliarSoulConsumptionObserved(at, Souls(ref r), observationId);
                return null;
            }
            case MessageType.FamiliarLevel:
            {
                // Actor 0 is the local character's own collection.
                var (actor, familiar, level, observationId) = (r.Id(), r.Id(), r.Id(), ObservationId(r.Text()));
                metadata = actor > 0
                    ? new ActorFamiliarLevelObserved(at, actor, familiar, level, observationId)
                    : new FamiliarLevelObserved(at, familiar, level, observationId);
                return null;
            }
            case MessageType.NpcTemplate:
                metadata = new NpcTemplateObserved(at, r.Id(), r.Id());
                return null;
            case MessageType.SelectedTarget:
                metadata = new SelectedTargetObserved(at, r.Id());
                return null;
            case MessageType.ActorDespawn:
                metadata = new ActorDespawnObserved(at, r.Id());
                return null;
            default:
                r.Reject();
                return null;
        }
    }

    /// <summary>
    /// An effect's amount heals, shields or hurts as the catalogue classes it for this region;
    /// a support effect's amount is neither damage nor healing and is not counted.
    /// </summary>
    private void EffectTick(DateTimeOffset at, int actor, int target, uint effect, long amount, bool periodic)
    {
        if (periodic && catalog?.TryPeriodicAbsorptionEffect(effect, profile, out var absorption) == true)
            events.Add(new CombatEvent(CombatEventKind.Absorb, at, actor, target, amount, EffectId: absorption, IsPeriodic: true));
        else if (catalog?.IsHealingEffect(effect, periodic, profile) == true)
            events.Add(Skill(CombatEventKind.Heal, at, actor, target, amount, periodic ? catalog.PeriodicSkill(effect) : effect) with { IsPeriodic = periodic });
        else if (catalog?.IsSupportEffect(effect, periodic, profile) != true)
            events.Add(Skill(CombatEventKind.Damage, at, actor, target, amount, periodic ? catalog?.PeriodicSkill(effect) ?? effect : effect) with { IsPeriodic = periodic });
    }

    /// <summary>
    /// The catalogue may fold a variant into the skill it is reported under, which names the row;
    /// a player's skill also tells the player's class.
    /// </summary>
    private CombatEvent Skill(CombatEventKind kind, DateTimeOffset at, int actor, int target, long amount, uint skill)
    {
        var reported = catalog?.ReportSkill(skill) ?? skill;
        return new(kind, at, actor, target, amount, reported, SkillName: catalog?.SkillName(reported), ClassName: catalog?.SkillClass(skill));
    }

    private static FamiliarSoulCount[] Souls(ref WireReader r)
    {
        var souls = new FamiliarSoulCount[r.Count(minimumBytes: 2)];
        for (var i = 0; i < souls.Length; i++) souls[i] = new FamiliarSoulCount(r.Id(), r.Id());
        return souls;
    }

    private static string? ObservationId(string id) => id.Length > 0 ? id : null;

    /// <summary>
    /// A duration in milliseconds; 0 means none, and one past TimeSpan's range rejects the frame.
    /// </summary>
    private static TimeSpan? Duration(ref WireReader r)
    {
        var milliseconds = r.V64();
        if (milliseconds >= TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerMillisecond) r.Reject();
        return milliseconds > 0 && !r.Invalid ? TimeSpan.FromMilliseconds(milliseconds) : null;
    }
}
