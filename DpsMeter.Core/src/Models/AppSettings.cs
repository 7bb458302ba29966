/*
 * AppSettings holds the overlay's user preferences and their defaults, and Normalize turns a
 * possibly inconsistent instance into a corrected copy. Normalize clamps numbers to fixed ranges,
 * replaces non-finite doubles and undefined enum values with defaults, and drops unknown keys and
 * duplicate IDs. It builds the metric list through NormalizeMetrics. The instance it is called on
 * is left unchanged.
 */
namespace DpsMeter.Core.Models;

using DpsMeter.Core.Reminders;

/// <summary>
/// A record so that Normalize can copy every property with a `with` expression before overwriting
/// the ones it corrects.
/// </summary>
public sealed record AppSettings
{
    public DisplayMode Mode { get; set; } = DisplayMode.Full;

    public double Opacity { get; set; } = 0.94;

    public bool AlwaysOnTop { get; set; } = true;

    public bool ClickThrough { get; set; }

    public bool Locked { get; set; }

    public bool AutoHide { get; set; } = true;

    public bool ExpansionPinned { get; set; }

    public bool FamiliarTrackerEnabled { get; set; } = true;

    public bool NextBossTrackerEnabled { get; set; } = true;

    public bool AbyssFarmTrackerEnabled { get; set; }

    public double AbyssFarmWindowWidth { get; set; } = 280;

    public double AbyssFarmWindowHeight { get; set; } = 128;

    /// <summary>
    /// Normalize keeps null here as null, so an unset selection stays distinct from an empty one;
    /// the same holds for NextBossSelectedGrades and SelectedWorldBossIds.
    /// </summary>
    public List<string>? NextBossSelectedIds { get; set; }

    public List<BossLootGrade>? NextBossSelectedGrades { get; set; }

    public double NextBossWindowScale { get; set; } = 1.0;

    public int VisibleRows { get; set; } = 6;

    public double Scale { get; set; } = 1.0;

    public string Theme { get; set; } = "Obsidienne";

    public Dictionary<string, string> ClassColors { get; set; } =
        ClassColorPalette.CreateDefault();

    public Dictionary<string, string> PlayerColors { get; set; } = [];

    public Dictionary<string, string> Hotkeys { get; set; } = new()
    {
        ["ToggleVisibility"] = "Ctrl+Shift+F8",
        ["ResetCombat"] = "Ctrl+Shift+F9",
        ["ToggleClickThrough"] = "Ctrl+Shift+F10",
        ["CycleMode"] = "Ctrl+Shift+F11"
    };

    /// <summary>
    /// Normalize only turns null into an empty string; any other text, whitespace included, is
    /// kept.
    /// </summary>
    public string CaptureAdapter { get; set; } = "";

    public int CapturePort { get; set; }

    public string CaptureProfile { get; set; } = "Global";

    public double WindowLeft { get; set; } = 120;

    public double WindowTop { get; set; } = 120;

    public double WindowWidth { get; set; } = 320;

    public double WindowHeight { get; set; } = 252;

    /// <summary>
    /// Null means no saved position; Normalize turns NaN or infinity into null as well.
    /// </summary>
    public double? DetailWindowLeft { get; set; }

    public double? DetailWindowTop { get; set; }

    public double DetailWindowWidth { get; set; } = 320;

    public double DetailWindowHeight { get; set; } = 300;

    public int LocalPlayerId { get; set; }

    public bool ReminderNotifications { get; set; } = true;

    public bool ReminderSound { get; set; } = true;

    public ReminderPosition ReminderPosition { get; set; } =
        ReminderPosition.TopCenter;

    public List<string>? SelectedWorldBossIds { get; set; }

    /// <summary>
    /// Declared nullable but starts empty, and Normalize always replaces null with an empty
    /// dictionary.
    /// </summary>
    public Dictionary<string, ReminderSoundChoice>? ReminderSounds { get; set; } = [];

    public Dictionary<string, OverlayWindowPreferences>? WindowPreferences { get; set; } = [];

    public int HistoryLimit { get; set; } = 30;

    public bool AutomaticHistoryCleanup { get; set; } = true;

