namespace DpsMeter.Core.Engine;

using System.Collections.Generic;

/// <summary>Derives the exact instant a boss's last pull completed from health that reached its ceiling while nothing was damaging it, and only after it had been damaged since the last one completed.</summary>
internal sealed class BossResetTracker
{
    private readonly Dictionary<int, Evidence> bosses = [];

    /// <summary>
    /// TryAdd keeps existing evidence, so tracking the same boss twice doesn't reset it.
    /// </summary>
    public void Track(int actor, DateTimeOffset lastImpact) =>
        bosses.TryAdd(actor, new Evidence { LastImpact = lastImpact });

    public void Forget(int actor) => bosses.Remove(actor);

    public void Clear() => bosses.Clear();

    /// <summary>Notes an impact on the boss: it is being fought, so no health that arrived before can mark a pull as over.</summary>
    public void ObserveImpact(int actor, DateTimeOffset at)
    {
        // Impacts older than the last one are ignored so a late packet can't cancel a newer
        // full-health mark.
        if (!bosses.TryGetValue(actor, out Evidence? evidence) || at < evidence.LastImpact)
        {
            return;
        }

        evidence.LastImpact = at;
        evidence.FullHealthAt = null;
    }

    /// <summary>Notes a health reading. Only a reading taken at or after the last impact and the last reading counts, and a changed or missing maximum cancels a standing mark.</summary>
    public void ObserveHealth(int actor, DateTimeOffset at, long? current, long? maximum)
    {
        if (!bosses.TryGetValue(actor, out Evidence? evidence) || at < evidence.LastImpact || at < evidence.LastHealthAt)
        {
            return;
        }

        evidence.LastHealthAt = at;

        // A non-positive or missing maximum, or one that differs from the last seen, means earlier
        // readings can't be compared: damage evidence and any standing mark are dropped.
        if (maximum is not > 0 || (evidence.MaximumHp is { } seen && maximum != seen))
        {
            evidence.HasDamagedHealth = false;
            evidence.FullHealthAt = null;
        }

        evidence.MaximumHp = maximum;

        if (maximum is not > 0 || current is null)
        {
            return;
        }

        // Zero health is neither damaged nor full, so a dead boss clears the mark instead of
        // counting as reset.
        if (current > 0 && current < maximum)
        {
            evidence.HasDamagedHealth = true;
            evidence.FullHealthAt = null;
        }
        else if (current == maximum && evidence.HasDamagedHealth)
        {
            // Full health only marks a reset after damage was seen; a boss that was never hurt
            // never ends a pull. Later full readings keep the first instant it got there.
            evidence.FullHealthAt ??= at;
        }
        else
        {
            evidence.FullHealthAt = null;
        }
    }

    /// <summary>Whether every engaged boss has a reading back at its ceiling taken after its last impact, and when the last of them got there. Any boss without its own mark makes this false: a group is only over together.</summary>
    public bool TryGetResetAt(IReadOnlySet<int> engaged, out DateTimeOffset resetAt)
    {
        resetAt = default;

        if (engaged.Count == 0)
        {
            return false;
        }

        foreach (int actor in engaged)
        {
            // A mark taken before the latest impact is stale; one such boss keeps the whole group
            // engaged.
            if (!bosses.TryGetValue(actor, out Evidence? evidence) || evidence.FullHealthAt is not { } at || at < evidence.LastImpact)
            {
                return false;
            }

            // The reset instant is the latest of the marks, when the last boss got back to full.
            if (at > resetAt)
            {
                resetAt = at;
            }
        }

        return true;
    }

    private sealed class Evidence
    {
        public DateTimeOffset LastImpact;
        public DateTimeOffset LastHealthAt;
        public long? MaximumHp;
        public bool HasDamagedHealth;
        public DateTimeOffset? FullHealthAt;
    }
}
