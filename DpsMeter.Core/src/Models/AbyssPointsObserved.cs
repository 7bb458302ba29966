namespace DpsMeter.Core.Models;

/// <summary>
/// Snapshot of the player's current Abyss Point balance, with the reason
/// bytes that accompanied the update.
/// </summary>
public sealed record AbyssPointsObserved(
    DateTimeOffset Timestamp,
    long Balance,
    bool IsInitial = false,
    byte IncreaseReason = 0,
    byte DecreaseReason = 0,
    byte OtherReason = 0) : GameMetadata(Timestamp);
