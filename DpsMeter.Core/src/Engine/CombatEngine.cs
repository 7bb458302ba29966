/*
 * Turns a stream of combat observations into encounters. Each accepted event updates entity
 * identities, summon owners and effect state. It is then either buffered as a possible pre-combat
 * action or stored in the log and appended to the live projection. An encounter starts on damage,
 * an explicit start or a positive heal with a known source. It finishes on idle silence, an
 * explicit end, a new start, a boss reset, a hit on a different named boss, a scene change or
 * Finish. One lock serializes every public call, and finished snapshots reach CombatCompleted only
 * after that lock is released.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Engine;

/// <summary>
/// Moteur de combat déterministe et rejouable.
///
/// Le journal d'événements durables est la source de vérité. L'agrégat live est
/// une projection incrémentale de ce journal dans l'ordre chronologique de la
/// source. Les mises à jour d'état se produisent dans le même ordre que s'il y
/// avait eu un seul worker : aucune seconde file indépendante ne peut créer une
/// divergence entre parsing et calcul.
/// </summary>
public sealed class CombatEngine
{
    /// <summary>
    /// Buffered casts, buffs and interrupts join the next encounter only if they are at most 2
    /// seconds older than its first event. For a start at 12.0 s, a cast at 10.0 s is kept and a
    /// cast at 9.9 s is dropped.
    /// </summary>
    private static readonly TimeSpan PreCombatWindow = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Bound on the pre-combat buffer; when it is full, the oldest entry is dropped to make room.
    /// </summary>
    private const int MaximumPreCombatEvents = 1024;
    /// <summary>
    /// Shared cap for the engaged-entity table and the NPC death table. Past it, new engaged ids
    /// are ignored with a note, and the death table evicts its earliest death.
    /// </summary>
    private const int MaximumEngagedEntities = 16000;

    /// <summary>
    /// Silence after the last impact that closes an encounter while no boss is engaged; defaults to
    /// 8 seconds.
    /// </summary>
    private readonly TimeSpan idleTimeout;
    private readonly bool startOnHealing;
    /// <summary>
    /// Bound reused for the stored log, the pending queue and the projection, and doubled for the
    /// remembered-id window.
    /// </summary>
    private readonly int maximumStoredEvents;
    private readonly object gate = new();
    private readonly Dictionary<int, EntityInfo> entities = new();
    private readonly Dictionary<int, int> owners = new();
    private readonly Dictionary<int, DateTimeOffset> ownerObservedAt = new();
    /// <summary>
    /// Ids already accepted, used to reject duplicates; rememberedIds decides when an id is
    /// forgotten.
    /// </summary>
    private readonly HashSet<string> eventIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Log of the current encounter in arrival order, capped at maximumStoredEvents by dropping the
    /// oldest entry.
    /// </summary>
    private readonly Queue<CombatEvent> events = new();
    /// <summary>
    /// Arrival order of remembered ids. Once it holds more than twice maximumStoredEvents, the
    /// oldest id also leaves eventIds, so a very old duplicate is accepted again.
    /// </summary>
    private readonly Queue<string> rememberedIds = new();
    /// <summary>
    /// Casts, buffs and interrupts seen while no encounter is active, replayed by Begin if recent
    /// enough.
    /// </summary>
    private readonly Queue<CombatEvent> preCombatEvents = new();
    /// <summary>
    /// Encounter events later than lastEventAt, held until a later impact or the finish time
    /// reaches their timestamp.
    /// </summary>
    private readonly Queue<CombatEvent> pendingEvents = new();
    private readonly ObservedEffectState observedEffects = new();
    /// <summary>
    /// Latest impact time per entity id, whether dealt or received, in the current encounter.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> engagedEntities = new();
    /// <summary>
    /// Latest death per engaged entity; a later impact makes the entity live again.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> defeatedEntities = new();
    /// <summary>
    /// NPC deaths across encounters: death time, time it was seen alive again (if any) and the
    /// encounter active at the death. IsDefeatedNpcImpact uses it to drop hits on corpses.
    /// </summary>
    private readonly Dictionary<int, (DateTimeOffset DeathAt, DateTimeOffset? LifeReturnedAt, Guid? CombatId)> npcDeaths = new();
    /// <summary>
    /// Bosses engaged and live now; while any remain, idle silence does not close the encounter.
    /// </summary>
    private readonly HashSet<int> engagedBosses = new();
    /// <summary>
    /// Every boss engaged at some point in this encounter, kept after its death, so a differently
    /// named boss can be recognised as a new pull.
    /// </summary>
    private readonly HashSet<int> encounterBossRoles = new();
    private readonly BossResetTracker bossResets = new();
    /// <summary>
    /// Up to 32 distinct messages, joined into the snapshot quality text.
    /// </summary>
    private readonly List<string> qualityNotes = new();

    /// <summary>
    /// Created by Begin and rebuilt on late or summon-mapping events; null after Reset or
    /// ClearCompletedCombat until the next Begin.
    /// </summary>
    private CombatProjection projection = null!;
    private Guid combatId = Guid.NewGuid();
    private DateTimeOffset startedAt;
    /// <summary>
    /// Time of the last confirmed impact. Damage advances it, and positive heals advance it only
    /// while the encounter has no damage yet. It drives idle timeouts and the confirmation of
    /// pending events.
    /// </summary>
    private DateTimeOffset lastEventAt;
    private DateTimeOffset? endedAt;
    /// <summary>
    /// Cutoff of the last finished encounter. While inactive, later combat events at or before it
    /// are refused unless an equal-time restart is allowed.
    /// </summary>
    private DateTimeOffset? completedThrough;
    /// <summary>
    /// Set by BeginScene; any observation older than it is refused.
    /// </summary>
    private DateTimeOffset? sceneStartedAt;
    /// <summary>
    /// Result of the last finish, returned by GetSnapshot until Begin or ClearCompletedCombat
    /// clears it.
    /// </summary>
    private CombatSnapshot? completedSnapshot;
    private bool isActive;
    private bool allowEqualCompletionCutoff = true;
    /// <summary>
    /// Stays true while stored events arrive in non-decreasing time, letting BuildSnapshot skip
    /// sorting.
    /// </summary>
    private bool chronologicalEvents = true;
    private DateTimeOffset? latestStoredAt;
    /// <summary>
    /// Set once the log has dropped an entry; after that, a full replay would lose totals, so late
    /// events are only noted.
    /// </summary>
    private bool truncatedLog;
    /// <summary>
    /// True when the encounter began with CombatStarted. Then every event counts as confirmed, and
    /// a live snapshot's end follows the clock.
    /// </summary>
    private bool explicitStart;
    private bool hasDamage;

    /// <summary>
    /// Raised outside the lock, once per finished encounter, on the thread whose call caused the
    /// finish.
    /// </summary>
    public event Action<CombatSnapshot>? CombatCompleted;

    /// <summary>
    /// True only while an encounter is active and at least one engaged boss is live.
    /// </summary>
    public bool HasEngagedBoss
    {
        get
        {
            lock (gate)
                return isActive && engagedBosses.Count > 0;
        }
    }

    public bool IsEngagedOpponent(int actorId)
    {
        lock (gate)
            return IsLiveEngagedOpponent(actorId);
    }

    /// <summary>
    /// Needs a positive id known to be a non-player boss and not mapped as a summon; an entity
    /// whose player flag is still unknown does not qualify.
    /// </summary>
    public bool IsKnownBoss(int actorId)
    {
        lock (gate)
            return actorId > 0 &&
                   entities.TryGetValue(actorId, out var entity) &&
                   entity.IsPlayer == false &&
                   entity.IsBoss &&
                   !owners.ContainsKey(actorId);
    }

    /// <summary>
    /// Rejects a non-positive idle timeout and a storage bound outside 1 to 1,000,000.
    /// </summary>
    public CombatEngine(TimeSpan? idleTimeout = null, int maximumStoredEvents = 200_000, bool startOnHealing = true)
    {
        this.idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(8);
        this.startOnHealing = startOnHealing;
        if (this.idleTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        if (maximumStoredEvents is < 1 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(maximumStoredEvents));
        this.maximumStoredEvents = maximumStoredEvents;
    }

    /// <summary>
    /// Ingère une observation et projette l'effet acquis éventuel.
    ///
    /// Le verrou interne assure une transaction atomique du journal, des
    /// identités et de l'agrégat. Les notifications sont émises après sa
    /// libération afin qu'un consumer ne puisse bloquer l'ingestion.
    /// </summary>
    public bool Ingest(
        CombatEvent observation,
        bool canStartEncounter = true,
        bool startsNewEncounter = false)
    {
        ArgumentNullException.ThrowIfNull(observation);

        // Snapshots finished during this ingestion are gathered here and raised only after the
        // lock is released, so a slow handler cannot hold up ingestion.
        var completed = new List<CombatSnapshot>();
        bool result;
        lock (gate)
            result = IngestLocked(
                observation,
                canStartEncounter,
                startsNewEncounter,
                completed);

        foreach (var snapshot in completed)
            CombatCompleted?.Invoke(snapshot);

        return result;
    }

    /// <summary>
    /// Steps run in this order: reject invalid, pre-scene, duplicate and dead-NPC events; decide
    /// whether the running encounter must end; start an encounter or buffer the event; store and
    /// project it; finally handle an explicit end or a boss reset.
    /// </summary>
    private bool IngestLocked(
        CombatEvent observation,
        bool canStartEncounter,
        bool startsNewEncounter,
        List<CombatSnapshot> completed)
    {
        if (!IsValid(observation))
            return false;

        if (sceneStartedAt is { } minimumTimestamp && observation.Timestamp < minimumTimestamp)
            return false;

        if (observation.EventId is { Length: > 0 } eventId && eventIds.Contains(eventId))
            return false;

        // Damage on an NPC recorded dead is ignored, so hits on a corpse neither start nor prolong
        // a fight.
        if (IsDefeatedNpcImpact(observation))
            return false;

        // A positive hit, at least idleTimeout after the last impact, on a new named boss closes
        // the encounter even with a boss engaged. That hit can then start a new encounter.
        if (IsSuccessiveBossImpact(observation, canStartEncounter))
            completed.Add(FinishLocked(lastEventAt));

        // A caller-requested restart needs positive damage and no engaged boss. When a fight is
        // running, the hit must also not be older than its last impact.
        var canRestartEncounter = startsNewEncounter &&
                                  observation.Kind == CombatEventKind.Damage &&
                                  observation.Amount > 0 &&
                                  engagedBosses.Count == 0 &&
                                  (!isActive || observation.Timestamp >= lastEventAt);

        if (canRestartEncounter && isActive)
            completed.Add(FinishLocked(lastEventAt));

        // A restart may begin exactly at the previous cutoff only when that cutoff came from a
        // normal finish. A boss reset clears allowEqualCompletionCutoff.
        var allowSameTimestamp = canStartEncounter &&
                                 canRestartEncounter &&
                                 allowEqualCompletionCutoff &&
                                 completedThrough == observation.Timestamp;

        var isMetadata = IsMetadata(observation.Kind);
        // With no encounter active, combat events at or before the last cutoff belong to the
        // finished fight and are refused. Metadata still passes, so identities stay current.
        if (!isMetadata &&
            completedThrough is { } completionBoundary &&
            observation.Timestamp <= completionBoundary &&
            !isActive &&
            !allowSameTimestamp)
            return false;

        // During an encounter, non-metadata events older than its start are refused.
        if (isActive && observation.Timestamp < startedAt && !isMetadata)
            return false;

        // Une action de boss appartient au même combat, même au-delà du silence
        // de compétence tant que le boss est engagé envers un joueur.
        if (isActive &&
            engagedBosses.Count == 0 &&
            !isMetadata &&
            observation.Kind != CombatEventKind.CombatEnded &&
            observation.Timestamp - lastEventAt >= idleTimeout)
            completed.Add(FinishLocked(lastEventAt));

        // An explicit start always closes a running encounter first.
        if (observation.Kind == CombatEventKind.CombatStarted && isActive)
            completed.Add(FinishLocked(lastEventAt));

        // An encounter opened by healing alone is closed by the first startable damage, so the
        // damage begins a fresh encounter at its own time.
        if (isActive && !explicitStart && !hasDamage &&
            observation.Kind == CombatEventKind.Damage && canStartEncounter)
            completed.Add(FinishLocked(lastEventAt));

        // With no encounter active, an event that cannot start one still updates identity, ids and
        // effects, and may be buffered as a pre-combat action. A CombatEnded with nothing to end
        // is refused.
        if (!isActive && !isMetadata)
        {
            var startsEncounter = canStartEncounter && StartsCombat(observation);
            if (!startsEncounter)
            {
                if (observation.Kind == CombatEventKind.CombatEnded)
                    return false;

                UpdateIdentity(observation);
                RememberId(observation);
                ObserveEffectState(observation);
                BufferBeforeCombat(observation);
                return true;
            }

            // Begin runs before UpdateIdentity below, so per-encounter state is reset before the
            // starting event is recorded.
            Begin(observation);
        }

        UpdateIdentity(observation);
        RememberId(observation);
        ObserveEffectState(observation);
        if (isActive)
        {
            ObserveEngagement(observation);
            // True when this event is older than the previously stored one, which breaks time
            // order.
            var rewoundAfter = latestStoredAt is { } stored && observation.Timestamp < stored;
            if (observation.Kind == CombatEventKind.Damage)
                hasDamage = true;

            // Because && binds tighter than ||, any damage qualifies, but a heal only when
            // positive and before any damage. lastEventAt only moves forward.
            if (observation.Kind == CombatEventKind.Damage ||
                observation.Kind == CombatEventKind.Heal &&
                observation.Amount > 0 &&
                !hasDamage)
                if (observation.Timestamp > lastEventAt)
                    lastEventAt = observation.Timestamp;

            StoreObservation(observation);
            // Late events and summon mappings can change earlier attribution. While the log is
            // intact, pending events up to lastEventAt are released and the projection is rebuilt
            // from all confirmed stored events in time order. The released list is discarded
            // because those events are already stored.
            if (!truncatedLog &&
                (rewoundAfter || observation.Kind == CombatEventKind.SummonMapped))
            {
                TakePendingThrough(lastEventAt);
                projection = CreateProjection();
                projection.Append(events
                    .Where(e => IsConfirmed(e, lastEventAt))
                    .OrderBy(e => e.Timestamp)
                    .ToArray());
            }
            else
            {
                // Once the log has been trimmed, a rebuild would lose totals, so late events are
                // appended incrementally and a note is added.
                if (truncatedLog &&
                    (rewoundAfter || observation.Kind == CombatEventKind.SummonMapped))
                    AddQualityNote("Événement tardif après réduction du journal ; chronologie partiellement disponible");

                // Pending events released by this impact are appended before the impact itself,
                // keeping the projection in time order.
                if (IsConfirmed(observation, lastEventAt))
                {
                    projection.Append(TakePendingThrough(lastEventAt));
                    projection.Append([observation]);
                }
            }

            // Unconfirmed events wait here. For example, a cast at 12 s with lastEventAt at 10 s
            // waits for an impact at 12 s or later. The queue drops its oldest entry with a note
            // when full.
            if (!IsConfirmed(observation, lastEventAt))
            {
                if (pendingEvents.Count == maximumStoredEvents)
                {
                    pendingEvents.Dequeue();
                    AddQualityNote("Actions en attente tronquées avant confirmation par un impact");
                }

                pendingEvents.Enqueue(observation);
            }
        }

        // An explicit end finishes at its own timestamp, raised to lastEventAt if earlier.
        if (observation.Kind == CombatEventKind.CombatEnded && isActive)
        {
            completed.Add(FinishLocked(observation.Timestamp));
        }
        else if (isActive)
        {
            // Health readings feed the reset tracker. When it reports a reset of the engaged
            // bosses, the encounter ends and the cutoff moves to the later of the reset and the
            // last impact.
            ObserveBossReset(observation);
            if (bossResets.TryGetResetAt(engagedBosses, out var resetAt))
            {
                completed.Add(FinishLocked(lastEventAt));
                completedThrough = resetAt > lastEventAt ? resetAt : lastEventAt;
                allowEqualCompletionCutoff = false;
                // One full rotation of the queue keeps order while dropping actions at or before
                // the reset, so they cannot open the next pull.
                for (var count = preCombatEvents.Count; count > 0; count--)
                {
                    var buffered = preCombatEvents.Dequeue();
                    if (buffered.Timestamp > resetAt)
                        preCombatEvents.Enqueue(buffered);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Retourne le dernier instantané sans modifier l'état. L'état courant est
    /// maintenu par projection ; cette méthode ne relit jamais la rétention.
    /// </summary>
    public CombatSnapshot GetSnapshot(DateTimeOffset? now = null)
    {
        // Returns the held finished snapshot if there is one; otherwise builds a live view at now,
        // defaulting to the current UTC time.
        lock (gate)
            return completedSnapshot ?? BuildSnapshot(now ?? DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Finishes no earlier than the last impact and returns null when no encounter is active.
    /// </summary>
    public CombatSnapshot? Finish(DateTimeOffset? at = null)
    {
        CombatSnapshot? snapshot;
        lock (gate)
            snapshot = FinishLocked(at ?? lastEventAt);

        if (snapshot is not null)
            CombatCompleted?.Invoke(snapshot);

        return snapshot;
    }

    /// <summary>
    /// Un changement de scène termine d'abord le combat courant ; aucun résultat
    /// ancien ne peut ensuite être reconstruit ou réaffiché depuis l'état exposé.
    /// </summary>
    public CombatSnapshot? BeginScene(DateTimeOffset at)
    {
        if (at == default)
            return null;

        CombatSnapshot? finished;
        lock (gate)
        {
            // Scenes only move forward; an equal or earlier start does nothing and returns null.
            if (sceneStartedAt is { } current && at <= current)
                return null;

            // The running encounter is finished at its last impact before the scene state is cut.
            finished = FinishLocked(lastEventAt);
            sceneStartedAt = at;
            // Only entities whose identity was observed at or after the scene start survive, which
            // drops entries created only as targets. Their health and cooldowns are kept only when
            // observed at or after it.
            var recentEntities = entities
                .Where(pair => pair.Value.IdentityObservedAt is { } observed && observed >= at)
                .Select(pair => new KeyValuePair<int, EntityInfo>(
                    pair.Key,
                    pair.Value with
                    {
                        CurrentHp = pair.Value.HealthObservedAt >= at ? pair.Value.CurrentHp : null,
                        MaxHp = pair.Value.HealthObservedAt >= at ? pair.Value.MaxHp : null,
                        HealthObservedAt = pair.Value.HealthObservedAt >= at ? pair.Value.HealthObservedAt : default,
                        Cooldowns = pair.Value.Cooldowns
                            .Where(cooldown => cooldown.Value.ObservedAt >= at)
                            .ToDictionary(cooldown => cooldown.Key, cooldown => cooldown.Value)
                    }))
                .ToArray();
            // Summon mappings survive only when recorded at or after the scene start.
            var recentOwners = owners
                .Where(pair => ownerObservedAt.TryGetValue(pair.Key, out var observed) && observed >= at)
                .Select(pair => (pair.Key, pair.Value, ObservedAt: ownerObservedAt[pair.Key]))
                .ToArray();
            entities.Clear();
            foreach (var pair in recentEntities)
                entities[pair.Key] = pair.Value;
            owners.Clear();
            ownerObservedAt.Clear();
            foreach (var owner in recentOwners)
            {
                owners[owner.Key] = owner.Value;
                ownerObservedAt[owner.Key] = owner.ObservedAt;
            }
            // Buffers, pending actions, effect state, engagement and NPC deaths from the old scene
            // are dropped; duplicate-id memory is kept.
            preCombatEvents.Clear();
            pendingEvents.Clear();
            observedEffects.BeginScene(at);
            ClearEngagement();
            npcDeaths.Clear();
        }

        if (finished is not null)
            CombatCompleted?.Invoke(finished);

        return finished;
    }

    /// <summary>
    /// Closes an idle encounter from a timer when no boss is engaged, at the last impact rather
    /// than at now. With an 8 s timeout and the last impact at 100 s, a tick at 108 s finishes the
    /// encounter at 100 s.
    /// </summary>
    public void Tick(DateTimeOffset now)
    {
        CombatSnapshot? snapshot = null;
        lock (gate)
            if (isActive && engagedBosses.Count == 0 && now - lastEventAt >= idleTimeout)
                snapshot = FinishLocked(lastEventAt);

        if (snapshot is not null)
            CombatCompleted?.Invoke(snapshot);
    }

    public void MarkDataLoss(string reason)
    {
        lock (gate)
        {
            // A blank reason becomes a generic note; AddQualityNote ignores duplicates and
            // anything past 32 notes.
            var normalized = string.IsNullOrWhiteSpace(reason) ? "Données de capture incomplètes" : reason.Trim();
            AddQualityNote(normalized);
        }
    }

    /// <summary>
    /// Clears encounter, scene, cutoff, duplicate memory, buffers, effects and NPC deaths. Entity
    /// identities and summon owners are retained.
    /// </summary>
    public void Reset()
    {
        lock (gate)
        {
            combatId = Guid.NewGuid();
            startedAt = default;
            lastEventAt = default;
            endedAt = null;
            completedThrough = null;
            sceneStartedAt = null;
            completedSnapshot = null;
            isActive = false;
            allowEqualCompletionCutoff = true;
            events.Clear();
            eventIds.Clear();
            rememberedIds.Clear();
            qualityNotes.Clear();
            chronologicalEvents = true;
            latestStoredAt = null;
            truncatedLog = false;
            projection = null!;
            preCombatEvents.Clear();
            pendingEvents.Clear();
            explicitStart = false;
            hasDamage = false;
            observedEffects.Clear();
            ClearEngagement();
            npcDeaths.Clear();
        }
    }

    /// <summary>
    /// Oublie un combat déjà terminé sans détruire les identités de joueurs et
    /// de PNJ déjà observées, afin que les instantanés en cours de Reset()
    /// restent interprétables.
    /// </summary>
    public bool ClearCompletedCombat()
    {
        // Refuses while a fight is active or with no finished snapshot. The cutoff, scene,
        // duplicate ids, pre-combat buffer, effect state and NPC deaths are kept, so later events
        // are still filtered against the old cutoff.
        lock (gate)
        {
            if (isActive || completedSnapshot is null)
                return false;

            combatId = Guid.NewGuid();
            startedAt = default;
            lastEventAt = default;
            endedAt = null;
            completedSnapshot = null;
            events.Clear();
            qualityNotes.Clear();
            chronologicalEvents = true;
            latestStoredAt = null;
            truncatedLog = false;
            projection = null!;
            pendingEvents.Clear();
            explicitStart = false;
            hasDamage = false;
            ClearEngagement();
            return true;
        }
    }

    /// <summary>
    /// Resets per-encounter state and builds a projection anchored at the start. It then seeds the
    /// projection with buffered actions no later than the start and within PreCombatWindow, plus
    /// effects active at the start, in time order. These are stored too, so later rebuilds include
    /// them; older buffered actions are discarded.
    /// </summary>
    private void Begin(CombatEvent observation)
    {
        var timestamp = observation.Timestamp;
        combatId = Guid.NewGuid();
        startedAt = timestamp;
        lastEventAt = timestamp;
        endedAt = null;
        completedSnapshot = null;
        isActive = true;
        events.Clear();
        qualityNotes.Clear();
        chronologicalEvents = true;
        latestStoredAt = null;
        truncatedLog = false;
        explicitStart = observation.Kind == CombatEventKind.CombatStarted;
        hasDamage = observation.Kind == CombatEventKind.Damage;
        pendingEvents.Clear();
        ClearEngagement();
        // Created after startedAt is set, because CreateProjection passes the start time.
        projection = CreateProjection();

        var beforeCombatEvents = preCombatEvents
            .Where(e => e.Timestamp <= timestamp && timestamp - e.Timestamp <= PreCombatWindow)
            .Concat(observedEffects.AtEncounterStart(timestamp))
            .OrderBy(e => e.Timestamp)
            .ToArray();
        preCombatEvents.Clear();
        foreach (var beforeCombatEvent in beforeCombatEvents)
            StoreObservation(beforeCombatEvent);
        projection.Append(beforeCombatEvents);
        if (observedEffects.WasTruncated)
            AddQualityNote("État des effets tronqué ; présence partiellement disponible");
    }

    /// <summary>
    /// The end time is never before the last impact. Pending actions up to it are projected before
    /// the snapshot is built. Later ones go back to the pre-combat buffer, which keeps only casts,
    /// buffs and interrupts, so they may open the next encounter.
    /// </summary>
    private CombatSnapshot? FinishLocked(DateTimeOffset at)
    {
        if (!isActive)
            return null;

        endedAt = at < lastEventAt ? lastEventAt : at;
        projection.Append(TakePendingThrough(endedAt.Value));
        completedThrough = endedAt;
        allowEqualCompletionCutoff = true;
        isActive = false;
        completedSnapshot = BuildSnapshot(endedAt.Value);
        ClearEngagement();
        foreach (var pending in pendingEvents)
            BufferBeforeCombat(pending);
        pendingEvents.Clear();
        return completedSnapshot;
    }

    /// <summary>
    /// Before any encounter (default start) this returns a placeholder with no participants.
    /// Otherwise the end is endedAt, or, for an explicitly started live fight, the clock once past
    /// the last impact, else the last impact. With an explicit start at 10 s, last impact at 14 s
    /// and now at 20 s, the duration is 10 s; without one it is 4 s.
    /// </summary>
    private CombatSnapshot BuildSnapshot(DateTimeOffset now)
    {
        if (startedAt == default)
            return new CombatSnapshot(
                combatId,
                now,
                null,
                now,
                "En attente d'un combat",
                0,
                false,
                Array.Empty<ParticipantSnapshot>(),
                Array.Empty<CombatEvent>(),
                qualityNotes.Count > 0,
                QualityNote());

        var end = endedAt ?? (explicitStart && now > lastEventAt ? now : lastEventAt);
        // Events are filtered by confirmation at the end time and sorted only if some arrived out
        // of order.
        var confirmedEvents = events.Where(e => IsConfirmed(e, end));
        var orderedEvents = chronologicalEvents
            ? confirmedEvents.ToArray()
            : confirmedEvents.OrderBy(e => e.Timestamp).ToArray();
        var participants = projection.Build(end, now);

        return new CombatSnapshot(
            combatId,
            startedAt,
            endedAt,
            lastEventAt,
            projection.Title,
            Math.Max(0, (end - startedAt).TotalSeconds),
            isActive,
            participants,
            orderedEvents,
            qualityNotes.Count > 0 || projection.HasOverflow,
            projection.HasOverflow ? "Totaux hors limites ; valeurs plafonnées" : QualityNote());
    }

    private string? QualityNote()
        => qualityNotes.Count > 0 ? string.Join(" · ", qualityNotes) : null;

    private CombatProjection CreateProjection()
        => new(entities, owners, startedAt, maximumStoredEvents, encounterBossRoles, IsConfirmedDeadNpc);

    /// <summary>
    /// An NPC counts as dead only while no return to life has been recorded after its death.
    /// </summary>
    private bool IsConfirmedDeadNpc(int actorId)
        => npcDeaths.TryGetValue(actorId, out var death) && death.LifeReturnedAt is null;

    /// <summary>
    /// Explicitly started encounters confirm everything. Metadata and the kinds from BuffApplied to
    /// BuffRemoved in enum order are always confirmed; other events only at or before the given
    /// time.
    /// </summary>
    private bool IsConfirmed(CombatEvent e, DateTimeOffset through)
        => explicitStart || IsMetadata(e.Kind) ||
           (e.Kind is >= CombatEventKind.BuffApplied and <= CombatEventKind.BuffRemoved) ||
           e.Timestamp <= through;

    /// <summary>
    /// These kinds carry state rather than actions. They bypass the cutoff, start-time and idle
    /// checks and cannot start an encounter.
    /// </summary>
    private static bool IsMetadata(CombatEventKind kind)
        => kind is CombatEventKind.EntityDiscovered or CombatEventKind.SummonMapped or
            CombatEventKind.CooldownStarted or CombatEventKind.BattleStateUpdated or CombatEventKind.HealthUpdated;

    /// <summary>
    /// latestStoredAt follows the last stored event, not the maximum, and any step back marks the
    /// log unordered until the next Begin.
    /// </summary>
    private void StoreObservation(CombatEvent observation)
    {
        if (latestStoredAt is { } stored && observation.Timestamp < stored)
            chronologicalEvents = false;

        if (events.Count == maximumStoredEvents)
        {
            // Un flux continu ne retient pas les paquets au-delà de la fenêtre.
            // Les totaux restent intacts, mais le replay est plafonné.
            events.Dequeue();
            truncatedLog = true;
            AddQualityNote("Détail du journal tronqué ; totaux conservés");
        }

        events.Enqueue(observation);
        latestStoredAt = observation.Timestamp;
    }

    private void RememberId(CombatEvent observation)
    {
        // Events without an id are never deduplicated; with the default bound, 400,000 ids are
        // remembered.
        if (observation.EventId is not { Length: > 0 } id)
            return;

        eventIds.Add(id);
        rememberedIds.Enqueue(id);
        if (rememberedIds.Count > maximumStoredEvents * 2 && rememberedIds.Dequeue() is { } forgotten)
            eventIds.Remove(forgotten);
    }

    private void BufferBeforeCombat(CombatEvent observation)
    {
        // Only casts, buffs and interrupts are kept. Pruning removes front entries more than
        // PreCombatWindow older than the new one and stops at the first entry inside the window.
        if (observation.Kind is not (CombatEventKind.SkillCast or CombatEventKind.BuffApplied or CombatEventKind.Interrupt))
            return;

        while (preCombatEvents.TryPeek(out var oldest) &&
               observation.Timestamp - oldest.Timestamp > PreCombatWindow)
            preCombatEvents.Dequeue();

        if (preCombatEvents.Count == MaximumPreCombatEvents)
            preCombatEvents.Dequeue();

        preCombatEvents.Enqueue(observation);
    }

    private void ObserveEffectState(CombatEvent observation)
    {
        observedEffects.Observe(observation);
        if (observedEffects.WasTruncated)
            AddQualityNote("État des effets tronqué ; présence partiellement disponible");
    }

    /// <summary>
    /// Pending events at or before the cutoff are removed and returned in time order; later ones
    /// are re-queued in their original order.
    /// </summary>
    private IReadOnlyList<CombatEvent> TakePendingThrough(DateTimeOffset through)
    {
        if (pendingEvents.Count == 0)
            return Array.Empty<CombatEvent>();

        var confirmed = new List<CombatEvent>();
        for (var remaining = pendingEvents.Count; remaining > 0; remaining--)
        {
            var pending = pendingEvents.Dequeue();
            if (pending.Timestamp <= through)
                confirmed.Add(pending);
            else
                pendingEvents.Enqueue(pending);
        }

        return confirmed.OrderBy(e => e.Timestamp).ToArray();
    }

    /// <summary>
    /// At most 32 distinct notes are kept; others are silently dropped.
    /// </summary>
    private void AddQualityNote(string note)
    {
        if (qualityNotes.Count < 32 && !qualityNotes.Contains(note, StringComparer.Ordinal))
            qualityNotes.Add(note);
    }

    /// <summary>
    /// Only positive damage at least idleTimeout after the last impact, with a boss engaged,
    /// qualifies. When starting is allowed, the target is the candidate; otherwise only hits on a
    /// known player count and the attacker is the candidate. The candidate must be a named known
    /// boss, new to this encounter and differently named from every boss already in it; an unnamed
    /// earlier boss blocks the split.
    /// </summary>
    private bool IsSuccessiveBossImpact(CombatEvent observation, bool canStartEncounter)
    {
        if (!isActive ||
            engagedBosses.Count == 0 ||
            observation.Kind != CombatEventKind.Damage ||
            observation.Amount <= 0 ||
            observation.Timestamp - lastEventAt < idleTimeout)
            return false;

        if (!canStartEncounter && (!entities.TryGetValue(observation.TargetId, out var target) || target.IsPlayer != true))
            return false;

        var nextBossId = canStartEncounter ? observation.TargetId : observation.ActorId;
        if (encounterBossRoles.Contains(nextBossId) ||
            !IsKnownBoss(nextBossId) ||
            ObservedBossName(entities[nextBossId].Name) is not { } bossName)
            return false;

        foreach (var encounterBossId in encounterBossRoles)
        {
            var encounterBossName = ObservedBossName(entities[encounterBossId].Name);
            if (encounterBossName is null ||
                string.Equals(encounterBossName, bossName, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Blank names and the placeholders made by UpdateIdentity count as unknown, so they never
    /// separate encounters.
    /// </summary>
    private static string? ObservedBossName(string name)
    {
        var normalized = name.Trim();
        return normalized.Length == 0 ||
               normalized.StartsWith("Entité #", StringComparison.Ordinal) ||
               normalized.StartsWith("Cible #", StringComparison.Ordinal)
            ? null
            : normalized;
    }

    /// <summary>
    /// Damage engages both sides. A death is recorded only for an engaged entity and only if newer
    /// than its known death, preferring the target id when positive.
    /// </summary>
    private void ObserveEngagement(CombatEvent observation)
    {
        if (observation.Kind == CombatEventKind.Damage)
        {
            RecordImpact(observation.ActorId, observation.Timestamp);
            RecordImpact(observation.TargetId, observation.Timestamp);
        }
        else if (observation.Kind == CombatEventKind.Death)
        {
            var deadEntity = observation.TargetId > 0 ? observation.TargetId : observation.ActorId;
            if (engagedEntities.ContainsKey(deadEntity) &&
                (!defeatedEntities.TryGetValue(deadEntity, out var known) || observation.Timestamp > known))
            {
                defeatedEntities[deadEntity] = observation.Timestamp;
                RefreshBossEngagement(deadEntity);
            }
        }
    }

    /// <summary>
    /// Every impact reaches the reset tracker, even for id 0 or stale times, while the table keeps
    /// only the latest time per positive id. When full, new ids are ignored with a note, but known
    /// ids still update.
    /// </summary>
    private void RecordImpact(int actor, DateTimeOffset at)
    {
        bossResets.ObserveImpact(actor, at);
        if (actor <= 0 || engagedEntities.TryGetValue(actor, out var known) && at <= known)
            return;

        if (!engagedEntities.ContainsKey(actor) && engagedEntities.Count == MaximumEngagedEntities)
        {
            AddQualityNote("Suivi des adversaires tronqué ; séparation des combats partiellement disponible");
            return;
        }

        engagedEntities[actor] = at;
        RefreshBossEngagement(actor);
    }

    /// <summary>
    /// A live engaged opponent that is flagged boss, or already counted as one, is tracked again
    /// with its latest impact. Otherwise it leaves the live bosses and the tracker but stays in
    /// encounterBossRoles.
    /// </summary>
    private void RefreshBossEngagement(int actor)
    {
        if (IsLiveEngagedOpponent(actor) && (entities[actor].IsBoss || engagedBosses.Contains(actor)))
        {
            engagedBosses.Add(actor);
            encounterBossRoles.Add(actor);
            bossResets.Track(actor, engagedEntities[actor]);
        }
        else
        {
            engagedBosses.Remove(actor);
            bossResets.Forget(actor);
        }
    }

    private void ObserveBossReset(CombatEvent observation)
    {
        // Runs after UpdateIdentity, so the stored max HP already includes this observation's
        // reading.
        if ((observation.CurrentHp is not null || observation.MaxHp is not null) &&
            entities.TryGetValue(observation.ActorId, out var entity) &&
            observation.Timestamp >= entity.HealthObservedAt)
            bossResets.ObserveHealth(
                observation.ActorId,
                observation.Timestamp,
                observation.CurrentHp,
                entity.MaxHp);
    }

    /// <summary>
    /// Requires an active encounter, a positive engaged id known as a non-player and not a summon,
    /// and either no recorded defeat or an impact after it.
    /// </summary>
    private bool IsLiveEngagedOpponent(int actor) =>
        isActive &&
        actor > 0 &&
        engagedEntities.TryGetValue(actor, out var lastImpact) &&
        entities.TryGetValue(actor, out var entity) &&
        entity.IsPlayer == false &&
        !owners.ContainsKey(actor) &&
        (!defeatedEntities.TryGetValue(actor, out var knownDefeat) || knownDefeat < lastImpact);

    /// <summary>
    /// Clears per-encounter engagement only; npcDeaths is managed separately.
    /// </summary>
    private void ClearEngagement()
    {
        engagedEntities.Clear();
        defeatedEntities.Clear();
        engagedBosses.Clear();
        encounterBossRoles.Clear();
        bossResets.Clear();
    }

    /// <summary>
    /// A hit on a dead, non-summon NPC at or before its death is dropped unless it belongs to the
    /// encounter where the death was seen. A later hit is dropped until the NPC is seen alive. With
    /// death at 50 s and revival at 60 s, a hit at 55 s is dropped and one at 65 s counts.
    /// </summary>
    private bool IsDefeatedNpcImpact(CombatEvent observation) =>
        observation.Kind == CombatEventKind.Damage &&
        npcDeaths.TryGetValue(observation.TargetId, out var death) &&
        entities.TryGetValue(observation.TargetId, out var entity) &&
        entity.IsPlayer == false &&
        !owners.ContainsKey(observation.TargetId) &&
        (observation.Timestamp <= death.DeathAt
            ? !isActive || death.CombatId != combatId
            : death.LifeReturnedAt is null || observation.Timestamp < death.LifeReturnedAt);

    private void ObserveNpcLife(CombatEvent observation)
    {
        // A revival is a non-player observation after the death: a discovery without zero HP, or
        // any positive HP. An earlier revival time replaces a later one.
        if (npcDeaths.TryGetValue(observation.ActorId, out var death) &&
            observation.Timestamp > death.DeathAt &&
            (death.LifeReturnedAt is null || observation.Timestamp < death.LifeReturnedAt) &&
            entities.TryGetValue(observation.ActorId, out var destroyedEntity) &&
            destroyedEntity.IsPlayer == false &&
            !owners.ContainsKey(observation.ActorId) &&
            (observation.Kind == CombatEventKind.EntityDiscovered &&
                observation.IsPlayer == false &&
                observation.CurrentHp is not 0 ||
             observation.CurrentHp is > 0 &&
                observation.IsPlayer != true))
        {
            npcDeaths[observation.ActorId] = (death.DeathAt, observation.Timestamp, death.CombatId);
        }

        if (observation.Kind != CombatEventKind.Death)
            return;
        var defeated = observation.TargetId > 0 ? observation.TargetId : observation.ActorId;
        // A death is ignored if it predates the latest boss flag or impact, or a newer positive
        // health reading, or is not after a known death.
        if (!entities.TryGetValue(defeated, out var entity) ||
            entity.IsPlayer != false ||
            owners.ContainsKey(defeated) ||
            observation.Timestamp < entity.BossIdentityObservedAt ||
            (engagedEntities.TryGetValue(defeated, out var latestImpact) && observation.Timestamp < latestImpact) ||
            (entity.CurrentHp is > 0 && entity.HealthObservedAt > observation.Timestamp) ||
            (npcDeaths.TryGetValue(defeated, out var known) && observation.Timestamp <= known.DeathAt))
            return;

        // When full, the earliest recorded death is evicted to make room for a new NPC.
        if (npcDeaths.Count == MaximumEngagedEntities && !npcDeaths.ContainsKey(defeated))
            npcDeaths.Remove(npcDeaths.MinBy(pair => pair.Value.DeathAt).Key);

        // The active encounter id is stored so IsDefeatedNpcImpact can tell same-fight hits apart.
        npcDeaths[defeated] = (observation.Timestamp, null, isActive ? combatId : null);
    }

    private void UpdateIdentity(CombatEvent observation)
    {
        if (observation.ActorId > 0)
        {
            // Each actor record is rebuilt from its previous state. Player flag and identity time
            // change only on a discovery carrying a player flag. The boss flag changes on such
            // discoveries, or on any boss-flagged event not older than the last boss flag. Name,
            // class and local-player flag fall back to previous values, then to placeholders.
            entities.TryGetValue(observation.ActorId, out var previous);
            var usesObservedIdentity = observation.Kind == CombatEventKind.EntityDiscovered &&
                                       observation.IsPlayer is not null;
            var observedRelationshipCurrent = usesObservedIdentity ||
                                               observation.Timestamp >= (previous?.BossIdentityObservedAt ?? default);
            var usesObservedBossFlag = (usesObservedIdentity || observation.IsBoss) && observedRelationshipCurrent;
            var entity = new EntityInfo(
                observation.ActorName ?? previous?.Name ?? $"Entité #{observation.ActorId}",
                observation.ClassName ?? previous?.ClassName ?? "Inconnue",
                (usesObservedIdentity && observedRelationshipCurrent
                    ? observation.IsPlayer
                    : null) ?? previous?.IsPlayer,
                usesObservedBossFlag ? observation.IsBoss : previous?.IsBoss ?? false)
            {
                IdentityObservedAt = usesObservedIdentity && observedRelationshipCurrent
                    ? observation.Timestamp
                    : previous?.IdentityObservedAt,
                BossIdentityObservedAt = usesObservedBossFlag ? observation.Timestamp : previous?.BossIdentityObservedAt ?? default,
                CurrentHp = previous?.CurrentHp,
                MaxHp = previous?.MaxHp,
                IsLocalPlayer = observation.IsLocalPlayer ?? previous?.IsLocalPlayer ?? false,
                HealthObservedAt = previous?.HealthObservedAt ?? default,
                Cooldowns = previous?.Cooldowns ?? new Dictionary<uint, CooldownInfo>()
            };
            // Health merges only from readings not older than the stored one; a missing current or
            // max keeps the stored value.
            if ((observation.CurrentHp is not null || observation.MaxHp is not null) &&
                observation.Timestamp >= entity.HealthObservedAt)
                entity = entity with
                {
                    CurrentHp = observation.CurrentHp ?? entity.CurrentHp,
                    MaxHp = observation.MaxHp ?? entity.MaxHp,
                    HealthObservedAt = observation.Timestamp
                };

            // A reading older than the stored one for the same skill is ignored. The end time is
            // observation time plus remaining, clamped by AddClamped, and the dictionary is copied
            // before editing.
            if (observation.CooldownRemaining is { } remaining &&
                (!entity.Cooldowns.TryGetValue(observation.SkillId, out var knownCooldown) ||
                 knownCooldown.ObservedAt <= observation.Timestamp))
            {
                var cooldowns = new Dictionary<uint, CooldownInfo>(entity.Cooldowns);
                cooldowns[observation.SkillId] = new CooldownInfo(
                    observation.SkillId,
                    observation.SkillName ?? $"Compétence #{observation.SkillId}",
                    observation.Timestamp,
                    TimeWindows.AddClamped(observation.Timestamp, remaining));
                entity = entity with { Cooldowns = cooldowns };
            }
            entities[observation.ActorId] = entity;
        }

        // An unknown target gets a placeholder record; an existing record is never overwritten
        // here.
        if (observation.TargetId > 0 && !entities.ContainsKey(observation.TargetId))
            entities[observation.TargetId] = new EntityInfo(
                observation.TargetName ?? $"Cible #{observation.TargetId}",
                "Inconnue",
                null,
                false);

        // The latest summon mapping wins; an older mapping for the same summon is ignored.
        if (observation.Kind == CombatEventKind.SummonMapped &&
            observation.ActorId > 0 &&
            observation.OwnerId > 0 &&
            (!ownerObservedAt.TryGetValue(observation.ActorId, out var knownOwnerTime) ||
             observation.Timestamp >= knownOwnerTime))
        {
            owners[observation.ActorId] = observation.OwnerId;
            ownerObservedAt[observation.ActorId] = observation.Timestamp;
        }

        if (observation.ActorId > 0)
            RefreshBossEngagement(observation.ActorId);
        ObserveNpcLife(observation);
    }

    /// <summary>
    /// A heal starts combat only when enabled, positive and from a known source.
    /// </summary>
    private bool StartsCombat(CombatEvent e) =>
        e.Kind == CombatEventKind.Damage ||
        e.Kind == CombatEventKind.CombatStarted ||
        startOnHealing && e.Kind == CombatEventKind.Heal && e.Amount > 0 && !e.IsSourceUnknown;

    /// <summary>
    /// Rejects undefined kinds, default timestamps, negative ids, amounts, durations or health,
    /// HitCount outside 1 to 10,000, and current HP above max. Heals and casts from an unknown
    /// source need a target. Combat actions need a positive actor, except heals and casts from an
    /// unknown source that name a target.
    /// </summary>
    private static bool IsValid(CombatEvent e) =>
        Enum.IsDefined(e.Kind) &&
        e.Timestamp != default &&
        e.ActorId >= 0 &&
        e.TargetId >= 0 &&
        e.OwnerId >= 0 &&
        e.Amount >= 0 &&
        e.HitCount is > 0 and <= 10_000 &&
        (e.Duration is null || e.Duration >= TimeSpan.Zero) &&
        (e.CooldownRemaining is null || e.CooldownRemaining >= TimeSpan.Zero) &&
        e.CurrentHp is null or >= 0 &&
        e.MaxHp is null or >= 0 &&
        (e.CurrentHp is null || e.MaxHp is null || e.CurrentHp <= e.MaxHp) &&
        (e.Kind is not (CombatEventKind.Heal or CombatEventKind.SkillCast) ||
         !e.IsSourceUnknown || e.TargetId > 0) &&
        (e.Kind is not (CombatEventKind.Damage or CombatEventKind.Heal or CombatEventKind.SkillCast or CombatEventKind.BuffApplied or CombatEventKind.Interrupt) ||
         e.ActorId > 0 ||
         e.IsSourceUnknown && e.TargetId > 0 && (e.Kind is CombatEventKind.Heal or CombatEventKind.SkillCast));
}
