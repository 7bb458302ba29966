/*
 * Builds the next-world-boss summary from observed world timers for a map. The settings-based
 * Create rejects an unknown map, any map other than three fixed ids, or an empty grade set, each
 * with a message. It then restricts bosses to the current region and the selected grades.
 * CreateCore reduces the timers to one per key and keeps the earliest future spawn. Up to three
 * bosses sharing that start time become rows, and the start is formatted with French culture. A
 * null selection set means no filter, while an empty one yields an explanatory empty snapshot.
 */
using System.Globalization;
using System.Text.Json;
using DpsMeter.Core.Models;
using DpsMeter.Core.Reminders;
using DpsMeter.Capture;
using DpsMeter.Desktop;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DpsMeter.Desktop.Presentation;

internal static class NextBossProjection
{
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");

    internal static NextBossSnapshot Create(IEnumerable<WorldTimerObserved> timers, DateTimeOffset now,
        AppSettings settings, int? currentMapId, Func<int, WorldBossTravelHint> lookup,
        Func<int, WorldBossLootInfo> lootLookup,
        TimeZoneInfo? zone = null)
    {
        if (currentMapId is null) return Empty("Zone actuelle inconnue");
        if (currentMapId is not (20 or 1010 or 1110)) return Empty("Aucun boss mondial dans cette zone");
        if (settings.NextBossSelectedGrades is { Count: 0 }) return Empty("Aucune rareté sélectionnée");
        // Travel hints are suppressed only on map 20; the other two allowed maps show them.
        return CreateCore(timers, now, settings.NextBossSelectedIds, lookup, zone, bossId =>
        {
            var loot = lootLookup(bossId);
            return loot is not null && loot.RegionId == currentMapId
                && (settings.NextBossSelectedGrades is null || settings.NextBossSelectedGrades.Contains(loot.Grade));
        }, currentMapId != 20);
    }

    internal static NextBossSnapshot Create(IEnumerable<WorldTimerObserved> timers, DateTimeOffset now,
        IReadOnlyCollection<string> selectedBossIds, Func<int, WorldBossTravelHint> lookup,
        TimeZoneInfo? zone = null) => CreateCore(timers, now, selectedBossIds, lookup, zone);

    private static NextBossSnapshot CreateCore(IEnumerable<WorldTimerObserved> timers, DateTimeOffset now,
        IReadOnlyCollection<string> selectedBossIds, Func<int, WorldBossTravelHint> lookup,
        TimeZoneInfo? zone, Func<int, bool>? allowedBoss = null, bool showTravel = true)
    {
        if (selectedBossIds is { Count: 0 }) return Empty("Aucun boss sélectionné");
        // Unparseable event ids are dropped by the null check. For each key, the newest timestamp
        // wins. On a tie, a spawned entry beats an unspawned one, and an entry without a schedule
        // beats a scheduled one. If that winner is spawned, unscheduled or in the past, the whole
        // boss is dropped rather than falling back to an older entry.
        var items = timers.Where(timer => timer.SourceOpcode == (int)MessageType.ChildEventTimeNotify)
            .Select(timer => (Timer: timer, Key: ParseTimerKey(timer.EventId)))
            .Where(item => item.Key is not null)
            .Cast<(WorldTimerObserved Timer, TimerKey Key)>()
            .GroupBy(item => item.Key.Identity, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(item => item.Timer.Timestamp)
                .ThenByDescending(item => item.Timer.IsSpawned)
                .ThenBy(item => item.Timer.HasSchedule).First())
            .Where(item => item.Timer.HasSchedule && !item.Timer.IsSpawned && item.Timer.StartsAt >= now
                && (selectedBossIds is null || selectedBossIds.Contains(item.Key.Canonical, StringComparer.Ordinal))
                && (allowedBoss is null || allowedBoss(item.Key.BossId)))
            .OrderBy(item => item.Timer.StartsAt).ThenBy(item => item.Key.BossId)
            .ThenBy(item => item.Key.Identity, StringComparer.Ordinal)
            .ToArray();
        if (items.Length == 0) return Empty("En attente des horaires du jeu");
        var startsAt = items[0].Timer.StartsAt;
        // Only bosses sharing the exact earliest start time count as simultaneous; a later start,
        // even by a second, is left for a future snapshot.
        var simultaneous = items.TakeWhile(item => item.Timer.StartsAt == startsAt).ToArray();
        // With five simultaneous bosses, three rows are built and the snapshot reports two more.
        var rows = simultaneous.Take(3).Select(item =>
        {
            var bossId = item.Key.BossId;
            var hint = showTravel ? lookup(bossId) : null;
            var recommended = hint is not null && hint.TeleportNumber > 0;
            return new NextBossRow(bossId,
                string.IsNullOrWhiteSpace(item.Timer.Name) ? "Boss #" + bossId.ToString(CultureInfo.InvariantCulture) : item.Timer.Name,
                !showTravel ? string.Empty : recommended ? $"TP n°{hint!.TeleportNumber} · {hint.TeleportName}" : "TP non confirmé",
                !showTravel ? string.Empty : recommended ? $"TP conseillé · {hint!.RegionName} · {hint.TeleportName}" : "Le trajet de ce boss n'est pas encore confirmé.");
        }).ToArray();
        zone ??= TimeZoneInfo.Local;
        var startsLocal = TimeZoneInfo.ConvertTime(startsAt, zone);
        var nowLocal = TimeZoneInfo.ConvertTime(now, zone);
        // Same local date shows "HH:mm"; otherwise the French abbreviated weekday is prefixed.
        return new NextBossSnapshot(startsAt, startsLocal.ToString(startsLocal.Date == nowLocal.Date ? "HH:mm" : "ddd HH:mm", French),
            Countdown(startsAt - now), rows, Math.Max(0, simultaneous.Length - rows.Length), string.Empty);
    }

