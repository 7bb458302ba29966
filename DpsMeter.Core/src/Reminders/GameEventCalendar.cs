using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DpsMeter.Core.Reminders;

/// <summary>
/// Forecast weekly schedule of recurring game events. Times are UTC; an event without days recurs
/// every day. Its occurrences are never authoritative: the game's own timers take precedence.
/// </summary>
public sealed class GameEventCalendar
{
    /// <summary>
    /// Occurrences are listed at most one week past now, whatever the maximum.
    /// </summary>
    private static readonly TimeSpan Horizon = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly IReadOnlyList<(GameEventDefinition Event, TimeSpan[] Times)> events;

    private GameEventCalendar(GameEventCalendarDefinition definition, IReadOnlyList<(GameEventDefinition, TimeSpan[])> events)
    {
        Definition = definition;
        this.events = events;
    }

    public GameEventCalendarDefinition Definition { get; }

    /// <summary>
    /// Accepts only schema 1 of the Global region; one invalid event refuses the whole calendar.
    /// </summary>
    public static async Task<GameEventCalendar> LoadAsync(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        GameEventCalendarDefinition? definition;
        try { definition = await JsonSerializer.DeserializeAsync<GameEventCalendarDefinition>(stream, Options); }
        catch (JsonException exception) { throw new InvalidDataException("Calendrier des événements JSON invalide.", exception); }
        if (definition is null || definition.SchemaVersion != 1 || definition.Region != "Global"
            || string.IsNullOrWhiteSpace(definition.Source) || definition.Events is not { Count: > 0 and <= 1000 })
            throw new InvalidDataException("Format ou région du calendrier des événements invalide.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var events = new List<(GameEventDefinition, TimeSpan[])>();
        foreach (var gameEvent in definition.Events)
        {
            if (gameEvent is null || string.IsNullOrWhiteSpace(gameEvent.Id) || string.IsNullOrWhiteSpace(gameEvent.Name)
                || !ids.Add(gameEvent.Id) || gameEvent.Days?.All(Enum.IsDefined) == false
                || gameEvent.UtcTimes is not { Count: > 0 })
                throw new InvalidDataException("Événement du calendrier invalide.");
            var times = new TimeSpan[gameEvent.UtcTimes.Count];
            for (var index = 0; index < times.Length; index++)
            {
                if (!TimeOnly.TryParseExact(gameEvent.UtcTimes[index], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                    throw new InvalidDataException($"Heure invalide pour l'événement {gameEvent.Id}.");
                times[index] = time.ToTimeSpan();
            }
            events.Add((gameEvent, times));
        }
        return new GameEventCalendar(definition, events);
    }

    /// <summary>
    /// The next occurrences from <paramref name="from"/> (now when null) up to a week past now, in
    /// start order, at most <paramref name="maximum"/>. Each occurrence's series is its event id.
    /// </summary>
    public IEnumerable<ScheduledGameEvent> CreateUpcoming(DateTimeOffset now, DateTimeOffset? from, int maximum)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximum);
        var start = (from ?? now).ToUniversalTime();
        var end = now.ToUniversalTime() + Horizon;
        var occurrences = new List<ScheduledGameEvent>();
        for (var day = start.UtcDateTime.Date; day <= end.UtcDateTime.Date; day = day.AddDays(1))
            foreach (var (gameEvent, times) in events)
            {
                if (gameEvent.Days is { Count: > 0 } days && !days.Contains(day.DayOfWeek)) continue;
                foreach (var time in times)
                {
                    var startsAt = new DateTimeOffset(day + time, TimeSpan.Zero);
                    if (startsAt >= start && startsAt <= end)
                        occurrences.Add(new ScheduledGameEvent(
                            $"{gameEvent.Id}:{startsAt:yyyyMMdd'T'HHmm}", gameEvent.Name, startsAt, Definition.Source, false)
                        { SeriesId = gameEvent.Id });
                }
            }
        return occurrences.OrderBy(gameEvent => gameEvent.StartsAtUtc).ThenBy(gameEvent => gameEvent.Id, StringComparer.Ordinal)
            .Take(maximum).ToArray();
    }
}

public sealed record GameEventCalendarDefinition(int SchemaVersion, string Region, string Source, IReadOnlyList<GameEventDefinition> Events);

public sealed record GameEventDefinition(string Id, string Name, IReadOnlyList<DayOfWeek>? Days, IReadOnlyList<string> UtcTimes);
