/*
 * Builds, for one player, the healing and damage they received broken down by source, using a
 * combat snapshot's event list and participant totals. A first pass over events records owner
 * links from buff events, plus the names and classes seen, so amounts from an owned entity are
 * credited to its owner. Per-target participant healing replaces event-derived healing when it
 * exists. Each breakdown gets an extra line when the player's recorded total exceeds what was
 * matched to sources.
 */
using DpsMeter.Core.Models;
using DpsMeter.Core.State;

namespace DpsMeter.Desktop.Presentation;

public sealed record ReceivedBreakdown(long Total, IReadOnlyList<ReceivedSource> Sources)
{
    /// <summary>
    /// Missing attribution and unknown source are kept apart: a line counts here only when it lacks
    /// attribution and is not flagged as the unknown-source line.
    /// </summary>
    public bool HasMissingAttribution => Sources.Any(source => !source.HasAttribution && !source.IsSourceUnknown);
    public bool HasUnknownSource => Sources.Any(static source => source.IsSourceUnknown);
}

public sealed record PlayerReceipts(ReceivedBreakdown Healing, ReceivedBreakdown Damage);

public static class ReceivedProjection
{
    /// <summary>
    /// When knownEntities is given, its names and classes take precedence over participant and
    /// event data for each source.
    /// </summary>
    public static PlayerReceipts ForPlayer(
        CombatSnapshot snapshot,
        int playerId,
        IReadOnlyDictionary<int, KnownEntity>? knownEntities = null)
    {
        var owners = new Dictionary<int, int>();
        var observedNames = new Dictionary<int, string>();
        var observedClasses = new Dictionary<int, string>();
        foreach (var evt in snapshot.Events)
        {
            // Later events overwrite earlier ones, so each id keeps the last owner, name and class
            // seen; ids of zero or below are ignored.
            if (evt.Kind == CombatEventKind.BuffApplied && evt.ActorId > 0 && evt.OwnerId > 0)
                owners[evt.ActorId] = evt.OwnerId;
            if (evt.ActorId > 0 && !string.IsNullOrWhiteSpace(evt.ActorName))
                observedNames[evt.ActorId] = evt.ActorName;
            if (evt.TargetId > 0 && !string.IsNullOrWhiteSpace(evt.TargetName))
                observedNames[evt.TargetId] = evt.TargetName;
            if (evt.ActorId > 0 && !string.IsNullOrWhiteSpace(evt.ClassName))
                observedClasses[evt.ActorId] = evt.ClassName!;
        }

        // Follows the owner chain to its root, e.g. 7→3→1 yields 1; the seen set stops on a cycle
        // such as 5→6→5, which returns 5 instead of looping forever.
        int ResolveOwner(int actor)
        {
            if (!owners.ContainsKey(actor)) return actor;
            var seen = new HashSet<int>();
            while (owners.TryGetValue(actor, out var owner) && seen.Add(actor)) actor = owner;
            return actor;
        }

        var healing = new Dictionary<int, (decimal Amount, long? Hits)>();
        var damage = new Dictionary<int, (decimal Amount, long? Hits)>();
        foreach (var evt in snapshot.Events)
        {
            // Only positive heals and damage whose target resolves to the player are counted, so
            // hits on entities the player owns count as received by the player.
            if (evt.Amount <= 0 || evt.Kind is not (CombatEventKind.Heal or CombatEventKind.Damage) ||
                ResolveOwner(evt.TargetId) != playerId) continue;
            var bucket = evt.Kind == CombatEventKind.Heal ? healing : damage;
            // All events flagged as unknown-source pool under key 0, which Build labels as the
            // unknown source.
            var source = evt.IsSourceUnknown ? 0 : ResolveOwner(evt.ActorId);
            var current = bucket.GetValueOrDefault(source);
            // Each event adds at least one hit, so a HitCount of zero or less still counts as one.
            bucket[source] = (current.Amount + evt.Amount, (current.Hits ?? 0) + Math.Max(1, evt.HitCount));
        }

        var participants = snapshot.Participants
            .GroupBy(p => p.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var player = participants.GetValueOrDefault(playerId);

        // Placeholder labels starting with "Entité #" or "Cible #" count as no name, so a real
        // name from a later lookup can win.
        static string? RealName(string? name) => !string.IsNullOrWhiteSpace(name) &&
            !name.StartsWith("Entité #", StringComparison.OrdinalIgnoreCase) &&
            !name.StartsWith("Cible #", StringComparison.OrdinalIgnoreCase) ? name : null;
        foreach (var target in snapshot.Participants.SelectMany(participant => participant.Targets))
        {
            // TryAdd keeps names already seen in events; target snapshot names only fill gaps.
            if (RealName(target.Name) is { } observedName) observedNames.TryAdd(target.Id, observedName);
        }
        static decimal ObservedHealingFor(TargetSnapshot target) => target.Healing;

        // Sums each participant's per-target healing toward the player, merging participants that
        // share an id.
        var healingBySource = snapshot.Participants
            .Select(participant => (Id: participant.Id, Amount: participant.Targets.Where(target => target.Id == playerId).Sum(ObservedHealingFor)))
            .Where(source => source.Amount > 0)
            .GroupBy(source => source.Id)
            .ToDictionary(group => group.Key, group => group.Sum(source => source.Amount));
        // Participant figures replace event-derived healing. A raw hit count is kept only when its
        // amount matches exactly, since otherwise the hits would describe a different amount.
        if (healingBySource.Count > 0)
        {
            var rawHealing = healing;
            healing = healingBySource.ToDictionary(
                source => source.Key,
                source =>
                {
                    var raw = rawHealing.GetValueOrDefault(source.Key);
                    return (source.Value, raw.Amount == source.Value ? raw.Hits : null);
                });
            var unknown = rawHealing.GetValueOrDefault(0);
            // Unknown-source healing is kept only up to what the player's total leaves
            // unattributed: total 1000, attributed 700 and unknown 500 give 300 with no hit count,
            // because 500 exceeds the 300 remainder.
            var remainder = Math.Max(0m, (player?.HealingReceived ?? 0) - healingBySource.Values.Sum());
            if (unknown.Amount > 0 && remainder > 0)
                healing[0] = (Math.Min(remainder, unknown.Amount), unknown.Amount <= remainder ? unknown.Hits : null);
        }

        ReceivedBreakdown Build(
            Dictionary<int, (decimal Amount, long? Hits)> observations,
            long total)
        {
            var sources = observations
                .Select(entry =>
                {
                    var participant = participants.GetValueOrDefault(entry.Key);
                    var known = knownEntities?.GetValueOrDefault(entry.Key);
                    // Prefers the first non-placeholder name from known entities, then
                    // participants, then observed names, and only then accepts a placeholder or an
                    // id-based label.
                    var name = entry.Key == 0
                        ? "Source inconnue"
                        : RealName(known?.Name) ?? RealName(participant?.Name) ?? RealName(observedNames.GetValueOrDefault(entry.Key)) ??
                          participant?.Name ?? observedNames.GetValueOrDefault(entry.Key) ?? (entry.Key <= 0 ? "Source non identifiée" : $"Entité #{entry.Key}");
                    var className = known?.ClassName ?? participant?.ClassName ?? observedClasses.GetValueOrDefault(entry.Key) ?? "Inconnu";
                    // Amounts and hits are capped at the largest long and int values instead of
                    // overflowing.
                    var amount = (long)Math.Min(long.MaxValue, entry.Value.Amount);
                    return new ReceivedSource(
                        entry.Key, name, className, amount,
                        entry.Value.Hits is { } hits ? (int)Math.Min(int.MaxValue, hits) : null,
                        CombatRate.PerSecond(amount, snapshot.DurationSeconds),
                        total > 0 ? Math.Clamp((double)amount / total, 0, 1) : 0,
                        entry.Key > 0) { IsSourceUnknown = entry.Key == 0 };
                })
                .OrderByDescending(source => source.Amount)
                .ThenBy(source => source.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var observedTotal = observations.Values.Sum(static observation => observation.Amount);
            // The unmatched rest of the recorded total becomes a trailing id-0 line added after
            // sorting, e.g. total 1000 with 850 observed adds 150.
            if (total > observedTotal)
            {
                var unavailable = (long)(total - observedTotal);
                sources.Add(new ReceivedSource(
                    0, "Provenance non disponible", "Inconnu", unavailable, null,
                    CombatRate.PerSecond(unavailable, snapshot.DurationSeconds), unavailable / (double)total,
                    false));
            }

            return new ReceivedBreakdown(total, sources);
        }

        return new PlayerReceipts(Build(healing, player?.HealingReceived ?? 0), Build(damage, player?.DamageTaken ?? 0));
    }
}
