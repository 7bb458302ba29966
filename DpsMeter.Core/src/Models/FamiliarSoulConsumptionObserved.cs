/*
 * Positional record holding a read-only list of FamiliarSoulCount values, with the timestamp
 * passed to GameMetadata and an optional ObservationId.
 */
using System.Collections.Generic;

namespace DpsMeter.Core.Models;

public sealed record FamiliarSoulConsumptionObserved(
    DateTimeOffset Timestamp,
    IReadOnlyList<FamiliarSoulCount> Values,
    string? ObservationId = null) : GameMetadata(Timestamp);