    public string DisplayFilter { get; set; } = "Auto";

    public List<int> SelectedPlayerIds { get; set; } = [];

    /// <summary>
    /// Matches the allowed list in NormalizeMetrics; a name added there must also be added here to
    /// be shown by default.
    /// </summary>
    public List<string> VisibleMetrics { get; set; } =
    [
        nameof(SessionSnapshot.Dps),
        nameof(SessionSnapshot.Hps),
        nameof(SessionSnapshot.Taken),
        nameof(SessionSnapshot.Buffs),
        nameof(SessionSnapshot.Debuffs),
        nameof(SessionSnapshot.Deaths),
        nameof(SessionSnapshot.Interrupts),
        nameof(SessionSnapshot.Absorbed),
        nameof(SessionSnapshot.Activity)
    ];

    public AppSettings Normalize()
    {
        // Shallow copy: PlayerColors and Hotkeys, when non-null, stay the same dictionary objects
        // as in the source instance.
        var normalized = this with { };
        // A numeric value outside the enum's named members falls back to Full.
        normalized.Mode = Enum.IsDefined(Mode) ? Mode : DisplayMode.Full;
        normalized.ReminderPosition = Enum.IsDefined(ReminderPosition)
            ? ReminderPosition
            : ReminderPosition.TopCenter;
        // Keys are normalized before deduplication, so two spellings that map to the same key
        // collapse to one. OfType<string> drops keys for which the normalizer returns null.
        normalized.SelectedWorldBossIds = SelectedWorldBossIds
            ?.Select(ReminderPolicy.NormalizeWorldBossKey)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();
        normalized.NextBossSelectedIds = NextBossSelectedIds
            ?.Select(ReminderPolicy.NormalizeWorldBossKey)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();
        normalized.NextBossSelectedGrades = NextBossSelectedGrades?
            .Where(grade => Enum.IsDefined(grade))
            .Distinct()
            .ToList();
        // For example, 2.0 becomes 1.6, 0.5 becomes 0.7 and NaN becomes 1.0.
        normalized.NextBossWindowScale = double.IsFinite(NextBossWindowScale)
            ? Math.Clamp(NextBossWindowScale, 0.7, 1.6)
            : 1.0;
        normalized.AbyssFarmWindowWidth = double.IsFinite(
            AbyssFarmWindowWidth)
            ? Math.Clamp(AbyssFarmWindowWidth, 240, 900)
            : 280;
        normalized.AbyssFarmWindowHeight = double.IsFinite(
            AbyssFarmWindowHeight)
            ? Math.Clamp(AbyssFarmWindowHeight, 128, 600)
            : 128;
        // Entries whose key is not a sound category are removed, and undefined sound values become
        // Auto.
        normalized.ReminderSounds = (ReminderSounds ?? [])
            .Where(pair => ReminderPolicy.IsSoundCategory(pair.Key))
            .ToDictionary(
                pair => pair.Key,
                pair => Enum.IsDefined(pair.Value)
                    ? pair.Value
                    : ReminderSoundChoice.Auto);
        // A window preference is kept only if its key is listed here, so a new overlay surface
        // needs its name added.
        var knownSurfaces = new[]
        {
            "Detail",
            "Events",
            "Alerts",
            "Update",
            "Settings",
            "NextBoss",
            "History",
            "Familiars",
            "AbyssFarm"
        };
        // Null values are filtered out first, because Normalize is then called on each remaining
        // value.
        normalized.WindowPreferences = (WindowPreferences ?? [])
            .Where(pair => knownSurfaces.Contains(pair.Key) &&
                pair.Value is not null)
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value.Normalize());

