using System.Globalization;
using DpsMeter.Core.Models;

namespace DpsMeter.Core.Reminders;

/// <summary>
/// Which reminders may alert and which sound category they use. A world boss is known by its
/// canonical key "field-boss:{id}", the form settings save and the boss choices list.
/// </summary>
public static class ReminderPolicy
{
    private const string WorldBossPrefix = "field-boss:";
    private const string SlotSeparator = ":slot:";
    private static readonly string[] SoundCategories = ["WorldBoss", "Shugo", "Rift", "Other"];

    /// <summary>
    /// Returns "field-boss:{id}" for a key whose id is plain digits above zero, with the prefix in
    /// any case and leading zeros dropped ("Field-Boss:007" gives "field-boss:7"); anything else,
    /// a ":slot:N" suffix included, gives null.
    /// </summary>
    public static string? NormalizeWorldBossKey(string key) =>
        key is not null &&
        key.StartsWith(WorldBossPrefix, StringComparison.OrdinalIgnoreCase) &&
        int.TryParse(key.AsSpan(WorldBossPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id) &&
        id > 0
            ? WorldBossPrefix + id.ToString(CultureInfo.InvariantCulture)
            : null;

    public static bool IsSoundCategory(string category) => SoundCategories.Contains(category, StringComparer.Ordinal);

    /// <summary>
    /// A category with no saved choice, or a choice outside the enum, plays automatically.
    /// </summary>
    public static ReminderSoundChoice SoundChoice(string category, IReadOnlyDictionary<string, ReminderSoundChoice>? preferences) =>
        preferences is not null && preferences.TryGetValue(category, out var choice) && Enum.IsDefined(choice)
            ? choice
            : ReminderSoundChoice.Auto;

    /// <summary>
    /// Read in the order the automatic sound is chosen: a world boss first, then the known series
    /// or event ids, then the words of the name (shugo before rift, then boss).
    /// </summary>
    public static string SoundCategory(ScheduledGameEvent gameEvent)
    {
        if (gameEvent.IsWorldBoss || WorldBossKey(gameEvent) is not null) return "WorldBoss";
        foreach (var id in new[] { gameEvent.SeriesId, gameEvent.Id })
        {
            if (string.Equals(id, "shugo-festa", StringComparison.OrdinalIgnoreCase)) return "Shugo";
            if (string.Equals(id, "spacetime-rift", StringComparison.OrdinalIgnoreCase)) return "Rift";
        }

        var words = gameEvent.Name.Split([' ', '\t', '-', '(', ')', '·', ':', '/'], StringSplitOptions.RemoveEmptyEntries);
        bool Has(params string[] names) => words.Any(word => names.Contains(word, StringComparer.OrdinalIgnoreCase));
        return Has("shugo", "shugos") ? "Shugo"
            : Has("rift", "rifts", "faille", "failles") ? "Rift"
            : Has("boss") ? "WorldBoss"
            : "Other";
    }

    /// <summary>
    /// The canonical key of a world-boss event, from its series or its id; a ":slot:N" suffix is
    /// left out, since every slot of a boss is selected together.
    /// </summary>
    public static string? WorldBossKey(ScheduledGameEvent gameEvent)
    {
        var slot = gameEvent.Id.IndexOf(SlotSeparator, StringComparison.OrdinalIgnoreCase);
        return (gameEvent.SeriesId is { } series ? NormalizeWorldBossKey(series) : null)
            ?? NormalizeWorldBossKey(slot < 0 ? gameEvent.Id : gameEvent.Id[..slot]);
    }

    /// <summary>
    /// Every event alerts except a world boss left out of SelectedWorldBossIds; a null selection
    /// means every boss.
    /// </summary>
    public static bool AllowsAlert(ScheduledGameEvent gameEvent, AppSettings settings) =>
        WorldBossKey(gameEvent) is not { } key ||
        settings.SelectedWorldBossIds is not { } selected ||
        selected.Contains(key, StringComparer.Ordinal);
}
