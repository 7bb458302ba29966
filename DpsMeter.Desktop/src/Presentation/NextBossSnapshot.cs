/*
 * Immutable records holding display-ready text for upcoming boss rows, plus their shared start
 * time and countdown.
 */
namespace DpsMeter.Desktop.Presentation;

internal sealed record NextBossRow(
    int BossId,
    string Name,
    string TravelText,
    string? TravelDetail);

/// <summary>
/// StartsAt is nullable, so a snapshot can exist without a known start time.
/// </summary>
internal sealed record NextBossSnapshot(
    DateTimeOffset? StartsAt,
    string StartsText,
    string CountdownText,
    IReadOnlyList<NextBossRow> Bosses,
    int OtherBossCount,
    string EmptyText);
