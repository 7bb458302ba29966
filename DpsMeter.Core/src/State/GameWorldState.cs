/*
 * Folds timestamped combat events and metadata observations into one model of known entities,
 * focus targets, world timers, group roster, party summary, local player, current map and server
 * clock offset, all guarded by a single lock. Each kind of fact keeps its own observation time, so
 * input older than the stored fact, or older than the last confirmed scene boundary, is dropped. A
 * confirmed scene boundary prunes entities, focus entries and roster actor ids seen before it.
 * GetSnapshot copies the state, chooses between the roster and the party summary, and fills member
 * ids, names and classes from known entities.
 */
namespace DpsMeter.Core.State;

using DpsMeter.Core.Models;

/// <summary>Owns chronologically ordered game metadata. Stale observations never replace newer facts.</summary>
public sealed class GameWorldState
{
    /// <summary>
    /// When a capped collection is full, a new key evicts the entry with the oldest timestamp;
    /// MaximumMembers instead rejects a whole roster that exceeds it.
    /// </summary>
    private const int MaximumFocus = 4096;
    private const int MaximumTimers = 1000;
    private const int MaximumMembers = 128;
    private const int MaximumEntities = 16384;

    /// <summary>
    /// Every public method takes this lock, and the private helpers assume it is already held.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<int, KnownEntity> entities = new();
    /// <summary>
    /// Holds the same keys as entities; every add or remove touches both, and eviction and scene
    /// pruning read these times.
    /// </summary>
    private readonly Dictionary<int, DateTimeOffset> entityObservedAt = new();
    private readonly Dictionary<int, EntityFocusObserved> focus = new();
    private readonly Dictionary<string, WorldTimerObserved> timers = new(StringComparer.Ordinal);
    private readonly Dictionary<(int Subgroup, int Slot), GroupMember> members = new();
    private IReadOnlyList<PartySummaryMember> partySummary = [];
    private DateTimeOffset partySummaryObservedAt;
    private bool hasCompleteRoster;
    private DateTimeOffset lastObservedAt;

    /// <summary>
    /// sceneObservedAt is the last confirmed scene boundary; most ingestion paths drop anything
    /// older than it.
    /// </summary>
    private DateTimeOffset rosterObservedAt, sceneObservedAt;
    private long groupId;
    private GroupKind groupKind;
    private bool hasGroup;
    private int? localPlayerId;
    private DateTimeOffset localObservedAt;
    private int? currentMapId;
    private DateTimeOffset mapObservedAt;
    private TimeSpan? serverClockOffset;

