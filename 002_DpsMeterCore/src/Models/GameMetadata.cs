namespace DpsMeter.Core.Models;

/// <summary>
/// Base type for a kind of metadata the UE4SS plugin emits.
/// <paramref name="Timestamp"/> is when the plugin emitted the event.
/// </summary>
public abstract record GameMetadata(DateTimeOffset Timestamp);
