/*
 * Three display modes, from the smallest Mini view to Full.
 */
namespace DpsMeter.Core.Models;

public enum DisplayMode
{
    Mini,
    Compact,
    Full
}
