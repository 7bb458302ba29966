/*
 * Keeps an in-memory schedule of game events and decides which reminders are due when polled.
 * Callers load events with Upsert or Replace, call Evaluate repeatedly with the current time, and
 * adjust single events with Snooze or Dismiss. Every member that touches state takes the same
 * lock. Each event is keyed by Id, and once an (Id, start) pair expires or is moved, it goes into
 * a bounded retired set so it cannot come back. Evaluate returns at most one alert per event per
 * call.
 */
namespace DpsMeter.Core.Reminders;

/// <summary>Calendrier en mémoire; les préalertes passées ou tardives sont ignorées.</summary>
public sealed class ReminderScheduler
{
    /// <summary>
    /// Used only for world-boss events, and only when the constructor received no lead times.
    /// </summary>
    private static readonly TimeSpan[] WorldBossLeadTimes =
    [
        TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(5), TimeSpan.Zero,
    ];
    private readonly int capacity;
    private readonly TimeSpan maximumLateAlert;
    private readonly TimeSpan[] leadTimes;
    private readonly bool customLeadTimes;
    private readonly object gate = new();
    private readonly Dictionary<string, Occurrence> occurrences = new(StringComparer.Ordinal);
    /// <summary>
    /// Together with retirementOrder this forms a FIFO limited to capacity, so the oldest retired
    /// pairs are forgotten first.
    /// </summary>
    private readonly HashSet<(string Id, DateTimeOffset StartsAt)> retired = [];
    private readonly Queue<(string Id, DateTimeOffset StartsAt)> retirementOrder = new();

