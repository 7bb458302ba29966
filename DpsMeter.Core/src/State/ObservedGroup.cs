#nullable enable

using System.Collections.Generic;
using DpsMeter.Core.Models;

namespace DpsMeter.Core.State;

/// <summary>
/// Immutable snapshot of a party or raid observed from its roster or party summary.
/// </summary>
public sealed record ObservedGroup(
    long Id,
    GroupKind Kind,
    IReadOnlyList<GroupMember> Members)
{
    /// <summary>
    /// Whether this group corresponds to the local player's own group.
    /// </summary>
    public bool IsLocalGroup { get; init; }
}
