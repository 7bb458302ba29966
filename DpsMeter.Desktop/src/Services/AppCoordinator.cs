/*
 * Coordinates the meter's windows: the main meter, the player detail window and a set of tracked
 * utility and overlay windows. It decides where they sit, which display mode they show and when
 * their placement is written back to the session settings. The session's mutable settings are the
 * shared state. ApplySettings pushes them to every window, and window move and resize events write
 * positions back into them. A restartable timer then debounces the save. While a settings preview
 * is open, positions are only staged and nothing is saved until EndSettingsPreview. Show must run
 * before automatic-mode refreshes, size capture or debounced saves take effect.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Views;

namespace DpsMeter.Desktop.Services;

public sealed partial class AppCoordinator : IDisposable
{
    private readonly OverlayService overlay = new();
    /// <summary>
    /// Maps each tracked window to its key in WindowPreferences. One key can be shared by several
    /// windows.
    /// </summary>
    private readonly Dictionary<Window, string> managedWindows = new();
    /// <summary>
    /// Position each tracked window had when it first loaded, or the default that
    /// ResetWindowPosition computed. It is used when no saved position exists.
    /// </summary>
    private readonly Dictionary<Window, Point> initialWindowPositions = new();
    private readonly TrayService tray;
    private readonly DispatcherTimer positionTimer;
    /// <summary>
    /// Last non-Mini mode, so that leaving Mini returns to Full or Compact as it was before.
    /// </summary>
    private DisplayMode expandedMode = DisplayMode.Full;
    private SettingsWindow? settingsWindow;
    private HistoryWindow? historyWindow;
    private Window? placementPreview;
    private bool registerHotkeys = true;
    /// <summary>
    /// True while this class moves a window itself, so that LocationChanged and SizeChanged
    /// handlers skip recording that move.
    /// </summary>
    private bool applyingWindowLayout;
    /// <summary>
    /// Detail position captured when a settings preview starts. It stands in for an unsaved detail
    /// position during the preview.
    /// </summary>
    private Point? detailPreviewOrigin;
    public bool IsExiting { get; private set; }
    private bool initialized;
    private bool detailHiddenByCollapse;
    private bool previewingSettings;
    /// <summary>
    /// Mode the windows currently show. This can differ from Settings.Mode when automaticMode
    /// overrides it.
    /// </summary>
    private DisplayMode presentedMode;
    private DisplayMode? automaticMode;
    private (bool CombatActive, bool Archive)? lastAutomaticState;

    public AppCoordinator(
        CombatSession session,
        ReminderSoundService? reminderSound = null)
    {
        Session = session;
        presentedMode = session.Settings.Mode;
        Main = new MainWindow(this, new(session));
        Detail = new DetailWindow(this, new(session));
        WindowActivationPolicy.Attach(Main, false);
        WindowActivationPolicy.Attach(Detail, false);
        Companion = new GameCompanionService(this, reminderSound);
        Familiars = new(this);
        AbyssFarm = new(this);
        // Keeps the meter's next-event line in step with the companion service.
        Companion.Changed += () => Main.Model.NextEventText = Companion.NextEventText;
        Application.Current.MainWindow = Main;
        // Debounce timer: each ScheduleSavePosition restarts it, so the save runs only 650 ms
        // after the last move or resize.
        positionTimer = new() { Interval = TimeSpan.FromMilliseconds(650) };
        positionTimer.Tick += async (_, _) =>
        {
            // Stopped before awaiting so that one tick produces exactly one save, even if the save
            // takes longer than the interval.
            positionTimer.Stop();
            await SavePositionAsync();
        };
        tray = new(this);
        overlay.RegistrationFailed += session.ReportStatus;
        Main.LocationChanged += (_, _) =>
            RememberMeterPosition();
        Detail.LocationChanged += (_, _) =>
            RememberDetailPosition();
        // Lets combat or history changes switch the automatic display mode, through
        // RefreshAutomaticDisplay.
        Session.Changed += RefreshAutomaticDisplay;
    }

    public CombatSession Session { get; }
    public MainWindow Main { get; }
    public DetailWindow Detail { get; }
    public GameCompanionService Companion { get; }
    internal FamiliarOverlayService Familiars { get; }
    internal AbyssFarmOverlayService AbyssFarm { get; }
    public Window? SettingsView => settingsWindow;
    public Window? HistoryView => historyWindow;

    public Func<Task>? CheckForUpdatesHandler { get; set; }

    public Action? OpenRemindersHandler { get; set; }
    public void OpenReminders()
    {
        // An assigned handler takes precedence. Without one, only a status message is shown.
        if (OpenRemindersHandler is { } open)
        {
            open();
            return;
        }
        Session.ReportStatus(
            "Rappels : configuration en préparation.");
    }

    public void Show(bool registerHotkeys = true)
    {
        this.registerHotkeys = registerHotkeys;
        // Keeps at least about 100 px of width and 60 px of height inside the virtual screen. For
        // example, with a 1920 px-wide screen starting at 0, a saved left of 2500 becomes 1820.
        Main.Left = ClampPosition(
            Session.Settings.WindowLeft,
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenWidth - 100);
        Main.Top = ClampPosition(
            Session.Settings.WindowTop,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenHeight - 60);
        Main.Width = Session.Settings.WindowWidth;
        Main.Height = Session.Settings.WindowHeight;
        Detail.Width = Session.Settings.DetailWindowWidth;
        Detail.Height = Session.Settings.DetailWindowHeight;
        // With no saved detail position, the detail window defaults to below the meter with a 16
        // px gap.
        Detail.Left = Session.Settings.DetailWindowLeft ?? Main.Left;
        Detail.Top = Session.Settings.DetailWindowTop
                     ?? Main.Top + Main.Height + 16;
        // The fallback applies only to the computed default. If the default would cross the work
        // area's bottom, the detail window moves to the right of the meter instead, top-aligned.
        if (Session.Settings.DetailWindowTop is null
            && Detail.Top + Detail.Height > SystemParameters.WorkArea.Bottom)
        {
            Detail.Top = Main.Top;
            Detail.Left = Main.Left + Main.Width + 16;
        }
        Detail.Left = ClampPosition(
            Detail.Left,
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenWidth - 100);
        Detail.Top = ClampPosition(
            Detail.Top,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenHeight - 60);
        Main.Show();
        // The detail window opens only when a participant already exists, selecting the first one
        // on DPS, and never in Mini mode.
        var first = Session.Snapshot.Participants.FirstOrDefault();
        if (first is not null)
        {
            Detail.Model.SelectPlayer(
                first.Id,
                Presentation.MeterMetric.Dps);
            if (Session.Settings.Mode != DisplayMode.Mini)
                Detail.Show();
        }
        // Must be set before ApplySettings. Automatic refreshes, expanded-size capture and
        // debounced saves all do nothing until then.
        initialized = true;
        ApplySettings();
    }

    private static double ClampPosition(
        double position,
        double start,
        double span)
    {
        // Math.Clamp throws when min exceeds max. The Math.Max keeps the upper bound at least
        // equal to start when span is negative, as on a screen narrower than the 100 px margin.
        return Math.Clamp(
            position,
            start,
            Math.Max(start, start + span));
    }

    public void OpenPlayer(
        int id,
        Presentation.MeterMetric metric,
        string? tab = null)
    {
        // An explicit open overrides a collapse. A later expand then does not re-show a window the
        // user has dealt with.
        detailHiddenByCollapse = false;
        Detail.Model.SelectPlayer(id, metric);
        if (tab is not null)
            Detail.Model.Tab = tab;
        Detail.Show();
        OverlayService.Apply(Detail, Session.Settings);
    }

    public void HideMain()
    {
        Main.Hide();
    }

    public void Restore()
    {
        // Restoring always turns click-through off, so the meter becomes interactive again.
        Session.Settings.ClickThrough = false;
        Main.Show();
        ApplySettings();
        _ = SaveSettingsAsync();
    }

    public void CycleMode()
    {
        // Cycles Full → Compact → Mini → Full. Any other value also goes to Full.
        SetDisplayMode(presentedMode switch
        {
            DisplayMode.Compact => DisplayMode.Mini,
            DisplayMode.Full => DisplayMode.Compact,
            _ => DisplayMode.Full
        });
    }

    public void ToggleExpansion(bool togglePin = false)
    {
        // With togglePin, only the pin flag flips. Pinning expands from Mini, or else keeps the
        // current mode. Unpinning clears the automatic state so that ApplySettings recomputes it.
        if (togglePin)
        {
            Session.Settings.ExpansionPinned = !Session.Settings.ExpansionPinned;
            if (Session.Settings.ExpansionPinned)
            {
                SetDisplayMode(presentedMode == DisplayMode.Mini
                    ? expandedMode : presentedMode);
                return;
            }
            automaticMode = null;
            lastAutomaticState = null;
            ApplySettings();
            _ = SaveSettingsAsync();
            return;
        }

        // A plain toggle always unpins, then switches between Mini and the last expanded mode.
        Session.Settings.ExpansionPinned = false;
        SetDisplayMode(presentedMode == DisplayMode.Mini
            ? expandedMode
            : DisplayMode.Mini);
    }

    private void SetDisplayMode(DisplayMode mode)
    {
        // Persist the width/height of the mode being left before the mode,
        // its window and the saved dimensions all switch together.
        RememberExpandedSize();
        // A manual choice clears any automatic override. It also records the current
        // combat/history state in lastAutomaticState, which UpdateAutomaticMode reads.
        automaticMode = null;
        Session.Settings.Mode = mode;
        // Mini cannot stay pinned.
        if (mode == DisplayMode.Mini)
            Session.Settings.ExpansionPinned = false;
        lastAutomaticState = (
            Session.IsLiveCombatActive, Session.IsViewingHistory);
        ApplySettings();
        _ = SaveSettingsAsync();
    }

    public void ApplySettings()
    {
        UpdateAutomaticMode();
        Main.Model.PresentationMode = automaticMode;
        // The presented mode is the automatic one when set, or else the saved one. Either, when
        // not Mini, becomes the mode to return to after Mini.
        var mode = automaticMode ?? Session.Settings.Mode;
        if (Session.Settings.Mode != DisplayMode.Mini)
            expandedMode = Session.Settings.Mode;
        if (mode != DisplayMode.Mini)
            expandedMode = mode;
        // These checks compare against presentedMode before it is updated below. Collapsing to
        // Mini hides a visible detail window and remembers that. Expanding re-shows it only if the
        // collapse hid it.
        if (mode == DisplayMode.Mini
            && presentedMode != DisplayMode.Mini
            && Detail.IsVisible)
        {
            detailHiddenByCollapse = true;
            Detail.Hide();
        }
        else if (mode != DisplayMode.Mini
            && presentedMode == DisplayMode.Mini
            && detailHiddenByCollapse)
        {
            detailHiddenByCollapse = false;
            Detail.Show();
        }
        presentedMode = mode;
        Main.ApplyAppearance(Session.Settings);
        Detail.ApplyAppearance(SettingsForWindow("Detail"));
        // The detail window uses its saved position. During a preview with none saved, it keeps
        // the origin captured at the preview's start.
        ApplySavedPosition(
            Detail,
            Session.Settings.DetailWindowLeft
                ?? detailPreviewOrigin?.X,
            Session.Settings.DetailWindowTop
                ?? detailPreviewOrigin?.Y);
        // The meter is repositioned from settings only while previewing, so previewed coordinates
        // move it live.
        if (previewingSettings)
        {
            ApplySavedPosition(
                Main,
                Session.Settings.WindowLeft,
                Session.Settings.WindowTop);
        }
        // Iterates a copy, so entries may change during the loop without breaking enumeration.
        // Only visible windows are restyled.
        foreach (var (window, key) in managedWindows.ToArray())
            if (window.IsVisible)
                ApplyManagedAppearance(window, key);
        if (registerHotkeys)
        {
            // Hotkeys are registered again on every apply, with the current settings.
            overlay.Register(Main, Session.Settings, new()
            {
                ["ToggleVisibility"] = () =>
                {
                    // Hides the meter only when it is visible and interactive. Otherwise it
                    // restores it, which also clears click-through.
                    if (Main.IsVisible && !Session.Settings.ClickThrough)
                        HideMain();
                    else
                        Restore();
                },
                ["ResetCombat"] = Session.Reset,
                ["ToggleClickThrough"] = () =>
                {
                    Session.Settings.ClickThrough =
                        !Session.Settings.ClickThrough;
                    ApplySettings();
                    _ = SaveSettingsAsync();
                },
                ["CycleMode"] = CycleMode
            });
        }
        // Refreshes run last, after the mode and appearance are in place.
        Main.Model.Refresh();
        Detail.Model.Refresh();
        Familiars.Refresh();
        AbyssFarm.Refresh();
    }

    private void RefreshAutomaticDisplay()
    {
        // Reapplies only after Show, not during Exit, and only when UpdateAutomaticMode reports
        // true.
        if (initialized && !IsExiting && UpdateAutomaticMode())
            ApplySettings();
    }

    private void RememberExpandedSize()
    {
        // Only the Full layout's size is saved, and never while previewing. It is stored unscaled:
        // a 600 px-wide meter at Scale 1.5 stores 400.
        if (!initialized || previewingSettings
            || presentedMode != DisplayMode.Full)
        {
            return;
        }
        Session.Settings.WindowWidth = Main.Width / Session.Settings.Scale;
        Session.Settings.WindowHeight = Main.Height / Session.Settings.Scale;
    }

    public Brush SurfaceBrush(AppSettings settings)
    {
        // Any unknown theme name falls back to the last color.
        var color = settings.Theme switch
        {
            "Bleu nuit" => Color.FromRgb(14, 27, 46),
            "Ardoise" => Color.FromRgb(38, 44, 52),
            _ => Color.FromRgb(17, 25, 31)
        };
        // Opacity maps to alpha. For example, 0.8 gives (byte)204.
        color.A = (byte)(255 * settings.Opacity);
        // Gradient from a lighter tint to the base color at 90°. The default (17,25,31) starts
        // from (26,36,48). Each channel is capped at 255.
        return new System.Windows.Media.LinearGradientBrush(Color.FromArgb(
            color.A,
            (byte)Math.Min(255, color.R + 9),
            (byte)Math.Min(255, color.G + 11),
            (byte)Math.Min(255, color.B + 17)), color, 90);
    }

    public void OpenSettings(string? player = null)
    {
        // A single settings window is kept. The player argument is used only when a new one is
        // created, and closing it clears the field.
        if (settingsWindow is null)
        {
            settingsWindow = new SettingsWindow(this, player);
            settingsWindow.Closed += (_, _) => settingsWindow = null;
        }
        ShowUtility(settingsWindow);
    }

    internal void PreviewSettings(AppSettings settings)
    {
        // Order matters. The preview begins before the session takes the previewed settings, so
        // positions and saves are already frozen when ApplySettings runs.
        BeginSettingsPreview();
        Session.PreviewSettings(settings);
        ApplySettings();
        Companion.RefreshPreferences();
    }

    internal void BeginSettingsPreview()
    {
        // Captures the detail origin only on the first call of a preview session, so repeated
        // previews keep the original point.
        if (!previewingSettings)
            detailPreviewOrigin = new(Detail.Left, Detail.Top);
        previewingSettings = true;
        // Cancels any pending save, so no previewed position is written.
        positionTimer.Stop();
    }

    internal void EndSettingsPreview()
    {
        // Closes any placement preview window opened by PlaceWindow, then restarts the debounced
        // save.
        placementPreview?.Close();
        placementPreview = null;
        detailPreviewOrigin = null;
        previewingSettings = false;
        ScheduleSavePosition();
    }

    public void OpenHistory()
    {
        if (historyWindow is null)
        {
            historyWindow = new HistoryWindow(this, null);
            historyWindow.Closed += (_, _) => historyWindow = null;
        }
        ShowUtility(historyWindow);
    }

    internal void ShowUtility(Window window)
    {
        // Utility windows get a route back to the meter and can only be dragged while the layout
        // is unlocked.
        if (window is UtilityWindow utility)
        {
            utility.ReturnToMeter = ReturnToMeter;
            utility.CanMove = () => !Session.Settings.Locked;
        }
        // Only these four window types are tracked under a preference key. Others just take the
        // Settings opacity and are not remembered.
        var key = window switch
        {
            SettingsWindow => "Settings",
            HistoryWindow => "History",
            RemindersWindow => "Events",
            NextBossWindow => "NextBoss",
            _ => null
        };
        if (key is not null) TrackWindow(window, key);
        else window.Opacity = SettingsForWindow("Settings").Opacity;
        window.Topmost = RequiresVisibleConfiguration(window)
            || Session.Settings.AlwaysOnTop;
        window.Show();
        ApplyUtilityAppearance(window);
    }

    internal AppSettings SettingsForWindow(string key)
    {
        // Works on a record copy, so overriding Opacity for one window leaves the session's own
        // value unchanged.
        var appearance = Session.Settings with { };
        // Per-window opacity wins when set. Otherwise the global opacity applies.
        appearance.Opacity = Session.Settings.WindowPreferences
            .GetValueOrDefault(key)?.Opacity
            ?? Session.Settings.Opacity;
        return appearance;
    }

    internal void TrackWindow(Window window, string key)
    {
        if (window is UtilityWindow utility)
            utility.CanMove = () => !Session.Settings.Locked;
        if (window is ReminderToastWindow toast)
            toast.CanMove = () => !Session.Settings.Locked;
        // A window already tracked only gets its appearance reapplied, so handlers are never
        // attached twice.
        if (!managedWindows.TryAdd(window, key))
        {
            ApplyManagedAppearance(window, key);
            return;
        }
        var preferences = Session.Settings.WindowPreferences.GetValueOrDefault(key);
        // A saved position switches startup to Manual, so WPF does not center the window over the
        // saved coordinates.
        if (preferences?.Left is not null && preferences.Top is not null)
            window.WindowStartupLocation = WindowStartupLocation.Manual;
        ApplyManagedAppearance(window, key);
        // TryAdd keeps the first loaded position as the fallback, unless ResetWindowPosition
        // replaces it.
        window.Loaded += (_, _) => initialWindowPositions.TryAdd(
            window,
            new Point(window.Left, window.Top));
        window.LocationChanged += (_, _) =>
        {
            // Ignores moves made by this class, by hidden or unloaded windows, during exit, or
            // while a window positions itself.
            if (applyingWindowLayout || !window.IsVisible || !window.IsLoaded
                || IsExiting || window is UpdatePromptWindow
                { IsPositioning: true }
                || window is ReminderToastWindow
                { IsPositioning: true })
                return;
            var current = Session.Settings.WindowPreferences
                .GetValueOrDefault(key)
                ?? new OverlayWindowPreferences(null, null, null);
            // Keeps the preference's other fields and replaces only Left/Top, then debounces the
            // save.
            Session.Settings.WindowPreferences[key] = current with
            {
                Left = window.Left,
                Top = window.Top
            };
            ScheduleSavePosition();
        };
        if (window is AbyssFarmWindow)
            window.SizeChanged += (_, args) =>
            {
                if (applyingWindowLayout || !window.IsVisible
                    || !window.IsLoaded || IsExiting
                    || window.WindowState != WindowState.Normal) return;
                // Size is kept within 240–900 by 128–600. A change under 0.01 in both dimensions
                // is ignored to avoid needless saves.
                var width = Math.Clamp(args.NewSize.Width, 240, 900);
                var height = Math.Clamp(args.NewSize.Height, 128, 600);
                if (Math.Abs(Session.Settings.AbyssFarmWindowWidth - width) < .01
                    && Math.Abs(Session.Settings.AbyssFarmWindowHeight - height) < .01)
                    return;
                Session.Settings.AbyssFarmWindowWidth = width;
                Session.Settings.AbyssFarmWindowHeight = height;
                ScheduleSavePosition();
            };
        // Untracking on close keeps the maps from holding closed windows.
        window.Closed += (_, _) =>
        {
            managedWindows.Remove(window);
            initialWindowPositions.Remove(window);
        };
    }

    private void ApplyManagedAppearance(Window window, string key)
    {
        var opacity = SettingsForWindow(key).Opacity;
        var preferences = Session.Settings.WindowPreferences
            .GetValueOrDefault(key);
        // Read before any repositioning, so the work area reflects where the window currently is.
        var workArea = window is NextBossWindow && window.IsVisible
            ? NextBossWindow.WorkArea(window) : (Rect?)null;
        // Toasts place themselves from the reminder position, saved preferences and opacity, so
        // the generic placement below is skipped.
        if (window is ReminderToastWindow toast)
        {
            toast.Reposition(
                Session.Settings.ReminderPosition,
                preferences,
                opacity);
            return;
        }
        window.Opacity = opacity;
        if (window is FamiliarTrackerWindow familiar)
            familiar.ApplyAppearance(SettingsForWindow(key));
        if (window is NextBossWindow nextBoss)
            nextBoss.ApplyAppearance(SettingsForWindow(key));
        if (window is AbyssFarmWindow abyssFarm)
            abyssFarm.ApplyAppearance(SettingsForWindow(key));
        // Placement precedence: the update prompt places itself, then a saved Left/Top, then the
        // window's initial position.
        if (window is UpdatePromptWindow updatePrompt)
            updatePrompt.RefreshPlacement();
        else if (preferences?.Left is { } left
            && preferences.Top is { } top)
            ApplySavedPosition(window, left, top);
        else if (initialWindowPositions.TryGetValue(
                     window,
                     out var initial))
            ApplySavedPosition(
                window,
                initial.X,
                initial.Y);
        if (window is NextBossWindow nextBossWindow && workArea is { } area)
            nextBossWindow.ConstrainToWorkArea(area);
        if (window is UtilityWindow utility && window.IsVisible)
            ApplyUtilityAppearance(utility);
    }

    private void ApplySavedPosition(
        Window window,
        double? left,
        double? top)
    {
        if (left is null || top is null)
            return;
        // Uses Width/Height when explicitly set. For auto-sized windows, where they are not
        // finite, it uses the rendered size.
        var size = new Size(
            double.IsFinite(window.Width)
                ? window.Width : window.ActualWidth,
            double.IsFinite(window.Height)
                ? window.Height : window.ActualHeight);
        var resolved = OverlayWindowPlacement.Resolve(
            OverlayWindowPlacement.Desktop,
            size,
            left.Value,
            top.Value);
        // Restores the previous flag rather than false, so nested layout calls keep suppressing
        // the move handlers.
        var previous = applyingWindowLayout;
        applyingWindowLayout = true;
        try
        {
            window.Left = resolved.X;
            window.Top = resolved.Y;
        }
        finally
        {
            applyingWindowLayout = previous;
        }
    }

    private void RememberMeterPosition()
    {
        // Dragging the main meter is a placement preview until the settings
        // form is saved or cancelled. Otherwise an ordinary LocationChanged
        // event during setup would auto-save and capture unrelated edits.
        if (previewingSettings && !applyingWindowLayout && Main.IsVisible)
        {
            Session.Settings.WindowLeft = Main.Left;
            Session.Settings.WindowTop = Main.Top;
        }
    }

    private void RememberDetailPosition()
    {
        // Records the detail position whenever the user moves it. It is written to disk by a later
        // save.
        if (!applyingWindowLayout && Detail.IsVisible)
        {
            Session.Settings.DetailWindowLeft = Detail.Left;
            Session.Settings.DetailWindowTop = Detail.Top;
        }
    }

    /// <summary>
    /// Shows or creates the window for a preference key so it can be dragged into place. Alerts,
    /// Update and Familiars each use a single placeholder window, which replaces any earlier one.
    /// Unknown keys throw.
    /// </summary>
    public void PlaceWindow(string key)
    {
        switch (key)
        {
            case "Meter": Main.Show(); break;
            case "Detail": Detail.Show(); break;
            case "Settings": OpenSettings(); break;
            case "History": OpenHistory(); break;
            case "Events": OpenReminders(); break;
            case "Alerts":
                // A persistent placeholder toast. Dragging it stores its position under Alerts and
                // schedules a save.
                placementPreview?.Close();
                placementPreview = new ReminderToastWindow(
                    "Déplacez cet aperçu par son titre.\n"
                    + "Enregistrer conservera sa position.",
                    () => { },
                    Session.Settings.ReminderPosition,
                    SettingsForWindow("Alerts").Opacity,
                    persistent: true,
                    moved: point =>
                        SavePreviewPosition("Alerts", point));
                TrackWindow(placementPreview, "Alerts");
                placementPreview.Show();
                break;
            case "Update":
                placementPreview?.Close();
                placementPreview =
                    UpdatePromptWindow.CreatePlacementPreview(this);
                placementPreview.Show();
                break;
            case "Familiars":
                placementPreview?.Close();
                // Familiar positioning mode lasts exactly as long as the preview window stays
                // open.
                Familiars.BeginPositioning();
                placementPreview = new FamiliarTrackerWindow(this, true);
                placementPreview.Closed += (_, _) =>
                    Familiars.EndPositioning();
                TrackWindow(placementPreview, "Familiars");
                placementPreview.Show();
                break;
            case "NextBoss": Companion.NextBosses.Open(); break;
            case "AbyssFarm": AbyssFarm.Open(); break;
            default: throw new ArgumentException(
                "Fenêtre inconnue.", nameof(key));
        }
        ApplySettings();
    }

    private void SavePreviewPosition(string key, Point point)
    {
        var current = Session.Settings.WindowPreferences.GetValueOrDefault(key)
                      ?? new OverlayWindowPreferences(null, null, null);
        Session.Settings.WindowPreferences[key] = current with
        {
            Left = point.X,
            Top = point.Y
        };
        ScheduleSavePosition();
    }

    public void ResetWindowPosition(string key)
    {
        // The meter resets to (120,120). The detail window resets to 16 px below the meter's
        // rendered height.
        if (key == "Meter")
        {
            Session.Settings.WindowLeft = 120;
            Session.Settings.WindowTop = 120;
            ApplySavedPosition(Main, 120, 120);
        }
        else if (key == "Detail")
        {
            Session.Settings.DetailWindowLeft = Main.Left;
            Session.Settings.DetailWindowTop =
                Main.Top + Main.ActualHeight + 16;
            ApplySavedPosition(Detail,
                Session.Settings.DetailWindowLeft,
                Session.Settings.DetailWindowTop);
        }
        else
        {
            // For other keys, the saved Left/Top are cleared and each open window with that key
            // moves to its type's default. The default is stored as its initial position, so later
            // appearance updates keep it there.
            var preferences = Session.Settings.WindowPreferences
                .GetValueOrDefault(key)
                ?? new OverlayWindowPreferences(
                    null, null, null);
            Session.Settings.WindowPreferences[key] = preferences with
            {
                Left = null,
                Top = null
            };
            foreach (var (window, windowKey) in managedWindows.ToArray())
                if (windowKey == key)
                {
                    // Alerts use a fixed 280×88 size. Unlisted keys are centered in the work area.
                    var location = key switch
                    {
                        "Alerts" => ReminderToastPlacement.Resolve(
                            SystemParameters.WorkArea,
                            new Size(280, 88),
                            Session.Settings.ReminderPosition),
                        "Update" => UpdatePromptWindow.ResolveBottomRight(
                            SystemParameters.WorkArea,
                            new Size(
                                window.ActualWidth,
                                window.ActualHeight)),
                        "Familiars" => FamiliarTrackerWindow.DefaultPosition(
                            this,
                            new Size(
                                window.ActualWidth,
                                window.ActualHeight)),
                        "NextBoss" => NextBossWindow.DefaultPosition(
                            this,
                            new Size(
                                window.ActualWidth,
                                window.ActualHeight)),
                        "AbyssFarm" => AbyssFarmWindow.DefaultPosition(
                            this,
                            new Size(
                                window.ActualWidth,
                                window.ActualHeight)),
                        _ => new Point(
                            SystemParameters.WorkArea.Left
                            + (SystemParameters.WorkArea.Width
                               - window.ActualWidth) / 2,
                            SystemParameters.WorkArea.Top
                            + (SystemParameters.WorkArea.Height
                               - window.ActualHeight) / 2)
                    };
                    initialWindowPositions[window] = location;
                    ApplySavedPosition(
                        window,
                        location.X,
                        location.Y);
                }
        }
        Companion.RefreshPreferences();
        ScheduleSavePosition();
    }

    private void ReturnToMeter()
    {
        Main.Show();
        ApplySettings();
    }

    private void ApplyUtilityAppearance(Window window)
    {
        // The three utility forms can only be resized while unlocked.
        if (window is SettingsWindow or HistoryWindow or RemindersWindow)
            window.ResizeMode = Session.Settings.Locked
                ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        // Utility windows are never click-through. The settings and color picker windows always
        // stay on top.
        OverlayService.Apply(window, Session.Settings with
        {
            ClickThrough = false,
            AlwaysOnTop = RequiresVisibleConfiguration(window)
                || Session.Settings.AlwaysOnTop
        });
    }

    private static bool RequiresVisibleConfiguration(Window window) =>
        window is SettingsWindow or ColorPickerWindow;

    public async void ReplayCapture()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Relire une capture réseau",
            Filter = "Captures réseau|*.pcap;*.pcapng;*.cap|"
                     + "Tous les fichiers|*.*"
        };
        // Starts a replay only when a file was chosen.
        if (dialog.ShowDialog() == true)
            await Session.ReplayCaptureAsync(dialog.FileName);
    }

    public async Task SaveSettingsAsync()
    {
        // Nothing is persisted during a preview. Failures are reported as status text instead of
        // propagating.
        if (previewingSettings) return;
        try
        {
            await Session.ApplySettingsAsync(Session.Settings);
        }
        catch (Exception exception)
        {
            Session.ReportStatus("Préférences : " + exception.Message);
        }
    }

    public void ScheduleSavePosition()
    {
        // Each call restarts the 650 ms countdown. Moves at 0, 300 and 500 ms produce a single
        // save at about 1150 ms.
        if (!initialized || IsExiting || previewingSettings)
            return;
        positionTimer.Stop();
        positionTimer.Start();
    }

    private async Task SavePositionAsync()
    {
        // Copies the live window geometry into settings. Sizes are divided by Scale, as in
        // RememberExpandedSize.
        Session.Settings.WindowLeft = Main.Left;
        Session.Settings.WindowTop = Main.Top;
        Session.Settings.DetailWindowLeft = Detail.Left;
        Session.Settings.DetailWindowTop = Detail.Top;
        Session.Settings.DetailWindowWidth =
            Detail.Width / Session.Settings.Scale;
        Session.Settings.DetailWindowHeight =
            Detail.Height / Session.Settings.Scale;
        // The meter size is saved only when the model reports the Full layout, so the Mini or
        // Compact size never overwrites it.
        if (Main.Model.IsFull)
        {
            Session.Settings.WindowWidth = Main.Width / Session.Settings.Scale;
            Session.Settings.WindowHeight = Main.Height / Session.Settings.Scale;
        }
        await SaveSettingsAsync();
    }

    public async void Exit()
    {
        // Re-entry is ignored. IsExiting is set first so that move handlers, scheduled saves and
        // automatic refreshes stop during shutdown.
        if (IsExiting)
            return;
        IsExiting = true;
        positionTimer.Stop();
        settingsWindow?.Close();
        Session.StopCapture();
        // Pending session saves finish before the final position save and disposal.
        await Session.WaitForPendingSavesAsync();
        await SavePositionAsync();
        Dispose();
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Unsubscribes before disposing the services, so a late session change cannot reapply
        // settings to windows being torn down.
        Session.Changed -= RefreshAutomaticDisplay;
        positionTimer.Stop();
        Familiars.Dispose();
        AbyssFarm.Dispose();
        placementPreview?.Close();
        Companion.Dispose();
        overlay.Dispose();
        tray.Dispose();
        Session.Dispose();
    }
}
