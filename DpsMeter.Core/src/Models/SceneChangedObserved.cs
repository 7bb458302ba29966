namespace DpsMeter.Core.Models;

/// <summary>The client observed a scene change: a new map, and the instance when one was reported.</summary>
/// <param name="MapId">Map id of the scene that was entered.</param>
/// <param name="InstanceId">Instance id of the scene, when reported.</param>
/// <param name="SourceOpcode">Opcode of the packet that carried the change.</param>
/// <param name="IsConfirmedBoundary">Whether the change is a confirmed scene boundary.</param>
/// <param name="ContentKey">Optional key of the content the scene belongs to.</param>
public sealed record SceneChangedObserved(
    DateTimeOffset Timestamp,
    int MapId,
    long? InstanceId,
    int SourceOpcode,
    bool IsConfirmedBoundary,
    string? ContentKey = null) : GameMetadata(Timestamp);
