/*
 * Tracks the local character's familiar levels and soul counts from a stream of timestamped game
 * observations, along with a per-scene map of NPC templates and the selected target. Ingest
 * dispatches each observation by type. A full collection replaces every counter, while level and
 * soul updates patch them. All three are dropped if they are older than the last progress time.
 * Until identity is confirmed, updates only mark data as lost, unless a collection arrived while
 * waiting. Checkpoints can be made once both identity and a collection are known, and can be
 * restored only into an untouched instance.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Core.State;

public sealed class FamiliarProgressState
{
    private readonly Dictionary<int, int> levels = new();
    private readonly Dictionary<int, int> souls = new();
    /// <summary>
    /// Actor id to its latest template, capped at 16,384 entries by evicting the entry with the
    /// oldest timestamp; cleared on a confirmed scene change or character change.
    /// </summary>
    private readonly Dictionary<int, NpcTemplateObserved> templates = new();
    /// <summary>
    /// Actor id to despawn time; later template or target observations for that actor are accepted
    /// only when strictly newer than this time.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> retiredActors = new();
    /// <summary>
    /// Familiars whose soul delta would leave the 0..int.MaxValue range; they report stale until
    /// the next full collection or character change.
    /// </summary>
    private readonly HashSet<int> staleCounters = new();
    /// <summary>
    /// Recently seen observation ids, bounded FIFO-style through deliveryOrder to 8,192 entries, so
    /// redelivered level or soul updates are applied once.
    /// </summary>
    private readonly HashSet<string> deliveries = new(StringComparer.Ordinal);
    private readonly Queue<string> deliveryOrder = new();
    /// <summary>
    /// Any observation older than the last confirmed scene change is ignored outright.
    /// </summary>
    private DateTimeOffset sceneAt;
    private DateTimeOffset identityAt;
    private DateTimeOffset progressAt;
    private DateTimeOffset selectedAt;
    private (string Name, int ServerId)? character;
    private int? localActorId;
    private bool awaitingIdentity = true;
    private bool hasCollection;
    private bool lostData;
    /// <summary>
    /// Set when a collection arrives while identity is unknown; it lets updates apply and stops
    /// ConfirmCharacter from wiping that collection.
    /// </summary>
    private bool pendingCollectionIdentity;
    public int SelectedTargetId { get; private set; }
    public int? SelectedTemplateId => templates.TryGetValue(SelectedTargetId, out var value) ? value.TemplateId : null;

    public FamiliarProgressSnapshot GetProgress(int familiarId)
    {
        int? soulCount = souls.TryGetValue(familiarId, out var soulsValue) ? soulsValue : null;
        // With a collection loaded, a familiar that has a soul count but no level row reports
        // level 0; for example, souls {12: 5} and no level for 12 gives (0, 5).
        int? level = levels.TryGetValue(familiarId, out var levelValue) ? levelValue : hasCollection && soulCount is not null ? 0 : null;
        // The stale flag is set when there is no collection, data was lost, the counter
        // overflowed, or identity is unknown without a pending collection (&& binds before ||).
        return new FamiliarProgressSnapshot(
            level,
            soulCount,
            !hasCollection || lostData || staleCounters.Contains(familiarId) || awaitingIdentity && !pendingCollectionIdentity);
    }

    public void Ingest(GameMetadata observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (observation.Timestamp < sceneAt) return;
        switch (observation)
        {
            case FamiliarCollectionObserved collection: ApplyCollection(collection); return;
            case FamiliarSoulNotificationObserved change: ApplySoulChange(change.Timestamp, change.Values, change.ObservationId, false); return;
            case FamiliarSoulConsumptionObserved change: ApplySoulChange(change.Timestamp, change.Values, change.ObservationId, true); return;
            case FamiliarLevelObserved level: ApplyLevel(level); return;
            case ActorFamiliarLevelObserved actor: ApplyActorLevel(actor); return;
            case LocalCharacterObserved own: ConfirmCharacter(own); return;
            case ActorDespawnObserved despawn: ForgetActor(despawn.ActorId, despawn.Timestamp); return;
            // Unconfirmed scene changes are ignored; a confirmed one with a timestamp equal to
            // sceneAt matches no case and is also ignored.
            case SceneChangedObserved scene when !scene.IsConfirmedBoundary:
                return;
            case SceneChangedObserved scene when scene.Timestamp > sceneAt:
                sceneAt = scene.Timestamp;
                templates.Clear();
                retiredActors.Clear();
                ClearTarget(scene.Timestamp);
                localActorId = null;
                awaitingIdentity = true;
                pendingCollectionIdentity = false;
                return;
            // Only positive actor ids with template ids in [2,000,000, 3,000,000) are kept, and
            // never for an actor retired at or after this timestamp.
            case NpcTemplateObserved template
                when template.ActorId > 0
                    && template.TemplateId is >= 2000000 and < 3000000
                    && (!retiredActors.TryGetValue(template.ActorId, out var retired) || retired < template.Timestamp):
                if (templates.TryGetValue(template.ActorId, out var previous))
                {
                    if (previous.Timestamp > template.Timestamp) return;
                    // A different template for the selected actor means the selection no longer
                    // points at the same NPC, so it is cleared.
                    if (previous.TemplateId != template.TemplateId && SelectedTargetId == template.ActorId)
                        ClearTarget(template.Timestamp);
                }
                else if (templates.Count >= 16_384)
                {
                    // Linear scan for the oldest entry; runs only when a new actor arrives at the
                    // cap.
                    var evicted = templates.MinBy(pair => pair.Value.Timestamp).Key;
                    templates.Remove(evicted);
                    if (SelectedTargetId == evicted) ClearTarget(template.Timestamp);
                }
                templates[template.ActorId] = template;
                return;
            // A target id of 0 is accepted and acts as "no target"; older selections than the last
            // set or clear are dropped.
            case SelectedTargetObserved target
                when target.TargetId >= 0
                    && target.Timestamp >= selectedAt
                    && (!retiredActors.TryGetValue(target.TargetId, out var retired) || retired < target.Timestamp):
                SelectedTargetId = target.TargetId;
                selectedAt = target.Timestamp;
                return;
        }
    }

    public void ForgetActor(int actorId, DateTimeOffset at)
    {
        // Retirement is skipped if any newer template, selection or retirement for this actor
        // exists, so out-of-order despawns cannot erase newer data.
        if (actorId <= 0 || at < sceneAt) return;
        if (templates.TryGetValue(actorId, out var template) && template.Timestamp > at) return;
        if (SelectedTargetId == actorId && selectedAt > at) return;
        if (retiredActors.TryGetValue(actorId, out var retired) && retired > at) return;
        // At the cap, the retirement with the earliest time is evicted before a new actor is
        // added.
        if (retiredActors.Count >= 16_384 && !retiredActors.ContainsKey(actorId))
            retiredActors.Remove(retiredActors.MinBy(pair => pair.Value).Key);
        retiredActors[actorId] = at;
        templates.Remove(actorId);
        if (SelectedTargetId == actorId) ClearTarget(at);
    }

    public void MarkDataLoss() => lostData = true;

    public FamiliarProgressCheckpoint? CreateCheckpoint()
    {
        // Returns null unless a collection, confirmed identity, character and local actor id are
        // all present.
        if (!hasCollection || awaitingIdentity || character is not { } own || localActorId is not { } actorId) return null;
        var checkpoint = new FamiliarProgressCheckpoint(
            own.Name,
            own.ServerId,
            actorId,
            progressAt > identityAt ? progressAt : identityAt,
            levels.OrderBy(pair => pair.Key).Select(pair => new FamiliarLevel(pair.Key, pair.Value)).ToArray().AsReadOnly(),
            souls.OrderBy(pair => pair.Key).Select(pair => new FamiliarSoulCount(pair.Key, pair.Value)).ToArray().AsReadOnly());
        return checkpoint.IsValid() ? checkpoint : null;
    }

    public bool RestoreCheckpoint(FamiliarProgressCheckpoint? checkpoint)
    {
        // Restoring is refused unless the instance is in its constructed or Reset state, so live
        // data is never mixed with a checkpoint.
        if (checkpoint is null || !checkpoint.IsValid() || !IsEmpty()) return false;
        foreach (var level in checkpoint.Levels) levels.Add(level.FamiliarId, level.Level);
        foreach (var count in checkpoint.Souls) souls.Add(count.FamiliarId, count.Souls);
        character = (checkpoint.CharacterName, checkpoint.ServerId);
        localActorId = checkpoint.ActorId;
        // Every clock starts at the checkpoint time, so observations older than it are discarded.
        sceneAt = identityAt = progressAt = selectedAt = checkpoint.ObservedAt;
        hasCollection = true;
        awaitingIdentity = pendingCollectionIdentity = false;
        // Restored counts report stale until a fresh collection clears lostData.
        lostData = true;
        return true;
    }

    private bool IsEmpty() =>
        !hasCollection && !lostData && !pendingCollectionIdentity && awaitingIdentity && character is null &&
        localActorId is null && SelectedTargetId == 0 && sceneAt == default && identityAt == default &&
        progressAt == default && selectedAt == default && levels.Count == 0 && souls.Count == 0 &&
        templates.Count == 0 && retiredActors.Count == 0 && staleCounters.Count == 0 && deliveries.Count == 0 &&
        deliveryOrder.Count == 0;

    public void Reset()
    {
        levels.Clear(); souls.Clear(); templates.Clear(); retiredActors.Clear(); staleCounters.Clear();
        deliveries.Clear(); deliveryOrder.Clear(); sceneAt = identityAt = progressAt = selectedAt = default;
        character = null; localActorId = null; hasCollection = lostData = pendingCollectionIdentity = false;
        awaitingIdentity = true; SelectedTargetId = 0;
    }

    /// <summary>
    /// Keeps selectedAt monotonic, so a target selection older than the clear cannot restore the
    /// old target.
    /// </summary>
    private void ClearTarget(DateTimeOffset at)
    {
        SelectedTargetId = 0;
        if (at > selectedAt) selectedAt = at;
    }

    private void ConfirmCharacter(LocalCharacterObserved own)
    {
        if (own.Timestamp < identityAt || own.ActorId <= 0 || own.ServerId is <= 0 or > ushort.MaxValue ||
            string.IsNullOrWhiteSpace(own.Name)) return;
        var next = (own.Name, own.ServerId);
        // A different name or server wipes all counters and actor data, unless a collection
        // arrived while identity was unknown; that collection is kept for the new character.
        if (character is { } previous && (previous.Name != next.Name || previous.ServerId != next.ServerId) && !pendingCollectionIdentity)
        {
            levels.Clear(); souls.Clear(); staleCounters.Clear(); hasCollection = lostData = false;
            templates.Clear(); retiredActors.Clear(); ClearTarget(own.Timestamp);
        }
        character = next;
        localActorId = own.ActorId;
        identityAt = own.Timestamp;
        awaitingIdentity = pendingCollectionIdentity = false;
    }

    private void ApplyCollection(FamiliarCollectionObserved collection)
    {
        // The whole collection is dropped if any list is null, exceeds 2,048 rows, has a
        // non-positive id or level, a negative soul count, or duplicate ids.
        if (collection.Timestamp < progressAt || collection.Levels == null || collection.Souls == null ||
            collection.Levels.Count > 2048 || collection.Souls.Count > 2048 ||
            collection.Levels.Any(row => row == null || row.FamiliarId <= 0 || row.Level <= 0) ||
            collection.Souls.Any(row => row == null || row.FamiliarId <= 0 || row.Souls < 0) ||
            collection.Levels.Select(row => row.FamiliarId).Distinct().Count() != collection.Levels.Count ||
            collection.Souls.Select(row => row.FamiliarId).Distinct().Count() != collection.Souls.Count) return;
        levels.Clear();
        souls.Clear();
        staleCounters.Clear();
        foreach (var entry in collection.Levels) levels.Add(entry.FamiliarId, entry.Level);
        foreach (var entry in collection.Souls) souls.Add(entry.FamiliarId, entry.Souls);
        hasCollection = true;
        lostData = false;
        progressAt = collection.Timestamp;
        pendingCollectionIdentity = awaitingIdentity;
    }

    private void ApplyLevel(FamiliarLevelObserved observation)
    {
        // The delivery id is recorded only after the other checks pass, and stays recorded even
        // when the update is then discarded for lack of identity.
        if (observation.Timestamp < progressAt || observation.FamiliarId <= 0 || observation.Level <= 0 || !RememberDelivery(observation.ObservationId)) return;
        if (awaitingIdentity && !pendingCollectionIdentity) lostData = true; else
        {
            // A new familiar beyond 2,048 tracked levels is not stored; the loss is flagged
            // instead.
            if (levels.Count >= 2048 && !levels.ContainsKey(observation.FamiliarId)) { MarkDataLoss(); return; }
            levels[observation.FamiliarId] = observation.Level;
            progressAt = observation.Timestamp;
        }
    }

    private void ApplyActorLevel(ActorFamiliarLevelObserved observation)
    {
        // Only level changes for the confirmed local actor, at or after identity confirmation, are
        // applied as own progress.
        if (!awaitingIdentity && localActorId is { } actorId && observation.ActorId == actorId && observation.Timestamp >= identityAt)
            ApplyLevel(new FamiliarLevelObserved(observation.Timestamp, observation.FamiliarId, observation.Level, observation.ObservationId));
    }

    private void ApplySoulChange(DateTimeOffset at, IReadOnlyList<FamiliarSoulCount>? values, string? observationId, bool consume)
    {
        if (at < progressAt || values == null || values.Count > 2048 || values.Any(row => row == null || row.FamiliarId <= 0 || row.Souls < 0) ||
            values.Select(row => row.FamiliarId).Distinct().Count() != values.Count || !RememberDelivery(observationId)) return;
        // Deltas need a baseline from a collection; without one they are dropped silently.
        if (!hasCollection) return;
        if (awaitingIdentity && !pendingCollectionIdentity) { lostData = true; return; }
        foreach (var row in values)
        {
            // Familiars absent from the collection are skipped rather than created from a delta.
            if (!souls.TryGetValue(row.FamiliarId, out var current)) continue;
            // The sum is computed in long, so overflow is detectable; for example, current 10 with
            // 15 consumed gives -5, which marks the familiar stale and leaves its count at 10.
            long next = consume ? (long)current - row.Souls : (long)current + row.Souls;
            if (next is < 0 or > int.MaxValue) staleCounters.Add(row.FamiliarId);
            else souls[row.FamiliarId] = (int)next;
        }
        progressAt = at;
    }

    private bool RememberDelivery(string? observationId)
    {
        // Observations without an id are always accepted and never deduplicated.
        if (observationId is not { Length: > 0 } id) return true;
        if (!deliveries.Add(id)) return false;
        deliveryOrder.Enqueue(id);
        // The 8,193rd id evicts the oldest one, which could then be accepted again.
        if (deliveryOrder.Count > 8192) deliveries.Remove(deliveryOrder.Dequeue());
        return true;
    }
}
