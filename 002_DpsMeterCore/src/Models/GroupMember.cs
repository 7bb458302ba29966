namespace DpsMeter.Core.Models;

/// <summary>
/// One party member from the MemberList, normalised to the format
/// LiveAttribution work uses. The plugin emits per-member player info with
/// nested ROOT_BASIC and STAT subtrees; this drops those subtrees (consumers
/// don't use HP/MP) and merges the per-member array shape into the
/// name→class lookup the C# side already builds. Player-name match is
/// case-insensitive at the consumer side, matching the party UI's display.
/// </summary>
public sealed record GroupMember(
    int ActorId,
    string? Name,
    string? ClassName,  // e.g. "CLASS_SWORDSMAN"; null when missing
    int Subgroup,      // 0-based; -1 when missing
    int Slot)          // 0-3 within a subgroup; -1 when missing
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
