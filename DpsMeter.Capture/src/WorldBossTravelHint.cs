/*
 * Holds a teleport number and name together with a region name.
 */
namespace DpsMeter.Capture;

public sealed record WorldBossTravelHint(int TeleportNumber, string TeleportName, string RegionName);