    public void Ingest(CombatEvent observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (gate)
        {
            // A local-player event older than the last local confirmation is dropped so a late
            // event cannot switch the local id back.
            if (observation.Timestamp < sceneObservedAt ||
                observation.IsLocalPlayer == true && observation.Timestamp < localObservedAt) return;
            ObserveAt(observation.Timestamp);
            if (observation.IsLocalPlayer == true && observation.ActorId > 0) ConfirmLocalPlayer(observation);
            RememberEntity(observation.ActorId, observation.ActorName, observation.ClassName,
                observation.IsPlayer, observation.IsBoss, observation.Timestamp);
            // The target carries no class, player flag or boss flag, so a nameless target is
            // skipped by RememberEntity and a named one keeps its existing class and flags.
            RememberEntity(observation.TargetId, observation.TargetName, null,
                null, false, observation.Timestamp);
        }
    }
    public void Ingest(GameMetadata observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (gate)
        {
            // lastObservedAt advances before any validation, so even rejected metadata moves it
            // forward.
            ObserveAt(observation.Timestamp);
            switch (observation)
            {
                case SceneChangedObserved scene:
                    // The map is updated by any scene observation, confirmed or not; equal
                    // timestamps let the later arrival win.
                    if (scene.MapId > 0 && scene.Timestamp >= mapObservedAt)
                    {
                        currentMapId = scene.MapId;
                        mapObservedAt = scene.Timestamp;
                    }
                    // Strictly newer, so repeating a boundary at the same time does not prune
                    // again.
                    if (scene.IsConfirmedBoundary && scene.Timestamp > sceneObservedAt)
                        BeginScene(scene.Timestamp);
                    return;
                case GroupRosterObserved roster:
                    ApplyRoster(roster);
                    return;
                case PartySummaryObserved summary:
                    ApplyPartySummary(summary);
                    return;
                case EntityFocusObserved entityFocus:
                    // Target id 0 is accepted; only negative targets and non-positive actors are
                    // rejected.
                    if (entityFocus.ActorId <= 0 || entityFocus.TargetId < 0) return;
                    if (entityFocus.Timestamp < sceneObservedAt) return;
                    // On equal timestamps the later arrival replaces the stored focus.
                    if (focus.TryGetValue(entityFocus.ActorId, out var current) && current.Timestamp > entityFocus.Timestamp) return;
                    if (focus.Count >= MaximumFocus && !focus.ContainsKey(entityFocus.ActorId))
                        focus.Remove(focus.MinBy(pair => pair.Value.Timestamp).Key);
                    focus[entityFocus.ActorId] = entityFocus;
                    return;
                case WorldTimerObserved timer:
                    if (string.IsNullOrWhiteSpace(timer.EventId)) return;
                    if (string.IsNullOrWhiteSpace(timer.Name)) return;
                    // Timers are keyed by EventId, are not filtered by scene boundary, and equal
                    // timestamps let the later arrival win.
                    if (timers.TryGetValue(timer.EventId, out var currentTimer) && currentTimer.Timestamp > timer.Timestamp) return;
                    if (timers.Count >= MaximumTimers && !timers.ContainsKey(timer.EventId))
                        timers.Remove(timers.MinBy(pair => pair.Value.Timestamp).Key);
                    timers[timer.EventId] = timer;
                    return;
                case ServerClockObserved clock:
                    // The offset is ServerTime minus local Timestamp, e.g. server 12:00:05 seen at
                    // 12:00:00 gives +5s; the latest arrival replaces it regardless of timestamp
                    // order.
                    serverClockOffset = clock.ServerTime - clock.Timestamp;
                    return;
            }
        }
    }
    public GameWorldSnapshot GetSnapshot()
    {
        lock (gate)
        {
            var rosterMembers = members.Values.OrderBy(member => member.Subgroup).ThenBy(member => member.Slot)
                .Select(ResolveMember).ToArray();
            // Operator precedence makes this: a summary exists and either there is no roster
            // group, or the group is a party whose roster is not complete.
            var usedPartySummary = partySummary.Count > 0 &&
                (!hasGroup || !hasCompleteRoster && groupKind == GroupKind.Party);
            GroupMember[] chosenMembers = rosterMembers;
            if (usedPartySummary)
            {
                // Summary members get subgroup 0 and 1-based slots by list position.
                var summaryMembers = partySummary.Select((member, index) => ResolveSummaryMember(member, index + 1)).ToArray();
                // If the roster contains the local player but the summary cannot place them, the
                // roster is kept instead.
                if (localPlayerId is { } rosterLocal && rosterMembers.Any(member => member.ActorId == rosterLocal) &&
                    !summaryMembers.Any(member => member.ActorId == localPlayerId)) usedPartySummary = false;
                else chosenMembers = summaryMembers;
            }
            // A summary-based group reports id 0 and kind Party; with neither a roster group nor a
            // summary the group is null.
            ObservedGroup? group = hasGroup || usedPartySummary
                ? new ObservedGroup(usedPartySummary ? 0 : groupId, usedPartySummary ? GroupKind.Party : groupKind, chosenMembers)
                {
                    IsLocalGroup = localPlayerId is { } local && chosenMembers.Any(member => member.ActorId == local)
                }
                : null;
            // Dictionaries are copied so later ingestion does not change the returned collections;
            // timers are ordered by StartsAt.
            return new GameWorldSnapshot(lastObservedAt, localPlayerId, group,
                new Dictionary<int, KnownEntity>(entities),
                new Dictionary<int, EntityFocusObserved>(focus),
                timers.Values.OrderBy(timer => timer.StartsAt).ToArray(),
                serverClockOffset)
            {
                CurrentMapId = currentMapId
            };
        }
    }
    /// <summary>Clears all observed state.</summary>
    public void Reset() { lock (gate) {
        entities.Clear(); entityObservedAt.Clear(); focus.Clear(); timers.Clear(); members.Clear(); lastObservedAt = default; rosterObservedAt = default; sceneObservedAt = default; partySummary = []; partySummaryObservedAt = default; hasCompleteRoster = false; localPlayerId = null; localObservedAt = default; currentMapId = null; mapObservedAt = default; serverClockOffset = null;
        // groupId and groupKind keep their values, but with hasGroup false they are ignored until
        // the next roster overwrites them.
        hasGroup = false;
    } }

