/*
 * Kinds of combat event, from damage and healing to buffs, deaths, entity discovery and combat
 * start or end.
 */
namespace DpsMeter.Core.Models;

public enum CombatEventKind
{
    Damage,
    Heal,
    Absorb,
    SkillCast,
    BuffApplied,
    BuffRemoved,
    Death,
    Interrupt,
    EntityDiscovered,
    SummonMapped,
    CombatStarted,
    CombatEnded,
    HealthUpdated,
    CooldownStarted,
    BattleStateUpdated
}
