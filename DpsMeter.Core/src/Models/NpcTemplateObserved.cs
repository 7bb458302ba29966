/*
 * Positional record linking an actor id to a template id, with the timestamp passed to
 * GameMetadata.
 */
namespace DpsMeter.Core.Models;

public sealed record NpcTemplateObserved(
    DateTimeOffset Timestamp,
    int ActorId,
    int TemplateId) : GameMetadata(Timestamp);
