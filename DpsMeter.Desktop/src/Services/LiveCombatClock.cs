/*
 * Estimates combat time by advancing the last damage timestamp with monotonic elapsed time,
 * falling back to wall-clock UTC when no damage is recorded; older timestamps are ignored.
 */
namespace DpsMeter.Desktop.Services;

internal sealed class LiveCombatClock
{
    private readonly TimeProvider clock;
    private DateTimeOffset? lastDamageAt;
    private long processedAt;

    public LiveCombatClock(TimeProvider clock) => this.clock = clock;

    public DateTimeOffset Now => lastDamageAt is { } at
        ? at + clock.GetElapsedTime(processedAt)
        : clock.GetUtcNow();

    public void ObserveDamage(DateTimeOffset at)
    {
        if (lastDamageAt is { } current && at < current) return;
        lastDamageAt = at;
        processedAt = clock.GetTimestamp();
    }

    public void Reset() => lastDamageAt = null;
}
