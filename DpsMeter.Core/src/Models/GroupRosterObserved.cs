namespace DpsMeter.Core.Models;

/// <summary>
/// Group membership snapshot for a party or raid.
/// </summary>
/// <param name="Timestamp">Wall-clock time the engine observed the packet.</param>
/// <param name="GroupId">Group id.</param>
/// <param name="Kind">Whether the roster was a party or a raid.</param>
/// <param name="Members">Members in packet order.</param>
/// <param name="IsComplete">True when the roster lists the whole group rather than a partial update.</param>
public sealed record GroupRosterObserved(
    DateTimeOffset Timestamp,
    long GroupId,
    GroupKind Kind,
    IReadOnlyList<GroupMember> Members,
    bool IsComplete)
    : GameMetadata(Timestamp);

/// <summary>One compact member row from a party summary.</summary>
/// <param name="Name">Character name.</param>
/// <param name="ClassName">Class name.</param>
public sealed record PartySummaryMember(string Name, string ClassName);

/// <summary>
/// Small party-members summary.
/// </summary>
/// <param name="Timestamp">Wall-clock time the engine observed the packet.</param>
/// <param name="Members">Members with their names and classes as reported by the packet.</param>
public sealed record PartySummaryObserved(
    DateTimeOffset Timestamp,
    IReadOnlyList<PartySummaryMember> Members)
    : GameMetadata(Timestamp);
