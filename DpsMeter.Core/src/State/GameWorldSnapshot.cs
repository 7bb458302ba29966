/*
 * Gathers one moment's observed game state, including the local player, group, int-keyed entities
 * and focus, timers and server clock offset, into a single record.
 */
#nullable enable

using System;
using System.Collections.Generic;
using DpsMeter.Core.Models;

namespace DpsMeter.Core.State;

/// <summary>
/// Point-in-time snapshot of the world-state model.
/// </summary>
public sealed record GameWorldSnapshot(
    DateTimeOffset LastObservedAt,
    int? LocalPlayerId,
    ObservedGroup? Group,
    IReadOnlyDictionary<int, KnownEntity> Entities,
    IReadOnlyDictionary<int, EntityFocusObserved> Focus,
    IReadOnlyList<WorldTimerObserved> Timers,
    TimeSpan? ServerClockOffset)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer or a
    /// with-expression, and stays null otherwise.
    /// </summary>
    public int? CurrentMapId { get; init; }
}
