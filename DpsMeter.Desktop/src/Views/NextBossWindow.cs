/*
 * Builds a borderless, transparent overlay that does not take focus and shows up to three upcoming
 * bosses, each with an optional travel line, plus a shared countdown and start time, an
 * empty-state message and a count of further bosses. The constructor builds the whole element tree
 * once. Update only fills that tree from a NextBossSnapshot, recomputes the unscaled contentHeight
 * and resizes. ApplyAppearance applies brush, opacity and a clamped scale from settings. ApplySize
 * multiplies the base 280 width and contentHeight by that scale and, while the window is visible,
 * keeps it inside its monitor's work area through OverlayWindowPlacement.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;
using Path = System.Windows.Shapes.Path;

namespace DpsMeter.Desktop.Views;

/// <summary>Small passive timer for the next persistent world boss.</summary>
internal sealed class NextBossWindow : Window
{
    private readonly AppCoordinator app;
    private readonly Border surface;
    private readonly StackPanel panel = new();
    private readonly TextBlock countdown = Text("NextBossCountdown", 18, "Gold");
    private readonly TextBlock starts = Text("NextBossStartTime", 11, "Muted");
    private readonly TextBlock empty = Text("NextBossEmptyState", 11, "Muted");
    private readonly TextBlock others = Text("NextBossOtherCount", 10, "Muted");
    /// <summary>
    /// These four arrays are parallel: index i in each refers to the same boss row, and Update
    /// fills them positionally from snapshot.Bosses.
    /// </summary>
    private readonly StackPanel[] rows = new StackPanel[3];
    private readonly TextBlock[] names = new TextBlock[3];
    private readonly TextBlock[] rowCountdowns = new TextBlock[3];
    private readonly TextBlock[] routes = new TextBlock[3];
    private double scale = 1;
    /// <summary>
    /// Unscaled content height in device-independent units; 107 is the empty-state value (73 fixed
    /// plus the 34-high empty text) that Update would compute.
    /// </summary>
    private double contentHeight = 107;

    internal NextBossWindow(AppCoordinator app)
    {
        this.app = app;
        WindowActivationPolicy.Attach(this, allowTextInput: false);
        Title = "Vae Meter · Prochain boss";
        // Height starts unscaled; the ApplyAppearance call at the end of the constructor
        // multiplies it by the configured scale.
        Width = 280; Height = contentHeight; WindowStyle = WindowStyle.None;
        AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Focusable = false; UseLayoutRounding = true;
        AutomationProperties.SetAutomationId(this, "NextBossWindow");
        surface = new Border { CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8) };
        surface.SetResourceReference(Border.BorderBrushProperty, "Line");
        AutomationProperties.SetAutomationId(panel, "NextBossContent");

        DockPanel header = new() { Height = 22, LastChildFill = true, Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
        AutomationProperties.SetAutomationId(header, "NextBossDragHeader");
        header.ToolTip = "Déplacer la fenêtre";
        header.MouseLeftButtonDown += MoveWindow;
        Button close = new()
        {
            Width = 22, Height = 22, Padding = new Thickness(0), Focusable = false, IsTabStop = false,
            ToolTip = "Masquer le prochain boss"
        };
        close.SetResourceReference(FrameworkElement.StyleProperty, "ChromeButton");
        close.SetResourceReference(Control.ForegroundProperty, "Muted");
        Path glyph = new();
        glyph.SetResourceReference(FrameworkElement.StyleProperty, "ChromeIcon");
        glyph.SetResourceReference(Path.DataProperty, "CloseIcon");
        close.Content = glyph;
        AutomationProperties.SetAutomationId(close, "NextBossCloseButton");
        AutomationProperties.SetName(close, "Masquer le prochain boss");
        DockPanel.SetDock(close, Dock.Right);
        close.Click += (_, _) => Close();
        header.Children.Add(close);
        TextBlock title = Text("NextBossTitle", 10, "Gold");
        title.Text = "PROCHAIN BOSS";
        title.FontWeight = FontWeights.SemiBold;
        header.Children.Add(title);
        panel.Children.Add(header);
        Border rule = new() { Height = 1, Margin = new Thickness(0, 2, 0, 4) };
        rule.SetResourceReference(Border.BackgroundProperty, "Line");
        panel.Children.Add(rule);
        for (int i = 0; i < rows.Length; i++)
        {
            names[i] = Text($"NextBossName{i}", 12, "Text");
            names[i].FontWeight = FontWeights.SemiBold; names[i].Height = 18;
            rowCountdowns[i] = Text($"NextBossRowCountdown{i}", 12, "Gold");
            rowCountdowns[i].FontWeight = FontWeights.SemiBold; rowCountdowns[i].Height = 18;
            rowCountdowns[i].Margin = new Thickness(8, 0, 0, 0);
            rowCountdowns[i].ToolTip = "Temps avant l'apparition"; rowCountdowns[i].Visibility = Visibility.Collapsed;
            DockPanel line = new() { Height = 18, LastChildFill = true };
            DockPanel.SetDock(rowCountdowns[i], Dock.Right);
            line.Children.Add(rowCountdowns[i]); line.Children.Add(names[i]);
            routes[i] = Text($"NextBossTravel{i}", 10, "Muted"); routes[i].Height = 16;
            // Rows stay collapsed until Update supplies a boss for that index.
            rows[i] = new() { Height = 34, Visibility = Visibility.Collapsed };
            rows[i].Children.Add(line); rows[i].Children.Add(routes[i]);
            panel.Children.Add(rows[i]);
        }
        empty.Height = 34; empty.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(empty);
        DockPanel timing = new() { Height = 22, Margin = new Thickness(0, 4, 0, 0), LastChildFill = true };
        starts.ToolTip = "Heure locale · horaire reçu du jeu";
        DockPanel.SetDock(starts, Dock.Right); timing.Children.Add(starts);
        countdown.FontWeight = FontWeights.SemiBold;
        countdown.ToolTip = "Temps avant l'apparition";
        timing.Children.Add(countdown);
        panel.Children.Add(timing);
        others.Height = 14; others.Visibility = Visibility.Collapsed;
        panel.Children.Add(others);
        surface.Child = panel;
        Content = surface;
        // Places the window 12 units below the main window, using its Height when ActualHeight is
        // still 0 before layout.
        Point position = DefaultPosition(app, new Size(Width, Height)); Left = position.X; Top = position.Y;
        // ApplySize only constrains to the work area while the window is visible, so the same
        // settings are applied again once the window has loaded.
        Loaded += (_, _) => ApplyAppearance(app.SettingsForWindow("NextBoss"));
        ApplyAppearance(app.SettingsForWindow("NextBoss"));
    }

    internal void Update(NextBossSnapshot snapshot)
    {
        // With two or more bosses, each row shows its own countdown and the shared countdown line
        // is hidden; with one boss, only the shared line shows it. Every row receives the same
        // snapshot.CountdownText.
        bool showRowCountdowns = snapshot.Bosses.Count > 1; double listHeight = 0;
        for (int i = 0; i < rows.Length; i++)
        {
            // ElementAtOrDefault yields null past the end of the list, which collapses that row;
            // bosses beyond index 2 are not drawn.
            NextBossRow? row = snapshot.Bosses.ElementAtOrDefault(i);
            bool travel = !string.IsNullOrEmpty(row?.TravelText);
            rows[i].Visibility = names[i].Visibility = row is null ? Visibility.Collapsed : Visibility.Visible;
            // A row is 34 high with a travel line and 18 without, and only visible rows add to
            // listHeight.
            rows[i].Height = travel ? 34 : 18;
            if (row is not null) listHeight += rows[i].Height;
            names[i].Text = row?.Name ?? ""; names[i].ToolTip = row?.Name;
            rowCountdowns[i].Text = row is null ? "" : snapshot.CountdownText;
            rowCountdowns[i].Visibility = row is not null && showRowCountdowns ? Visibility.Visible : Visibility.Collapsed;
            routes[i].Text = row?.TravelText ?? ""; routes[i].Visibility = travel ? Visibility.Visible : Visibility.Collapsed;
            routes[i].ToolTip = travel ? row?.TravelDetail : null;
        }
        empty.Text = snapshot.EmptyText;
        empty.Visibility = snapshot.Bosses.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The tooltip is chosen by an exact match on the empty text; any other text gets the
        // waiting-for-schedule hint.
        empty.ToolTip = snapshot.EmptyText == "Aucun boss sélectionné"
            ? "Choisissez les boss à suivre dans Paramètres → Prochains."
            : "Les horaires apparaîtront lorsqu'ils seront reçus du jeu.";
        starts.Text = snapshot.StartsText; countdown.Text = snapshot.CountdownText;
        countdown.Visibility = showRowCountdowns ? Visibility.Collapsed : Visibility.Visible;
        // Singular form only for exactly one; the line is hidden at zero.
        others.Text = snapshot.OtherBossCount == 1 ? "+1 autre" : $"+{snapshot.OtherBossCount} autres";
        others.Visibility = snapshot.OtherBossCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        contentHeight = 73 + (snapshot.Bosses.Count == 0 ? empty.Height : listHeight) +
            (snapshot.OtherBossCount > 0 ? 14 : 0);
        ApplySize();
    }

    internal void ApplyAppearance(AppSettings settings)
    {
        // The surface brush is built at full opacity and the settings opacity is applied once, to
        // the whole window, so it is not applied twice.
        surface.Background = app.SurfaceBrush(settings with { Opacity = 1 }); Opacity = settings.Opacity;
        // A non-finite scale falls back to 1, and finite values are clamped to 0.7–1.6, so 2.0
        // becomes 1.6.
        double requested = double.IsFinite(settings.NextBossWindowScale) ? Math.Clamp(settings.NextBossWindowScale, .7, 1.6) : 1;
        // On the first call, scale is already 1 but no transform exists yet, so the type check
        // forces the transform to be created.
        if (requested != scale || panel.LayoutTransform is not ScaleTransform)
        {
            scale = requested;
            panel.LayoutTransform = new ScaleTransform(scale, scale);
            // Padding, border and corner radius sit outside the scaled panel, so they are scaled
            // by hand to keep 280 × contentHeight × scale exact.
            surface.Padding = new Thickness(12 * scale, 8 * scale, 12 * scale, 8 * scale);
            surface.BorderThickness = new Thickness(scale); surface.CornerRadius = new CornerRadius(7 * scale);
        }
        ApplySize(constrain: true);
        OverlayService.Apply(this, settings);
    }

    private void ApplySize(bool constrain = false)
    {
        double width = 280 * scale, height = contentHeight * scale;
        // Update passes constrain false and skips the work when the size differs by less than
        // 0.01; ApplyAppearance always re-runs the placement.
        if (!constrain && Math.Abs(Width - width) < .01 && Math.Abs(Height - height) < .01) return;
        // The work area is read before resizing, and only for a visible window.
        Rect area = IsVisible ? WorkArea(this) : Rect.Empty;
        Width = width; Height = height;
        if (!area.IsEmpty) ConstrainToWorkArea(area);
    }

    internal void ConstrainToWorkArea(Rect area)
    {
        // Resolve returns a position for the current size and location, clamped to the given area
        // by that helper.
        Point position = OverlayWindowPlacement.Resolve(area, new Size(Width, Height), Left, Top);
        Left = position.X; Top = position.Y;
    }

    internal static Point DefaultPosition(AppCoordinator app, Size size) =>
        OverlayWindowPlacement.Resolve(WorkArea(app.Main), size, app.Main.Left,
            app.Main.Top + (app.Main.ActualHeight > 0 ? app.Main.ActualHeight : app.Main.Height) + 12);

    /// <summary>
    /// WorkingArea is in device pixels for the screen holding this window's handle; the composition
    /// target's device transform converts both corners to device-independent units, falling back to
    /// identity when the window has no presentation source.
    /// </summary>
    internal static Rect WorkArea(Window window)
    {
        System.Drawing.Rectangle pixels = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle).WorkingArea;
        Matrix fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        return new Rect(fromDevice.Transform(new Point(pixels.Left, pixels.Top)), fromDevice.Transform(new Point(pixels.Right, pixels.Bottom)));
    }

    private void MoveWindow(object sender, MouseButtonEventArgs args)
    {
        // Dragging is refused when the button is not held, when the layout is locked in settings,
        // or when the press began on the close button or any other button.
        if (args.LeftButton != MouseButtonState.Pressed || app.Session.Settings.Locked ||
            InsideButton(args.OriginalSource as DependencyObject)) return;
        // Marking the event handled before DragMove keeps other handlers from reacting to the same
        // press.
        args.Handled = true; DragMove();
    }

    private static bool InsideButton(DependencyObject? source)
    {
        // Walks visual parents upward; a non-Visual source such as a text element ends the walk
        // and counts as not inside a button.
        for (; source is not null; source = source is Visual ? VisualTreeHelper.GetParent(source) : null)
            if (source is Button) return true;
        return false;
    }

    private static TextBlock Text(string id, double size, string color)
    {
        // Every label shares this setup: ellipsis trimming, vertical centring, a theme brush
        // looked up by resource key so theme changes apply live, and an automation id.
        TextBlock text = new() { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, color);
        AutomationProperties.SetAutomationId(text, id);
        return text;
    }
}