    /// <summary>
    /// Skips as many characters as the prefix has and parses the rest as an integer, throwing if it
    /// is not numeric.
    /// </summary>
    private static int ParseBossId(string key) => int.Parse(key.AsSpan("field-boss:".Length),
        CultureInfo.InvariantCulture);

    private sealed record TimerKey(string Canonical, string Identity, int BossId);

    /// <summary>
    /// Returns null when the id is blank or unrecognized. A recognized id gets its normalized form
    /// as both key and identity. An id with a ":slot:" suffix keeps the slot in its identity, so
    /// slots of one boss group separately but share a boss id. Slot zero, signs or other non-digit
    /// text reject the id.
    /// </summary>
    private static TimerKey ParseTimerKey(string? eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return null!;
        var canonical = ReminderPolicy.NormalizeWorldBossKey(eventId);
        if (canonical is not null) return new(canonical, canonical, ParseBossId(canonical));
        const string separator = ":slot:";
        var index = eventId.IndexOf(separator, StringComparison.OrdinalIgnoreCase);
        if (index < 0) return null!;
        canonical = ReminderPolicy.NormalizeWorldBossKey(eventId[..index]);
        return canonical is not null
            && int.TryParse(eventId.AsSpan(index + separator.Length), NumberStyles.None,
                CultureInfo.InvariantCulture, out var slot) && slot > 0
            ? new(canonical, canonical + separator + slot.ToString(CultureInfo.InvariantCulture), ParseBossId(canonical))
            : null!;
    }

    private static NextBossSnapshot Empty(string text) => new(null, string.Empty, "—", Array.Empty<NextBossRow>(), 0, text);

    private static string Countdown(TimeSpan remaining)
    {
        // Seconds round up and negatives clamp to zero. For example, 90061.2 s becomes "1 j
        // 01:01:02" and 59.4 s becomes "01:00".
        var total = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(remaining.TotalSeconds)));
        if (total.TotalDays >= 1) return $"{(int)total.TotalDays} j {total.Hours:00}:{total.Minutes:00}:{total.Seconds:00}";
        return total.TotalHours >= 1
            ? $"{total.Hours:00}:{total.Minutes:00}:{total.Seconds:00}"
            : $"{total.Minutes:00}:{total.Seconds:00}";
    }
}
