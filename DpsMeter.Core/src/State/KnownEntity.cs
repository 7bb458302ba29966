/*
 * Immutable record of an entity's id, name, optional class, player and boss flags.
 */
namespace DpsMeter.Core.State;

public sealed record KnownEntity(int Id, string Name, string? ClassName, bool? IsPlayer, bool IsBoss);
