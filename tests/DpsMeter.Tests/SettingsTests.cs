/*
 * Checks that AppSettings.Normalize returns a repaired copy: out-of-range numbers clamped, unknown
 * enums and strings reset, and lists deduplicated and filtered to known values, while the instance
 * it was called on keeps its own values.
 */
using DpsMeter.Core.Models;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>AppSettings.Normalize: the repairs its comments state.</summary>
public sealed class SettingsTests
{
    [Fact]
    public void Normalize_clamps_and_resets_values_and_leaves_the_original_untouched()
    {
        var original = new AppSettings
        {
            Mode = (DisplayMode)9,
            ExpansionPinned = true,
            Opacity = double.NaN,
            Scale = 5,
            VisibleRows = 0,
            HistoryLimit = 5000,
            CapturePort = -1,
            WindowLeft = -300,
            WindowWidth = double.PositiveInfinity,
            DetailWindowLeft = double.NaN,
            DisplayFilter = "soi",
            Theme = " ",
            SelectedPlayerIds = [3, 0, 3, -1],
            VisibleMetrics = ["Absorbs", "Absorbed", "X"]
        };
        var normalized = original.Normalize();

        // Undefined mode 9 becomes Full, NaN opacity 0.94, scale 5 clamps to 2, rows 0 to 1,
        // history 5000 to 1000 and port -1 to 0. A negative left is kept, infinite width becomes
        // 320 and NaN detail left becomes null. The unknown filter and the blank theme take their
        // defaults.
        Assert.Equal(
            (DisplayMode.Full, true, 0.94, 2d, 1, 1000, 0, -300d, 320d, (double?)null, "Auto", "Obsidienne"),
            (normalized.Mode, normalized.ExpansionPinned, normalized.Opacity, normalized.Scale, normalized.VisibleRows, normalized.HistoryLimit,
             normalized.CapturePort, normalized.WindowLeft, normalized.WindowWidth, normalized.DetailWindowLeft, normalized.DisplayFilter, normalized.Theme));
        // Duplicates and ids at or below 0 are dropped.
        Assert.Equal([3], normalized.SelectedPlayerIds);
        // Absorbs and X are unknown metrics, so only Absorbed survives.
        Assert.Equal(["Absorbed"], normalized.VisibleMetrics);
        Assert.Equal([3, 0, 3, -1], original.SelectedPlayerIds);
        // When no listed metric is known, Dps is the fallback.
        Assert.Equal(["Dps"], new AppSettings { VisibleMetrics = ["Kills"] }.Normalize().VisibleMetrics);
        // Compact mode cannot stay pinned.
        Assert.False(new AppSettings { Mode = DisplayMode.Compact, ExpansionPinned = true }.Normalize().ExpansionPinned);
    }

    [Fact]
    public void Normalize_keeps_canonical_boss_keys_known_sound_categories_and_known_window_surfaces()
    {
        var normalized = new AppSettings
        {
            SelectedWorldBossIds = ["field-boss:7", "Field-Boss:007", "nope", "field-boss:0"],
            NextBossSelectedIds = null,
            NextBossSelectedGrades = [BossLootGrade.Gold, (BossLootGrade)40, BossLootGrade.Gold],
            ReminderSounds = new() { ["Shugo"] = ReminderSoundChoice.Horn, ["Rift"] = (ReminderSoundChoice)42, ["Siege"] = ReminderSoundChoice.Chime },
            WindowPreferences = new() { ["Detail"] = new(double.NaN, 10, 3), ["Nowhere"] = new(1, 1) }
        }.Normalize();

        // Field-Boss:007 normalizes to the same key as field-boss:7 and is merged; nope and
        // field-boss:0 are rejected.
        Assert.Equal(["field-boss:7"], normalized.SelectedWorldBossIds);
        Assert.Null(normalized.NextBossSelectedIds);
        Assert.Equal([BossLootGrade.Gold], normalized.NextBossSelectedGrades);
        // Undefined sound 42 becomes Auto; Siege is not a known category and is dropped.
        Assert.Equal(
            new Dictionary<string, ReminderSoundChoice> { ["Shugo"] = ReminderSoundChoice.Horn, ["Rift"] = ReminderSoundChoice.Auto },
            normalized.ReminderSounds);
        // The unknown Nowhere surface is dropped. For Detail, a NaN left becomes null and opacity
        // 3 clamps to 1.
        Assert.Equal(new OverlayWindowPreferences(null, 10, 1), Assert.Single(normalized.WindowPreferences!).Value);
    }
}
