/*
 * Records for familiar progress: a checkpoint of one character's familiar levels and soul counts
 * at an observed time, with a self-check, plus snapshot shapes for a target's familiar and for a
 * bare level and soul pair.
 */
namespace DpsMeter.Core.Models;

using System.Text;

public sealed record FamiliarProgressCheckpoint(
    string CharacterName,
    int ServerId,
    int ActorId,
    DateTimeOffset ObservedAt,
    IReadOnlyList<FamiliarLevel> Levels,
    IReadOnlyList<FamiliarSoulCount> Souls)
{
    /// <summary>
    /// Short-circuit order matters: the null and count checks on Levels and Souls run before All
    /// and Distinct touch them. Names are capped twice, so 30 three-byte characters (90 UTF-8
    /// bytes) fail. A repeated FamiliarId in either list makes the distinct count fall short and
    /// rejects the checkpoint.
    /// </summary>
    public bool IsValid() =>
        !string.IsNullOrWhiteSpace(CharacterName) &&
        CharacterName.Length <= 72 &&
        Encoding.UTF8.GetByteCount(CharacterName) <= 72 &&
        !CharacterName.Any(char.IsControl) &&
        ServerId is > 0 and <= ushort.MaxValue &&
        ActorId is > 0 &&
        ObservedAt != default &&
        Levels is { Count: <= 2048 } &&
        Souls is { Count: <= 2048 } &&
        Levels.All(row => row is not null && row.FamiliarId > 0 && row.Level > 0) &&
        Souls.All(row => row is not null && row.FamiliarId > 0 && row.Souls >= 0) &&
        Levels.Select(row => row.FamiliarId).Distinct().Count() == Levels.Count &&
        Souls.Select(row => row.FamiliarId).Distinct().Count() == Souls.Count;
}

public sealed record FamiliarTargetSnapshot(
    int ActorId,
    string TargetName,
    int FamiliarId,
    string FamiliarName,
    int? Level,
    int? Souls,
    int? RequiredSouls,
    bool IsMaximum,
    bool IsStale);

public sealed record FamiliarProgressSnapshot(
    int? Level,
    int? Souls,
    bool IsStale);
