/*
 * Carries familiar observations as immutable records, each passing its Timestamp to the
 * GameMetadata base. The full collection holds both level and soul lists, while the soul
 * notification and single-familiar level records take an optional ObservationId that defaults to
 * null.
 */
namespace DpsMeter.Core.Models;

using System;
using System.Collections.Generic;

/// <summary>
/// Element type of the collection observation's Levels list.
/// </summary>
public sealed record FamiliarLevel(int FamiliarId, int Level);

/// <summary>
/// Element type shared by the collection's Souls list and the soul notification's Values.
/// </summary>
public sealed record FamiliarSoulCount(int FamiliarId, int Souls);

/// <summary>Full familiar collection observation.</summary>
public sealed record FamiliarCollectionObserved(
    DateTimeOffset Timestamp,
    IReadOnlyList<FamiliarLevel> Levels,
    IReadOnlyList<FamiliarSoulCount> Souls) : GameMetadata(Timestamp);

/// <summary>Familiar soul count notification.</summary>
public sealed record FamiliarSoulNotificationObserved(
    DateTimeOffset Timestamp,
    IReadOnlyList<FamiliarSoulCount> Values,
    string? ObservationId = null) : GameMetadata(Timestamp);

/// <summary>Per-familiar level observation.</summary>
public sealed record FamiliarLevelObserved(
    DateTimeOffset Timestamp,
    int FamiliarId,
    int Level,
    string? ObservationId = null) : GameMetadata(Timestamp);
