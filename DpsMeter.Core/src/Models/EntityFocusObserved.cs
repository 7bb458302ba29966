namespace DpsMeter.Core.Models;

/// <summary>
/// Entity-focus / target-select signal.
/// </summary>
/// <param name="Timestamp">Wall-clock time the engine observed the packet.</param>
/// <param name="ActorId">Entity id of the actor that selected a target.</param>
/// <param name="TargetId">Entity id of the selected target; may be 0, so callers must not assume non-zero.</param>
public sealed record EntityFocusObserved(
    DateTimeOffset Timestamp,
    int ActorId,
    int TargetId)
    : GameMetadata(Timestamp);
