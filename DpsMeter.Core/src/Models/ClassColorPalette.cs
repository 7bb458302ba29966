/*
 * Supplies the current class-to-hex-color map and upgrades saved maps: a missing or empty map, or
 * one exactly equal to either older built-in palette, is replaced by the current defaults, while
 * any other map is copied as is.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DpsMeter.Core.Models;

public static class ClassColorPalette
{
    /// <summary>
    /// Builds a fresh dictionary on each call, so callers may edit the result without affecting
    /// later calls.
    /// </summary>
    public static Dictionary<string, string> CreateDefault()
    {
        return new Dictionary<string, string>
        {
            ["Templier"] = "#596AAA",
            ["Gladiateur"] = "#22899B",
            ["Assassin"] = "#679343",
            ["Rôdeur"] = "#4B9361",
            ["Sorcier"] = "#6E5BA6",
            ["Spiritualiste"] = "#8E4BA0",
            ["Clerc"] = "#A98D37",
            ["Aède"] = "#A76B34",
            ["Inconnue"] = "#566270",
        };
    }

    public static Dictionary<string, string> NormalizeLegacy(Dictionary<string, string?>? colors)
    {
        if (colors is null || colors.Count == 0 || Matches(colors, Legacy) || Matches(colors, Previous))
        {
            return CreateDefault();
        }

        // The copy keeps the input's key comparer, so lookups behave as they did on the saved map.
        return new Dictionary<string, string>(colors!, colors.Comparer);
    }

    private static bool Matches(Dictionary<string, string?> colors, Dictionary<string, string> defaults)
    {
        // Equal counts plus every default key being present rule out extra or missing classes; hex
        // values compare case-insensitively, so "#278bcc" matches "#278BCC".
        return colors.Count == defaults.Count
            && defaults.All(pair => colors.TryGetValue(pair.Key, out var value)
                && string.Equals(value, pair.Value, StringComparison.OrdinalIgnoreCase));
    }

    private static readonly Dictionary<string, string> Legacy = new()
    {
        ["Templier"] = "#278BCC",
        ["Gladiateur"] = "#963BC1",
        ["Assassin"] = "#CC3C52",
        ["Rôdeur"] = "#419D56",
        ["Sorcier"] = "#74A9D6",
        ["Spiritualiste"] = "#9B91D2",
        ["Clerc"] = "#C79A43",
        ["Aède"] = "#39A5B4",
        ["Inconnue"] = "#8493A4",
    };

    private static readonly Dictionary<string, string> Previous = new()
    {
        ["Templier"] = "#1463C2",
        ["Gladiateur"] = "#8137C9",
        ["Assassin"] = "#BE2834",
        ["Rôdeur"] = "#15752E",
        ["Sorcier"] = "#B51B97",
        ["Spiritualiste"] = "#006F83",
        ["Clerc"] = "#7A6300",
        ["Aède"] = "#A84708",
        ["Inconnue"] = "#566270",
    };
}
