/*
 * Positional record tying an actor id to a name and server id at one timestamp.
 */
namespace DpsMeter.Core.Models;

public sealed record LocalCharacterObserved(
    DateTimeOffset Timestamp,
    int ActorId,
    string Name,
    int ServerId) : GameMetadata(Timestamp);
