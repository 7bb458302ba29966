namespace DpsMeter.Core.Models;

/// <summary>
/// One scheduled world-timer event.
/// </summary>
/// <param name="Timestamp">Wall-clock time the engine observed the packet.</param>
/// <param name="EventId">Scheduled-timer key.</param>
/// <param name="Name">Event display name.</param>
/// <param name="StartsAt">Scheduled start.</param>
/// <param name="IsSpawned">True when the event is already live at begin time.</param>
/// <param name="SourceOpcode">Raw opcode value this was decoded from.</param>
public sealed record WorldTimerObserved(
    DateTimeOffset Timestamp,
    string EventId,
    string Name,
    DateTimeOffset StartsAt,
    bool IsSpawned,
    int SourceOpcode)
    : GameMetadata(Timestamp)
{
    /// <summary>True by default.</summary>
    public bool HasSchedule { get; init; } = true;
}
