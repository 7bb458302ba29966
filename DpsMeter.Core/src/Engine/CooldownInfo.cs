/*
 * Immutable record of one skill's cooldown, pairing when it was observed with when it becomes
 * ready.
 */
namespace DpsMeter.Core.Engine;

internal sealed record CooldownInfo(uint SkillId, string Name, DateTimeOffset ObservedAt, DateTimeOffset ReadyAt);
