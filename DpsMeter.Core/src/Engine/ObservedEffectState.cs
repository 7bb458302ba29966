/*
 * Keeps the latest apply event for each effect key and the latest removal time for each key, so a
 * newly started encounter can be seeded with effects that are still running. Observe feeds both
 * maps from buff apply and remove events. A removal drops matching active entries and blocks any
 * apply timestamped before it. AtEncounterStart prunes expired entries and returns the rest;
 * BeginScene forgets anything older than the scene start. Both maps are capped, and evicting an
 * entry sets WasTruncated.
 */
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Engine;

/// <summary>
/// Tracks observed effects so that an encounter started mid-fight can report which effects are still active.
/// </summary>
internal sealed class ObservedEffectState
{
    /// <summary>
    /// Cap applied separately to each of the two maps.
    /// </summary>
    private const int MaximumEntries = 4096;
    private readonly Dictionary<EffectKey, CombatEvent> active = new();
    private readonly Dictionary<EffectKey, DateTimeOffset> removals = new();

    public bool WasTruncated { get; private set; }

    public void Observe(CombatEvent observation)
    {
        if (observation.Kind is not CombatEventKind.BuffApplied and not CombatEventKind.BuffRemoved)
            return;
        EffectKey key = Key(observation);
        if (observation.Kind == CombatEventKind.BuffRemoved)
        {
            // A removal older than the one already recorded is ignored, so out-of-order events
            // never move the removal time backwards.
            if (!removals.TryGetValue(key, out DateTimeOffset latest) || observation.Timestamp >= latest)
            {
                Bound(removals, key, pair => pair.Value);
                removals[key] = observation.Timestamp;
            }
            // Uses MatchesRemoval rather than key equality, so a removal with ActorId 0 clears
            // every source's copy; entries applied after the removal survive.
            foreach (KeyValuePair<EffectKey, CombatEvent> pair in active.Where(pair => MatchesRemoval(pair.Value, observation) && pair.Value.Timestamp <= observation.Timestamp).ToArray())
                active.Remove(pair.Key);
            return;
        }
        // An apply older than the stored one for the same key is discarded.
        if (active.TryGetValue(key, out CombatEvent? current) && current.Timestamp > observation.Timestamp)
            return;
        // Instance-keyed applies are also checked against effect-keyed removals, both for this
        // source and for source 0. Example: an apply at t=5 is dropped when a removal at t=7 is
        // recorded under any of these keys.
        EffectKey alias = new(observation.EffectId, observation.IsDebuff, observation.TargetId, 0, observation.ActorId);
        if (RemovedAfter(key, observation.Timestamp) || RemovedAfter(alias, observation.Timestamp) || RemovedAfter(alias with { Source = 0 }, observation.Timestamp))
            return;
        // Purges expired entries first, so Bound only evicts a live entry if the map is still
        // full.
        if (active.Count >= MaximumEntries && !active.ContainsKey(key))
        {
            foreach (EffectKey expired in active.Where(pair => ExpiresAt(pair.Value) <= observation.Timestamp).Select(pair => pair.Key).ToArray())
                active.Remove(expired);
        }
        Bound(active, key, pair => pair.Value.Timestamp);
        active[key] = observation;
    }

    /// <summary>
    /// Mutates state: expired entries are removed permanently, not just filtered out.
    /// </summary>
    public IReadOnlyList<CombatEvent> AtEncounterStart(DateTimeOffset at)
    {
        foreach (EffectKey expired in active.Where(pair => ExpiresAt(pair.Value) <= at).Select(pair => pair.Key).ToArray())
            active.Remove(expired);
        return active.Values.Where(observation => observation.Timestamp <= at).OrderBy(observation => observation.Timestamp).Select(observation => observation with { IsInitialState = true }).ToArray();
    }

    public void BeginScene(DateTimeOffset at)
    {
        foreach (EffectKey stale in active.Where(pair => pair.Value.Timestamp < at).Select(pair => pair.Key).ToArray())
            active.Remove(stale);
        foreach (EffectKey stale in removals.Where(pair => pair.Value < at).Select(pair => pair.Key).ToArray())
            removals.Remove(stale);
        WasTruncated = false;
    }

    public void Clear() { active.Clear(); removals.Clear(); WasTruncated = false; }

    private bool RemovedAfter(EffectKey key, DateTimeOffset at) => removals.TryGetValue(key, out DateTimeOffset observed) && observed > at;
    /// <summary>
    /// Does nothing below the cap or when overwriting an existing key; otherwise evicts the entry
    /// with the smallest observedAt.
    /// </summary>
    private void Bound<T>(Dictionary<EffectKey, T> entries, EffectKey key, Func<KeyValuePair<EffectKey, T>, DateTimeOffset> observedAt)
    {
        if (entries.Count < MaximumEntries || entries.ContainsKey(key))
            return;
        entries.Remove(entries.MinBy(observedAt).Key);
        WasTruncated = true;
    }

    private static bool MatchesRemoval(CombatEvent active, CombatEvent removal) => active.TargetId == removal.TargetId && (removal.EffectInstanceId > 0
        ? active.EffectInstanceId == removal.EffectInstanceId
        : active.EffectId == removal.EffectId && active.IsDebuff == removal.IsDebuff && (removal.ActorId == 0 || active.ActorId == removal.ActorId));

    /// <summary>
    /// An effect with no duration never expires here.
    /// </summary>
    private static DateTimeOffset ExpiresAt(CombatEvent observation) => observation.Duration is { } duration ? TimeWindows.AddClamped(observation.Timestamp, duration) : DateTimeOffset.MaxValue;

    /// <summary>
    /// A positive instance id identifies the effect on its target alone, ignoring effect, debuff
    /// flag and source.
    /// </summary>
    private static EffectKey Key(CombatEvent observation) => observation.EffectInstanceId > 0
        ? new EffectKey(0, false, observation.TargetId, observation.EffectInstanceId, 0)
        : new EffectKey(observation.EffectId, observation.IsDebuff, observation.TargetId, 0, observation.ActorId);

    private readonly record struct EffectKey(int Effect, bool IsDebuff, int Target, int Instance, int Source);
}
