/*
 * Group kinds with explicit integer values, so Party is 0 and Raid is 1.
 */
namespace DpsMeter.Core.Models;

public enum GroupKind
{
    Party = 0,
    Raid = 1
}
