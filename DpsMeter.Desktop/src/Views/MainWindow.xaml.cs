/*
 * Code-behind for the meter's main window. It turns header clicks, buttons, metric tabs and row
 * clicks into calls on the shared AppCoordinator, and it sizes the window from the view model and
 * the session settings. ApplyAppearance sets the background, scale, overlay behaviour, resize mode
 * and size for the current mode (mini, compact or full). In compact ranking mode, a change in the
 * boss health bar height resizes the window to the recomputed compact height. Moving or resizing
 * the window schedules a position save, and closing it becomes an app exit.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Controls;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;
using DpsMeter.Desktop.ViewModels;

namespace DpsMeter.Desktop.Views;

public partial class MainWindow : Window {
    readonly AppCoordinator app;
    Action? openNpcapSetup;
    public MainWindow(AppCoordinator app, MainViewModel model) {
        this.app = app; Model = model; DataContext = model; InitializeComponent();
        model.PropertyChanged += (_, change) => {
            // The handler only acts on boss health height changes while the ranking is shown
            // outside full mode.
            if (change.PropertyName != nameof(MainViewModel.BossCurrentHealthHeight) || !Model.IsRanking || Model.IsFull) return;
            var expected = CompactHeight(app.Session.Settings);
            // The 0.1 tolerance skips rounding-level differences, so Height is only reassigned,
            // and a save only scheduled, when the size really changes.
            if (Math.Abs(Height - expected) > 0.1) Height = expected;
        };
        // Closing the meter exits the app: unless already exiting, the close is cancelled and Exit
        // is queued to run after this handler returns.
        Closing += (_, e) => { if (!app.IsExiting) { e.Cancel = true; Dispatcher.BeginInvoke(new Action(app.Exit)); } };
        LocationChanged += (_, _) => app.ScheduleSavePosition();
        SizeChanged += (_, _) => app.ScheduleSavePosition();
    }
    public MainViewModel Model { get; }
    /// <summary>
    /// This is a settable source for the modifier keys read by ToggleExpansion, and it defaults to
    /// the live keyboard state.
    /// </summary>
    internal Func<ModifierKeys> ReadExpansionModifiers { get; set; } = () => Keyboard.Modifiers;

    void HeaderDrag(object sender, MouseButtonEventArgs e) {
        // A double-click cycles the display mode. A single left press drags the window only while
        // the layout is unlocked.
        if (e.ClickCount == 2) app.CycleMode();
        else if (!app.Session.Settings.Locked && e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
    internal void ConfigureNpcapSetupAction(Action? open) {
        openNpcapSetup = open;
        // With a setup action, both status areas show a hand cursor and the mini view swaps its
        // statistics for the Npcap link. Passing null restores the statistics and clears the help
        // text.
        CaptureStatusControl.Cursor = MiniStatusArea.Cursor = open is null ? Cursors.Arrow : Cursors.Hand;
        MiniStatistics.Visibility = open is null ? Visibility.Visible : Visibility.Collapsed;
        MiniNpcapLink.Visibility = open is null ? Visibility.Collapsed : Visibility.Visible;
        var text = open is null ? "" : "Cliquer pour installer Npcap.";
        System.Windows.Automation.AutomationProperties.SetHelpText(CaptureStatusControl, text);
        System.Windows.Automation.AutomationProperties.SetHelpText(MiniStatusArea, text);
    }
    /// <summary>
    /// While a setup action is configured, the press is marked handled so it stops routing further.
    /// </summary>
    void PrepareNpcapClick(object sender, MouseButtonEventArgs e) { if (openNpcapSetup is not null) e.Handled = true; }
    void OpenNpcapSetup(object sender, MouseButtonEventArgs e) {
        if (openNpcapSetup is null) return;
        e.Handled = true;
        openNpcapSetup();
    }
    void CycleMode(object sender, RoutedEventArgs e) => app.CycleMode();
    void ToggleExpansion(object sender, RoutedEventArgs e) => HandleExpansionGesture(ReadExpansionModifiers());
    /// <summary>
    /// Holding Shift passes true to ToggleExpansion.
    /// </summary>
    internal void HandleExpansionGesture(ModifierKeys modifiers) => app.ToggleExpansion(modifiers.HasFlag(ModifierKeys.Shift));
    void OpenSettings(object sender, RoutedEventArgs e) => app.OpenSettings();
    void ResetCombat(object sender, RoutedEventArgs e) => app.Session.Reset();
    void HideWindow(object sender, RoutedEventArgs e) => app.HideMain();
    void SelectMetricTab(object sender, RoutedEventArgs e) {
        // Appearance is reapplied after switching metrics because CompactHeight reads the view
        // model's MetricGuideHeight.
        if (sender is RadioButton { CommandParameter: { } metric }) { Model.SelectMetric.Execute(metric); ApplyAppearance(app.Session.Settings); }
    }
    void OpenSelectedPlayer(object sender, MouseButtonEventArgs e) {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not ListBoxItem) source = VisualTreeHelper.GetParent(source);
        if (source is ListBoxItem { DataContext: RankingRow { Player.Id: var id } }) app.OpenPlayer(id, Model.Metric);
    }
    void ShowReminders(object sender, RoutedEventArgs e) => app.OpenReminders();
    void OpenHistory(object sender, RoutedEventArgs e) => app.OpenHistory();

    public void ApplyAppearance(AppSettings settings) {
        SurfaceBorder.Background = app.SurfaceBrush(settings);
        ScaledContent.LayoutTransform = new ScaleTransform(settings.Scale, settings.Scale);
        OverlayService.Apply(this, settings);
        MinHeight = Model.IsMini ? 30 : 100;
        if (Model.IsMini) {
            // Mini mode has a fixed height that is scaled, for example 34 × 1.5 = 51.
            Height = 34 * settings.Scale;
            ResizeMode = ResizeMode.NoResize;
        } else {
            ResizeMode = settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
            // Full mode uses the stored height with a floor of 160, so a WindowHeight of 120 at
            // scale 1.25 gives 160 × 1.25 = 200.
            Height = Model.IsFull ? Math.Max(160, settings.WindowHeight) * settings.Scale : CompactHeight(settings);
        }
        Width = settings.WindowWidth * settings.Scale;
    }
    /// <summary>
    /// For example, 5 visible rows with no guide or boss bar at scale 1 gives 63 + 22 × 5 = 173.
    /// </summary>
    double CompactHeight(AppSettings settings) => (63 + 22 * settings.VisibleRows + Model.MetricGuideHeight + Model.BossCurrentHealthHeight) * settings.Scale;
}