    public ReminderScheduler(
        IEnumerable<TimeSpan>? leadTimes = null,
        int capacity = 1_000,
        TimeSpan? maximumLateAlert = null)
    {
        if (capacity is < 1 or > 1_000) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.capacity = capacity;
        this.maximumLateAlert = maximumLateAlert ?? TimeSpan.FromSeconds(45);
        if (this.maximumLateAlert < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maximumLateAlert));
        customLeadTimes = leadTimes is not null;
        // Duplicates are removed and the rest sorted longest first, so Evaluate walks due times
        // from earliest to latest. The defaults give 5 min, 1 min and 0.
        this.leadTimes = (leadTimes ?? [TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1), TimeSpan.Zero])
            .Distinct()
            .OrderByDescending(t => t)
            .ToArray();
        if (this.leadTimes.Any(t => t < TimeSpan.Zero)) throw new ArgumentOutOfRangeException(nameof(leadTimes));
        // The count is taken after Distinct, so repeated values count once, and an empty sequence
        // fails here.
        if (this.leadTimes.Length is < 1 or > 32) throw new ArgumentException("Entre 1 et 32 délais de rappel sont permis.", nameof(leadTimes));
    }

    public int Count { get { lock (gate) return occurrences.Count; } }

    public void Upsert(ScheduledGameEvent gameEvent)
    {
        ScheduledGameEvent normalized = Normalize(gameEvent);
        lock (gate)
        {
            // A retired pair is ignored without error, so an event that expired or was moved
            // cannot be restored under the same start.
            if (retired.Contains((normalized.Id, normalized.StartsAtUtc))) return;
            if (occurrences.TryGetValue(normalized.Id, out Occurrence? existing))
            {
                // With the same start, the existing Observed, snooze and dismiss state is kept:
                // the data is refreshed and only the suspension is lifted.
                if (existing.Event.StartsAtUtc == normalized.StartsAtUtc)
                {
                    existing.Event = normalized;
                    existing.Suspended = false;
                    return;
                }
                // A new start retires the old pair and starts a fresh Occurrence with no observed
                // leads. The count does not change, so capacity is not checked.
                Retire(existing.Event);
            }
            else if (occurrences.Count == capacity)
            {
                throw new InvalidOperationException("Capacité maximale des événements atteinte.");
            }

            occurrences[normalized.Id] = new Occurrence(normalized);
        }
    }

    /// <summary>Remplace les fenêtres; les identifiants indisponibles sont suspendus.</summary>
    public void Replace(IEnumerable<ScheduledGameEvent> events, IEnumerable<string>? unavailableIds = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        // Everything is validated before the lock is taken. If an Id appears more than once, its
        // last entry wins.
        ScheduledGameEvent[] normalized = events
            .Select(Normalize)
            .GroupBy(e => e.Id, StringComparer.Ordinal)
            .Select(g => g.Last())
            .ToArray();
        HashSet<string>? unavailable = unavailableIds?.ToHashSet(StringComparer.Ordinal);
        if (normalized.Length > capacity) throw new ArgumentException("Trop d'événements dans le calendrier.", nameof(events));
        lock (gate)
        {
        Dictionary<string, Occurrence> next = new(StringComparer.Ordinal);
        foreach (ScheduledGameEvent gameEvent in normalized)
        {
            // Retired pairs are dropped and are not put back into next.
            if (retired.Contains((gameEvent.Id, gameEvent.StartsAtUtc))) continue;
            if (occurrences.TryGetValue(gameEvent.Id, out Occurrence? existing) &&
                existing.Event.StartsAtUtc == gameEvent.StartsAtUtc)
            {
                existing.Event = gameEvent;
                existing.Suspended = false;
                next.Add(gameEvent.Id, existing);
                continue;
            }

            next.Add(gameEvent.Id, new Occurrence(gameEvent));
        }
        // Ids listed as unavailable but missing from the new list stay, suspended, with their
        // state intact. Once next reaches capacity, the remaining ones are not kept and are
        // retired by the loop below.
        if (unavailable is not null)
        {
            foreach (Occurrence existing in occurrences.Values)
            {
                if (next.Count == capacity) break;
                if (next.ContainsKey(existing.Event.Id) || !unavailable.Contains(existing.Event.Id)) continue;
                existing.Suspended = true;
                next.Add(existing.Event.Id, existing);
            }
        }
        // Any previous event that is absent from next, or whose start changed, is retired.
        foreach (Occurrence previous in occurrences.Values)
            if (!next.TryGetValue(previous.Event.Id, out Occurrence? replacement) ||
                replacement.Event.StartsAtUtc != previous.Event.StartsAtUtc)
                Retire(previous.Event);
        occurrences.Clear();
        foreach (KeyValuePair<string, Occurrence> pair in next)
            occurrences.Add(pair.Key, pair.Value);
        }
    }

    /// <summary>Retourne une seule préalerte ou échéance par occurrence et par cycle.</summary>
    public IReadOnlyList<ReminderAlert> Evaluate(DateTimeOffset now)
    {
        lock (gate)
        {
            List<ReminderAlert> alerts = [];
            // The loop works on a snapshot because it removes expired entries from the dictionary.
            foreach (KeyValuePair<string, Occurrence> pair in occurrences.ToArray())
            {
                Occurrence occurrence = pair.Value;
                // Suspended events are skipped before the expiry check, so Evaluate never expires
                // them.
                if (occurrence.Suspended) continue;
                // An event expires once now is more than maximumLateAlert past its start. With the
                // default 45 s and a 12:00:00 start, it is removed without an alert at 12:00:46.
                if (now - occurrence.Event.StartsAtUtc > maximumLateAlert)
                {
                    Retire(occurrence.Event);
                    occurrences.Remove(pair.Key);
                    continue;
                }
                // Dismissed events raise no alert but still expire above.
                if (occurrence.Dismissed) continue;
                if (occurrence.SnoozedUntil is { } due)
                {
                    if (now < due) continue;
                    occurrence.SnoozedUntil = null;
                    // A snooze caught within the window raises a snoozed alert whose LeadTime is
                    // the time from the snooze end to the start. Example: start 12:10, snooze
                    // until 12:03, evaluated 12:03:10, gives 7 min. Leads already passed are
                    // marked observed so they stay silent. A snooze caught too late falls through
                    // to the normal lead check.
                    if (now - due <= maximumLateAlert)
                    {
                        MarkObservedLeads(occurrence, now);
                        TimeSpan delay = occurrence.Event.StartsAtUtc > due
                            ? occurrence.Event.StartsAtUtc - due
                            : TimeSpan.Zero;
                        alerts.Add(new ReminderAlert(occurrence.Event, delay, due, true));
                        continue;
                    }
                }
                ReminderAlert? latest = null;
                foreach (TimeSpan lead in LeadsFor(occurrence.Event))
                {
                    DateTimeOffset dueAt = DueAt(occurrence.Event.StartsAtUtc, lead);
                    if (dueAt > now) continue;
                    // A lead is consumed even when it is too late to alert, and only the latest
                    // lead within the window is reported. Example with default leads: first
                    // evaluation at 11:59:30 for a 12:00 start. The 5-min lead (due 11:55) is
                    // consumed silently, and the 1-min lead (due 11:59:00, 30 s late) alerts.
                    if (!occurrence.Observed.Add(lead) || now - dueAt > maximumLateAlert) continue;
                    latest = new ReminderAlert(occurrence.Event, lead, dueAt);
                }
                if (latest is not null) alerts.Add(latest);
            }
            // Alerts are ordered by start, then by ordinal Id, so the order is stable.
            return alerts.OrderBy(a => a.Event.StartsAtUtc).ThenBy(a => a.Event.Id, StringComparer.Ordinal).ToArray();
        }
    }

    public ScheduledGameEvent? NextUp(DateTimeOffset? now = null) => GetUpcoming(now).FirstOrDefault();

    public IReadOnlyList<ScheduledGameEvent> GetUpcoming(DateTimeOffset? now = null)
    {
        // Without an argument, the UTC clock is used. An event starting exactly at this time still
        // counts as upcoming.
        DateTimeOffset at = now ?? DateTimeOffset.UtcNow;
        lock (gate)
            return occurrences.Values
                .Where(o => !o.Suspended && !o.Dismissed && o.Event.StartsAtUtc >= at)
                .Select(o => o.Event)
                .OrderBy(e => e.StartsAtUtc)
                .ThenBy(e => e.Id, StringComparer.Ordinal)
                .ToArray();
    }

    public void Snooze(string id, DateTimeOffset until)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // The time is stored in UTC. A snooze end already in the past fires on the next Evaluate.
        if (until == default) throw new ArgumentException("Date de report invalide.", nameof(until));
        lock (gate)
        {
            // Unknown or dismissed Ids are ignored.
            if (!occurrences.TryGetValue(id, out Occurrence? occurrence) || occurrence.Dismissed) return;
            occurrence.SnoozedUntil = until.ToUniversalTime();
        }
    }

    public void Dismiss(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        lock (gate)
            if (occurrences.TryGetValue(id, out Occurrence? occurrence))
            {
                // A dismissal lasts as long as the start does not change, since Upsert and Replace
                // keep the flag for the same start.
                occurrence.Dismissed = true;
                occurrence.SnoozedUntil = null;
            }
    }

    public void Reset()
    {
        lock (gate)
        {
            occurrences.Clear();
            // Clearing retired allows previously retired pairs to be added again.
            retired.Clear();
            retirementOrder.Clear();
        }
    }

    private void MarkObservedLeads(Occurrence occurrence, DateTimeOffset now)
    {
        foreach (TimeSpan lead in LeadsFor(occurrence.Event))
            if (DueAt(occurrence.Event.StartsAtUtc, lead) <= now)
                occurrence.Observed.Add(lead);
    }

    /// <summary>
    /// A non-null lead list passed to the constructor applies to every event, including world
    /// bosses.
    /// </summary>
    private TimeSpan[] LeadsFor(ScheduledGameEvent gameEvent) =>
        customLeadTimes || !gameEvent.IsWorldBoss ? leadTimes : WorldBossLeadTimes;

    private void Retire(ScheduledGameEvent gameEvent)
    {
        (string Id, DateTimeOffset StartsAt) key = (gameEvent.Id, gameEvent.StartsAtUtc);
        if (!retired.Add(key)) return;
        retirementOrder.Enqueue(key);
        // Adding the same key twice does nothing. Past capacity, the oldest key is dropped and
        // becomes accepted again.
        if (retirementOrder.Count > capacity) retired.Remove(retirementOrder.Dequeue());
    }

    /// <summary>
    /// The result is clamped to tick 0, so a long lead on a very early start cannot underflow. The
    /// offset is always zero.
    /// </summary>
    private static DateTimeOffset DueAt(DateTimeOffset startsAt, TimeSpan lead) =>
        new(Math.Max(0, startsAt.UtcTicks - lead.Ticks), TimeSpan.Zero);

    private static ScheduledGameEvent Normalize(ScheduledGameEvent gameEvent)
    {
        ArgumentNullException.ThrowIfNull(gameEvent);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameEvent.Id);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameEvent.Name);
        ArgumentException.ThrowIfNullOrWhiteSpace(gameEvent.Source);
        if (gameEvent.StartsAtUtc == default) throw new ArgumentException("Date d'événement invalide.", nameof(gameEvent));
        // `with` returns a copy, and the caller's record is left as it is.
        return gameEvent with { StartsAtUtc = gameEvent.StartsAtUtc.ToUniversalTime() };
    }

    private sealed class Occurrence(ScheduledGameEvent gameEvent)
    {
        public ScheduledGameEvent Event { get; set; } = gameEvent;
        /// <summary>
        /// Leads already handled, whether they alerted or were skipped because they were too late.
        /// </summary>
        public HashSet<TimeSpan> Observed { get; } = [];
        public bool Suspended { get; set; }
        public bool Dismissed { get; set; }
        public DateTimeOffset? SnoozedUntil { get; set; }
    }
}

public sealed record ScheduledGameEvent(
    string Id,
    string Name,
    DateTimeOffset StartsAtUtc,
    string Source,
    bool IsAuthoritative)
{
    public string? SeriesId { get; init; }
    /// <summary>
    /// When true, and no custom lead times are set, the world-boss lead table is used.
    /// </summary>
    public bool IsWorldBoss { get; init; }
}

/// <summary>
/// For snoozed alerts, LeadTime holds the time remaining from DueAt to the start instead of a
/// configured lead.
/// </summary>
public sealed record ReminderAlert(
    ScheduledGameEvent Event,
    TimeSpan LeadTime,
    DateTimeOffset DueAt,
    bool IsSnoozed = false);