        // Compares against the incoming Mode, not the corrected one, so an undefined Mode keeps
        // the pin even though it is normalized to Full.
        normalized.ExpansionPinned = ExpansionPinned &&
            Mode != DisplayMode.Compact;
        normalized.Opacity = double.IsFinite(Opacity)
            ? Math.Clamp(Opacity, 0.25, 1)
            : 0.94;
        normalized.Scale = double.IsFinite(Scale)
            ? Math.Clamp(Scale, 0.65, 2)
            : 1;
        // Integers cannot be NaN or infinite, so clamping alone bounds them; for example, 0 rows
        // becomes 1.
        normalized.VisibleRows = Math.Clamp(VisibleRows, 1, 40);
        normalized.HistoryLimit = Math.Clamp(HistoryLimit, 1, 1000);
        normalized.CapturePort = Math.Clamp(CapturePort, 0, 65_535);
        // Window positions are not clamped to any range, since they may legitimately be negative
        // on multi-monitor layouts; only NaN and infinity fall back to 120.
        normalized.WindowLeft = double.IsFinite(WindowLeft) ? WindowLeft : 120;
        normalized.WindowTop = double.IsFinite(WindowTop) ? WindowTop : 120;
        normalized.WindowWidth = double.IsFinite(WindowWidth)
            ? Math.Clamp(WindowWidth, 240, 1400)
            : 320;
        normalized.WindowHeight = double.IsFinite(WindowHeight)
            ? Math.Clamp(WindowHeight, 80, 1400)
            : 252;
        normalized.DetailWindowLeft = DetailWindowLeft is { } left &&
            double.IsFinite(left) ? left : null;
        normalized.DetailWindowTop = DetailWindowTop is { } top &&
            double.IsFinite(top) ? top : null;
        normalized.DetailWindowWidth = double.IsFinite(DetailWindowWidth)
            ? Math.Clamp(DetailWindowWidth, 280, 1400)
            : 320;
        normalized.DetailWindowHeight = double.IsFinite(DetailWindowHeight)
            ? Math.Clamp(DetailWindowHeight, 210, 1400)
            : 300;
        normalized.LocalPlayerId = Math.Max(0, LocalPlayerId);
        // Case-sensitive match against the accepted filter names; any other string, including
        // null, becomes "Auto".
        normalized.DisplayFilter = DisplayFilter is "Auto" or "Tous" or
            "Soi" or "Groupe" or "Raid" or "Selection"
            ? DisplayFilter
            : "Auto";
        // A null list becomes empty. IDs of zero or below are dropped, and order is preserved with
        // repeats removed.
        normalized.SelectedPlayerIds = (SelectedPlayerIds ?? [])
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        normalized.Theme = string.IsNullOrWhiteSpace(Theme)
            ? "Obsidienne"
            : Theme;
        normalized.CaptureAdapter = CaptureAdapter ?? "";
        normalized.CaptureProfile = string.IsNullOrWhiteSpace(CaptureProfile)
            ? "Global"
            : CaptureProfile;
        // ClassColorPalette.NormalizeLegacy decides the result for the stored class colors.
        normalized.ClassColors = ClassColorPalette.NormalizeLegacy(ClassColors);
        normalized.PlayerColors = PlayerColors ?? [];
        normalized.Hotkeys = Hotkeys ?? [];
        normalized.VisibleMetrics = NormalizeMetrics(VisibleMetrics);
        return normalized;
    }

    /// <summary>
    /// Returns the requested metrics in their given order, restricted to the known names, and never
    /// returns an empty list.
    /// </summary>
    private static List<string> NormalizeMetrics(List<string>? metrics)
    {
        string[] allowed =
        [
            nameof(SessionSnapshot.Dps),
            nameof(SessionSnapshot.Hps),
            nameof(SessionSnapshot.Taken),
            nameof(SessionSnapshot.Buffs),
            nameof(SessionSnapshot.Debuffs),
            nameof(SessionSnapshot.Deaths),
            nameof(SessionSnapshot.Interrupts),
            nameof(SessionSnapshot.Absorbed),
            nameof(SessionSnapshot.Activity)
        ];

        // The name "Absorbs" is mapped to Absorbed before filtering, so a list holding both yields
        // one Absorbed. Unknown names are dropped.
        var result = (metrics ?? [])
            .Select(m => m == "Absorbs" ? nameof(SessionSnapshot.Absorbed) : m)
            .Where(allowed.Contains)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // If nothing valid remains, for example from null or ["Foo"], the result is just Dps.
        return result.Count > 0 ? result : [nameof(SessionSnapshot.Dps)];
    }
}
