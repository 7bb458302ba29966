/*
 * Names the sounds a reminder can play, including None and MixedBatch.
 */
namespace DpsMeter.Desktop.Services;

public enum ReminderSoundCue
{
    None,
    Default,
    Shugo,
    Rift,
    ShugoAndRift,
    WorldBoss,
    Invasion,
    Arena,
    Siege,
    Reset,
    MixedBatch
}
