namespace DpsMeter.Core.Models;


/// <summary>
/// Snapshot of an active effect on the player (buff / debuff).
/// </summary>
/// <param name="Id">Effect template id.</param>
/// <param name="Name">Display name, if resolved.</param>
/// <param name="IsDebuff">True for debuffs; false for buffs.</param>
/// <param name="UptimeSeconds">Seconds the effect was active.</param>
/// <param name="UptimePercent">UptimeSeconds / total timeline duration, in percent; 0..100.</param>
/// <param name="Applications">Number of distinct applications recorded for this effect.</param>
/// <param name="SourceId">Id of the character that applied the effect.</param>
public sealed record EffectSnapshot(
    int Id,
    string Name,
    bool IsDebuff,
    double UptimeSeconds,
    double UptimePercent,
    int Applications,
    int SourceId);
