/*
 * Positional record carrying one actor id, passing its timestamp to the GameMetadata base.
 */
namespace DpsMeter.Core.Models;

public sealed record ActorDespawnObserved(
    DateTimeOffset Timestamp,
    int ActorId) : GameMetadata(Timestamp);
