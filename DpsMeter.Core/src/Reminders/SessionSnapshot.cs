namespace DpsMeter.Core.Reminders;

/// <summary>
/// The meter's metric names as settings save them (VisibleMetrics); Core cannot see the
/// desktop's MeterMetric, so the names stand here again.
/// </summary>
public enum SessionSnapshot
{
    Dps,
    Hps,
    Taken,
    Buffs,
    Debuffs,
    Deaths,
    Interrupts,
    Absorbed,
    Activity
}
