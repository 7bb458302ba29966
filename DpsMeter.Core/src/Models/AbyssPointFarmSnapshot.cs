namespace DpsMeter.Core.Models;

/// <summary>
/// Aggregated Abyss-point farm state.
/// </summary>
public sealed record AbyssPointFarmSnapshot(
    long? Balance,
    long Gained,
    long Spent,
    double ElapsedSeconds,
    double? PointsPerHour,
    string CharacterName,
    bool IsSynchronized,
    bool HasUnclassifiedChanges)
{
    /// <summary>
    /// Null, zero or negative leaves IsPaused false; any positive id except 20 makes it true, e.g.
    /// 20 runs and 21 pauses.
    /// </summary>
    public int? CurrentMapId { get; init; }

    /// <summary>
    /// True when CurrentMapId is a positive map id other than 20.
    /// </summary>
    public bool IsPaused => CurrentMapId is > 0 and not 20;
}
