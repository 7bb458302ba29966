/*
 * Boss loot grades, written to JSON as member names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace DpsMeter.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BossLootGrade
{
    Unknown,
    Green,
    Blue,
    Gold
}