    private void ApplyRoster(GroupRosterObserved roster)
    {
        // One invalid member rejects the whole roster; subgroup must be 0..8, slot 1..8, and actor
        // id 0 means an unknown id.
        if (roster.Timestamp < rosterObservedAt || roster.Timestamp < sceneObservedAt ||
            roster.GroupId < 0 || !Enum.IsDefined(roster.Kind) || roster.Members is null ||
            roster.Members.Count > MaximumMembers ||
            roster.Members.Any(member => member is null || member.ActorId < 0 ||
                member.Subgroup is < 0 or > 8 || member.Slot is < 1 or > 8)) return;
        // A complete empty roster means no group: the summary is dropped too, and its time is
        // pushed forward so older summaries are rejected later.
        if (roster.IsComplete && roster.Members.Count == 0)
        {
            members.Clear(); hasGroup = false; rosterObservedAt = roster.Timestamp;
            hasCompleteRoster = false; partySummary = [];
            if (roster.Timestamp > partySummaryObservedAt) partySummaryObservedAt = roster.Timestamp;
            return;
        }
        // A partial roster with no group id and a different kind than the current identified group
        // is ignored.
        if (hasGroup && !roster.IsComplete && roster.GroupId == 0 && groupId != 0 && roster.Kind != groupKind) return;
        // A partial roster with id 0 and the same kind inherits the current id, e.g. current Party
        // 42 plus partial Party 0 merges into group 42.
        var rosterGroupId = hasGroup && !roster.IsComplete && roster.GroupId == 0 && roster.Kind == groupKind ? groupId : roster.GroupId;
        // Slots are replaced when the group identity changes or the roster is complete; partial
        // rosters for the same group merge into existing slots and keep the previous completeness
        // flag.
        if (!hasGroup || groupId != rosterGroupId || groupKind != roster.Kind || roster.IsComplete)
        {
            members.Clear();
            hasCompleteRoster = roster.IsComplete;
        }
        hasGroup = true; groupId = rosterGroupId; groupKind = roster.Kind;
        rosterObservedAt = roster.Timestamp;
        foreach (var member in roster.Members)
        {
            var slot = (member.Subgroup, member.Slot);
            // An entry with neither id nor name leaves the slot's previous occupant in place.
            if (member.ActorId == 0 && string.IsNullOrWhiteSpace(member.Name)) continue;
            var observedMember = member;
            // A partial entry without an id keeps the slot's previous actor id when names agree
            // and that entity is not known to be a non-player.
            if (!roster.IsComplete && member.ActorId == 0 &&
                members.TryGetValue(slot, out var previous) && previous.ActorId > 0 &&
                entities.TryGetValue(previous.ActorId, out var previousEntity))
            {
                var observedName = member.Name ?? previous.Name ?? previousEntity.Name;
                var previousName = previousEntity.Name ?? previous.Name;
                if (observedName == previousName && previousEntity.IsPlayer != false &&
                    (previousEntity.Name is null || previousEntity.Name == member.Name))
                    observedMember = member with
                    {
                        ActorId = previous.ActorId,
                        ClassName = member.ClassName ?? previous.ClassName
                    };
            }
            // A positive actor id can occupy only one slot, so an actor moving slots is removed
            // from the old one.
            foreach (var stale in members.Where(pair => observedMember.ActorId > 0 &&
                pair.Value.ActorId == observedMember.ActorId && pair.Key != slot).Select(pair => pair.Key).ToArray())
                members.Remove(stale);
            members[slot] = observedMember;
            RememberEntity(observedMember.ActorId, observedMember.Name, observedMember.ClassName,
                true, false, roster.Timestamp);
        }
    }

    private void ApplyPartySummary(PartySummaryObserved summary)
    {
        // A summary is rejected if stale, over 6 members, has a blank name, or repeats a name; the
        // distinct count differing from the list count detects duplicates.
        if (summary.Timestamp < partySummaryObservedAt || summary.Timestamp < sceneObservedAt ||
            summary.Members is null || summary.Members.Count > 6 ||
            summary.Members.Any(member => member is null || string.IsNullOrWhiteSpace(member.Name)) ||
            summary.Members.Select(member => member.Name).Distinct(StringComparer.Ordinal).Count() != summary.Members.Count) return;
        partySummary = [.. summary.Members]; partySummaryObservedAt = summary.Timestamp;
    }

