namespace DpsMeter.Core.Models;

/// <summary>
/// One member of a party or raid roster: actor id, name, class and place in the group.
/// </summary>
public sealed record GroupMember(
    int ActorId,
    string? Name,
    string? ClassName,  // null when missing
    int Subgroup,      // 0-based
    int Slot)          // 1-based within a subgroup
{
    /// <summary>Entity id as observed in a roster packet; the same as <see cref="ActorId"/>.</summary>
    public int EntityId => ActorId;

    /// <summary>Workshop id when available.</summary>
    public ulong WorkshopId { get; init; }

    /// <summary>Raw observed stance value; -1 when absent.</summary>
    public sbyte Stance { get; init; } = -1;

    /// <summary>Raw observed activity index; 0 when absent or unknown.</summary>
    public ushort ActivityIndex { get; init; }
}
