namespace DpsMeter.Core.Models;

/// <summary>
/// Server wall-clock time observed in a packet.
/// </summary>
/// <param name="Timestamp">Wall-clock time the engine observed the packet.</param>
/// <param name="ServerTime">Absolute server time.</param>
public sealed record ServerClockObserved(
    DateTimeOffset Timestamp,
    DateTimeOffset ServerTime)
    : GameMetadata(Timestamp);
