/*
 * Two reminder overlay enums, one for screen position and one for sound choice, each written to
 * JSON by member name rather than number.
 */
using System.Text.Json.Serialization;

namespace DpsMeter.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReminderPosition
{
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight,
    TopCenter
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ReminderSoundChoice
{
    Auto,
    None,
    Chime,
    Portal,
    Horn
}