    private GroupMember ResolveSummaryMember(PartySummaryMember summary, int displayPosition)
    {
        var member = new GroupMember(0, summary.Name, summary.ClassName, 0, displayPosition);
        // Take(2) separates a unique match from an ambiguous one; only exactly one roster member
        // whose id is a known player with that name supplies the id.
        var matches = members.Values.Where(candidate => candidate.ActorId > 0 && candidate.Name == summary.Name &&
            entities.TryGetValue(candidate.ActorId, out var entity) && entity.IsPlayer == true && entity.Name == summary.Name).Take(2).ToArray();
        if (matches.Length == 1) member = member with { ActorId = matches[0].ActorId };
        // If the id is still 0, ResolveMember tries a unique player name across all entities.
        return ResolveMember(member);
    }

    private void BeginScene(DateTimeOffset at)
    {
        sceneObservedAt = at;
        // Entities last seen before the boundary are removed, except the local player.
        foreach (var actor in entities.Keys.Where(actor => actor != localPlayerId && entityObservedAt[actor] < at).ToArray())
        {
            entities.Remove(actor); entityObservedAt.Remove(actor);
        }
        foreach (var slot in members.Keys.ToArray())
        {
            var member = members[slot];
            // A member keeps its id if it is the local player or still a known player with a
            // matching name; otherwise the id is cleared but the slot and name stay for later
            // resolution.
            if (member.ActorId <= 0 || member.ActorId == localPlayerId) continue;
            if (entities.TryGetValue(member.ActorId, out var entity) && entity.IsPlayer == true &&
                (member.Name is null || entity.Name == member.Name)) continue;
            members[slot] = member with { ActorId = 0 };
        }
        foreach (var actor in focus.Where(pair => pair.Value.Timestamp < at).Select(pair => pair.Key).ToArray())
            focus.Remove(actor);
    }

    private void ConfirmLocalPlayer(CombatEvent observation)
    {
        // When the local id changes, roster slots holding the old id move to the new id if names
        // are compatible, and the old entity is forgotten.
        if (localPlayerId is { } previous && previous != observation.ActorId)
        {
            foreach (var slot in members.Keys.ToArray())
            {
                var member = members[slot];
                if (member.ActorId != previous) continue;
                if (observation.ActorName is null || member.Name is null || member.Name == observation.ActorName)
                    members[slot] = member with { ActorId = observation.ActorId };
            }
            entities.Remove(previous); entityObservedAt.Remove(previous);
        }
        localPlayerId = observation.ActorId; localObservedAt = observation.Timestamp;
    }

    private GroupMember ResolveMember(GroupMember member)
    {
        if (member.ActorId == 0 && member.Name is not null)
        {
            // Only a single player entity with exactly this name yields an id; two or more leave
            // it at 0.
            var matches = entities.Values.Where(entity => entity.IsPlayer == true && entity.Name == member.Name).Take(2).ToArray();
            if (matches.Length == 1) member = member with { ActorId = matches[0].Id };
        }
        if (!entities.TryGetValue(member.ActorId, out var entity)) return member;
        // Non-null entity name and class take precedence over the member's own values.
        return member with
        {
            Name = entity.Name ?? member.Name,
            ClassName = entity.ClassName ?? member.ClassName
        };
    }

    private void RememberEntity(int id, string? name, string? className, bool? isPlayer, bool boss, DateTimeOffset at)
    {
        if (id <= 0) return;
        // An observation carrying no information neither creates nor refreshes an entity.
        if (name is null && className is null && isPlayer is null && !boss) return;
        // Older than the last sighting of this id is ignored; equal timestamps are accepted.
        if (entityObservedAt.TryGetValue(id, out var previousAt) && at < previousAt) return;
        entities.TryGetValue(id, out var existing);
        // Eviction happens only when adding a new id at capacity, removing the entity with the
        // oldest sighting.
        if (entities.Count >= MaximumEntities && existing is null)
        {
            var oldest = entityObservedAt.MinBy(pair => pair.Value).Key;
            entities.Remove(oldest);
            entityObservedAt.Remove(oldest);
        }
        // New non-null values replace old ones and nulls keep the previous value; the boss flag,
        // once set, stays set until the entity is removed.
        entities[id] = new KnownEntity(id, name ?? existing?.Name, className ?? existing?.ClassName,
            isPlayer ?? existing?.IsPlayer, boss || existing?.IsBoss == true);
        entityObservedAt[id] = at;
    }

    private void ObserveAt(DateTimeOffset timestamp)
    {
        // lastObservedAt only moves forward, so it is the latest timestamp seen by any ingestion.
        if (timestamp > lastObservedAt) lastObservedAt = timestamp;
    }
}
