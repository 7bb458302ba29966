namespace DpsMeter.Core.Models;

/// <summary>
/// Base type for a kind of metadata the capture's protocol decoder emits.
/// <paramref name="Timestamp"/> is when the packet carrying it was captured.
/// </summary>
public abstract record GameMetadata(DateTimeOffset Timestamp);
