namespace DpsMeter.Core.Models;

using System;

/// <summary>
/// Tracked cooldown state for a skill.
/// </summary>
public sealed record CooldownSnapshot(
    uint SkillId,
    string Name,
    DateTimeOffset ReadyAt,
    double RemainingSeconds);
