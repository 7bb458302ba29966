/*
 * Positional record pairing an actor with a familiar id and level; ObservationId defaults to null
 * when omitted.
 */
namespace DpsMeter.Core.Models;

public sealed record ActorFamiliarLevelObserved(
    DateTimeOffset Timestamp,
    int ActorId,
    int FamiliarId,
    int Level,
    string? ObservationId = null) : GameMetadata(Timestamp);
