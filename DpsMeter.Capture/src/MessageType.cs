namespace DpsMeter.Capture;

/// <summary>
/// The 2-byte little-endian opcode that follows every frame header. The scene numbers are those
/// GameSceneTracker reports; 401 carries the world timers NextBossProjection keeps.
/// </summary>
public enum MessageType : ushort
{
    MapEnter = 320,
    ChildEventTimeNotify = 401,
    ServerClock = 402,
    MapInfo = 576,
    Damage = 1001,
    Heal = 1002,
    EffectTick = 1003,
    Absorb = 1004,
    SkillCast = 1005,
    BuffApplied = 1006,
    BuffRemoved = 1007,
    Death = 1008,
    Interrupt = 1009,
    EntityDiscovered = 1010,
    SummonMapped = 1011,
    CombatStarted = 1012,
    CombatEnded = 1013,
    HealthUpdated = 1014,
    CooldownStarted = 1015,
    BattleStateUpdated = 1016,
    GroupRoster = 2001,
    PartySummary = 2002,
    EntityFocus = 2003,
    LocalCharacter = 2004,
    AbyssPoints = 2005,
    FamiliarCollection = 2006,
    FamiliarSoulNotification = 2007,
    FamiliarSoulConsumption = 2008,
    FamiliarLevel = 2009,
    NpcTemplate = 2010,
    SelectedTarget = 2011,
    ActorDespawn = 2012,
    Arrival = 9014,
    InstanceEvent = 11922
}
