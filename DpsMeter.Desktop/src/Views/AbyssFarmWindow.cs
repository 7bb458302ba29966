/*
 * Shows a small borderless overlay that reports abyssal point farming for the current capture
 * session: points gained, hourly rate, session duration, last known balance and a status line. The
 * constructor builds a five-row grid with a draggable header that holds reset and close buttons.
 * It then applies the "AbyssFarm" window settings before placing the window and again once the
 * window has loaded. Update copies an AbyssPointFarmSnapshot into the text blocks, formatting
 * numbers with French culture, and ApplyAppearance reapplies size, lock, background and opacity
 * whenever settings change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.Views;

internal sealed class AbyssFarmWindow : Window
{
    /// <summary>
    /// All numbers go through this culture, so "N0" groups thousands the French way, which matches
    /// the French labels.
    /// </summary>
    private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");
    private readonly AppCoordinator app;
    private readonly Border surface;
    /// <summary>
    /// The text blocks are built in field initializers, so they exist before the constructor places
    /// them in the layout; Update later writes only to these fields.
    /// </summary>
    private readonly TextBlock total = Text("AbyssFarmTotal", 22, "Text");
    private readonly TextBlock rate = Text("AbyssFarmRate", 12, "Gold");
    private readonly TextBlock elapsed = Text("AbyssFarmDuration", 10, "Muted");
    private readonly TextBlock balance = Text("AbyssFarmBalance", 10, "Muted");
    private readonly TextBlock status = Text("AbyssFarmStatus", 10, "Muted");

    internal AbyssFarmWindow(AppCoordinator app)
    {
        this.app = app;
        WindowActivationPolicy.Attach(this);
        Title = "Vae Meter · Points abyssaux";
        Width = 280; Height = 128; MinWidth = 240; MaxWidth = 900; MinHeight = 128; MaxHeight = 600;
        // WPF accepts AllowsTransparency only together with WindowStyle.None, so the rounded
        // Border draws the visible frame. ShowActivated and Focusable set to false keep the
        // overlay from taking focus from the game when it appears.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip; ShowInTaskbar = false; ShowActivated = false;
        Focusable = false; UseLayoutRounding = true;
        AutomationProperties.SetAutomationId(this, "AbyssFarmWindow");
        surface = new Border { CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8) };
        surface.SetResourceReference(Border.BorderBrushProperty, "Line");
        Grid layout = new();
        // The fixed rows take 70 px and the star row gets the rest. At MinHeight 128, minus 16 px
        // of padding and 2 px of border, 40 px remain for the 30 px hero row.
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

        // A Transparent background, unlike a null one, makes the empty parts of the header
        // hit-testable, so a press anywhere on it can start a drag.
        DockPanel header = new() { Height = 22, LastChildFill = true, Background = Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = "Déplacer la fenêtre" };
        AutomationProperties.SetAutomationId(header, "AbyssFarmDragHeader");
        header.MouseLeftButtonDown += MoveWindow;
        Button close = HeaderButton("AbyssFarmCloseButton", "CloseIcon", "Masquer le farm de points abyssaux");
        close.Click += (_, _) => Close();
        // DockPanel places right-docked children from the edge inward in the order they are added,
        // so close sits rightmost, reset sits to its left, and the title fills what is left.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        Button reset = HeaderButton("AbyssFarmResetButton", "ResetIcon", "Remettre le farm à zéro · le combat est conservé");
        // The window keeps no farm state of its own; reset acts on the session, and the labels
        // change only when Update is next called.
        reset.Click += (_, _) => app.Session.ResetAbyssFarm();
        DockPanel.SetDock(reset, Dock.Right);
        header.Children.Add(reset);
        TextBlock title = Text("AbyssFarmTitle", 10, "Gold");
        title.Text = "POINTS ABYSSAUX";
        title.FontWeight = FontWeights.SemiBold;
        header.Children.Add(title);
        layout.Children.Add(header);

        Border divider = new() { Height = 1, Margin = new Thickness(0, 3, 0, 4) };
        divider.SetResourceReference(Border.BackgroundProperty, "Line");
        Grid.SetRow(divider, 1);
        layout.Children.Add(divider);

        DockPanel hero = new() { Height = 30, LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
        // The rate is docked before the total is added, so the total takes the remaining width and
        // is the label that gets trimmed with an ellipsis first.
        DockPanel.SetDock(rate, Dock.Right);
        rate.Margin = new Thickness(8, 0, 0, 0);
        rate.ToolTip = "Points gagnés observés / temps passé dans les Abysses pendant cette session, rapportés à une heure.";
        hero.Children.Add(rate);
        total.FontWeight = FontWeights.SemiBold;
        hero.Children.Add(total);
        Grid.SetRow(hero, 2);
        layout.Children.Add(hero);

        DockPanel details = new() { Height = 20, LastChildFill = true };
        DockPanel.SetDock(balance, Dock.Right);
        balance.Margin = new Thickness(8, 0, 0, 0);
        details.Children.Add(balance);
        details.Children.Add(elapsed);
        Grid.SetRow(details, 3);
        layout.Children.Add(details);

        status.Height = 20; status.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetRow(status, 4);
        layout.Children.Add(status);
        surface.Child = layout;
        Content = surface;
        ApplyAppearance(app.SettingsForWindow("AbyssFarm"));
        // Appearance is applied first so that the size given to DefaultPosition is the stored size
        // and not the constructor defaults.
        Point position = DefaultPosition(app, new Size(Width, Height));
        Left = position.X; Top = position.Y;
        Loaded += (_, _) => ApplyAppearance(app.SettingsForWindow("AbyssFarm"));
    }

    internal void Update(AbyssPointFarmSnapshot snapshot)
    {
        // The total shows gains only; Spent appears only in the tooltip and is never subtracted.
        total.Text = "+" + snapshot.Gained.ToString("N0", French) + " pts";
        total.ToolTip = "Gains observés pendant cette session : " + snapshot.Gained.ToString("N0", French) +
            " points.\nPoints dépensés ou perdus observés : " + snapshot.Spent.ToString("N0", French) +
            ". Ces baisses ne sont pas retirées des gains affichés.";
        // A rate appears only when the snapshot is synchronized or paused and PointsPerHour is
        // present and finite. A null, NaN or infinite value shows a dash.
        rate.Text = (snapshot.IsSynchronized || snapshot.IsPaused) && snapshot.PointsPerHour is { } pointsPerHour && double.IsFinite(pointsPerHour)
            ? pointsPerHour.ToString("N0", French) + " pts/h"
            : "— pts/h";
        // A negative or non-finite duration counts as 0. For example, 90061 s gives days = 1 and
        // daySeconds = 3661, so the label is "1 j " followed by FormatDuration(3661); below 86400
        // s there is no day prefix.
        double elapsedSeconds = double.IsFinite(snapshot.ElapsedSeconds) ? Math.Max(0, snapshot.ElapsedSeconds) : 0;
        double daySeconds = elapsedSeconds % 86400;
        long days = (long)(elapsedSeconds / 86400);
        elapsed.Text = "Session · " + (elapsedSeconds >= 86400 ? days.ToString(French) + " j " : "") + MeterProjection.FormatDuration(daySeconds);
        balance.Text = "Solde : " + (snapshot.Balance is { } value ? value.ToString("N0", French) : "—");
        balance.ToolTip = "Dernier solde reçu du jeu ; il ne représente pas les gains de cette session.";
        // The order of checks sets the priority: a missing map wins even when IsPaused is true,
        // then pause, then synchronization. Within a synchronized snapshot, unclassified changes
        // take precedence over the character name.
        status.Text = snapshot.CurrentMapId is null ? "En attente de la zone du jeu"
            : snapshot.IsPaused ? "En pause · hors des Abysses"
            : snapshot.IsSynchronized ? (snapshot.HasUnclassifiedChanges ? "Comptage partiel" : snapshot.CharacterName ?? "Points reçus du jeu")
            : "En attente des points du jeu";
        // This tooltip chain tests the same conditions in the same order as the status text, so a
        // change to one chain must be mirrored in the other.
        status.ToolTip = snapshot.CurrentMapId is null
            ? "Le farm attend que le jeu indique votre présence dans les Abysses."
            : snapshot.IsPaused
                ? "Gains, durée et rythme conservés. Le farm reprend à votre retour dans les Abysses, après réception d'un nouveau solde. Les points gagnés ailleurs sont exclus."
            : !snapshot.IsSynchronized
                ? "Le compteur attend un solde et l'identification de votre personnage. Les gains déjà observés sont conservés."
                : snapshot.HasUnclassifiedChanges
                    ? "Une partie des données manque, notamment autour d'une téléportation, ou certaines variations du solde n'ont pas de provenance confirmée. Seuls les gains observés et identifiés sont comptés."
                    : "Session de capture · le farm se met en pause hors des Abysses. Les combats et changements de fenêtre ne le remettent pas à zéro.";
    }

    internal void ApplyAppearance(AppSettings settings)
    {
        // A non-finite stored size falls back to the 280×128 defaults, and a finite one is clamped
        // to the window limits; for example, a stored width of 1000 becomes 900.
        Width = double.IsFinite(settings.AbyssFarmWindowWidth) ? Math.Clamp(settings.AbyssFarmWindowWidth, MinWidth, MaxWidth) : 280;
        Height = double.IsFinite(settings.AbyssFarmWindowHeight) ? Math.Clamp(settings.AbyssFarmWindowHeight, MinHeight, MaxHeight) : 128;
        // Locking removes the resize grip; MoveWindow separately refuses drags while the session
        // settings are locked.
        ResizeMode = settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        // The surface brush is built at full opacity and settings.Opacity is applied once to the
        // whole window, so the transparency is not applied twice.
        surface.Background = app.SurfaceBrush(settings with { Opacity = 1 });
        Opacity = settings.Opacity;
        OverlayService.Apply(this, settings);
    }

    /// <summary>
    /// The proposed point is 12 px to the right of the main window and 116 px below its top.
    /// OverlayWindowPlacement.Resolve decides the final point within the main window's work area.
    /// </summary>
    internal static Point DefaultPosition(AppCoordinator app, Size size) =>
        OverlayWindowPlacement.Resolve(NextBossWindow.WorkArea(app.Main), size, app.Main.Left + app.Main.Width + 12, app.Main.Top + 116);

    private void MoveWindow(object sender, MouseButtonEventArgs args)
    {
        if (args.LeftButton != MouseButtonState.Pressed || app.Session.Settings.Locked) return;
        DependencyObject? source = args.OriginalSource as DependencyObject;
        // The loop walks up from the pressed element and gives up the drag if any ancestor is a
        // Button, so header button clicks still work. It stops at non-Visual elements, which
        // VisualTreeHelper.GetParent does not accept.
        while (source is not null)
        {
            if (source is Button) return;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : null;
        }
        // The event is marked handled before DragMove so it does not bubble further while the
        // window is being dragged.
        args.Handled = true;
        DragMove();
    }

    private static Button HeaderButton(string id, string iconKey, string tooltip)
    {
        // The buttons cannot take focus or tab stops, so clicking them does not move keyboard
        // focus into the overlay.
        Button button = new() { Width = 22, Height = 22, Padding = new Thickness(0), Focusable = false, IsTabStop = false, ToolTip = tooltip };
        button.SetResourceReference(StyleProperty, "ChromeButton");
        button.SetResourceReference(Control.ForegroundProperty, "Muted");
        System.Windows.Shapes.Path icon = new();
        icon.SetResourceReference(StyleProperty, "ChromeIcon");
        icon.SetResourceReference(System.Windows.Shapes.Path.DataProperty, iconKey);
        button.Content = icon;
        AutomationProperties.SetAutomationId(button, id);
        // The icon-only button uses its tooltip text as its automation name so that accessibility
        // tools have a label for it.
        AutomationProperties.SetName(button, tooltip);
        return button;
    }

    private static TextBlock Text(string id, double size, string color)
    {
        TextBlock text = new() { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The color is a resource key resolved by reference, so a theme change updates the
        // foreground without rebuilding the text.
        text.SetResourceReference(TextBlock.ForegroundProperty, color);
        AutomationProperties.SetAutomationId(text, id);
        return text;
    }
}
