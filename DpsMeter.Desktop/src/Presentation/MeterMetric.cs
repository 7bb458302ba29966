/*
 * Lists the statistics a meter can show, one value per metric.
 */
namespace DpsMeter.Desktop.Presentation;

public enum MeterMetric { Dps, Hps, Taken, Buffs, Debuffs, Deaths, Interrupts, Absorbed, Activity, Kills, Cleanses, BossFocus, BossFocusReceived }
