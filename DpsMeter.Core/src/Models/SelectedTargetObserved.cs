/*
 * Positional record carrying one target id, with its timestamp passed to the GameMetadata base.
 */
namespace DpsMeter.Core.Models;

public sealed record SelectedTargetObserved(
    DateTimeOffset Timestamp,
    int TargetId) : GameMetadata(Timestamp);
