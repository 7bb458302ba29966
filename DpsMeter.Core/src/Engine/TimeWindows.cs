namespace DpsMeter.Core.Engine;

/// <summary>
/// Overflow-safe time arithmetic for the engine's windows. Adding a
/// duration near DateTimeOffset.MaxValue can overflow; this helper clamps at
/// MaxValue instead of throwing.
/// </summary>
internal static class TimeWindows
{
    /// <summary>
    /// Comparing against MaxValue minus at avoids overflow in the check itself; e.g. one hour
    /// before MaxValue plus two hours yields MaxValue.
    /// </summary>
    public static DateTimeOffset AddClamped(DateTimeOffset at, TimeSpan interval) =>
        interval < DateTimeOffset.MaxValue - at ? at + interval : DateTimeOffset.MaxValue;
}
