using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Controls;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.Views;

/// <summary>Small passive panel for the familiar the player has targeted in game.</summary>
internal sealed class FamiliarTrackerWindow : Window
{
    private readonly AppCoordinator app;
    private readonly Border surface;
    private readonly TextBlock name = Text("FamiliarName", 12, "Text");
    private readonly TextBlock level = Text("FamiliarLevel", 11, "Gold");
    private readonly TextBlock souls = Text("FamiliarSouls", 11, "Text");
    private readonly TextBlock status = Text("FamiliarStatus", 10, "Muted");
    private readonly RatioBar progress = new() { Height = 8, Color = "#D8B76B", Margin = new Thickness(0, 3, 0, 3) };

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    internal FamiliarTrackerWindow(AppCoordinator app, bool placementPreview)
    {
        this.app = app;
        WindowActivationPolicy.Attach(this);
        Title = "Vae Meter · Familier";
        Width = 240; Height = 104; WindowStyle = WindowStyle.None;
        AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Focusable = false; UseLayoutRounding = true;
        AutomationProperties.SetAutomationId(this, "FamiliarTrackerWindow");
        surface = new Border { CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Padding = new Thickness(12, 6, 12, 8) };
        surface.SetResourceReference(Border.BorderBrushProperty, "Line");
        StackPanel panel = new() { Background = Brushes.Transparent, Cursor = Cursors.SizeAll, ToolTip = "Déplacer la fenêtre" };
        panel.MouseLeftButtonDown += (_, args) =>
        {
            if (args.LeftButton == MouseButtonState.Pressed && !app.Session.Settings.Locked) { args.Handled = true; DragMove(); }
        };
        DockPanel header = new() { Height = 20, LastChildFill = true };
        TextBlock title = Text("FamiliarTitle", 10, "Gold");
        title.Text = "FAMILIER CIBLÉ"; title.FontWeight = FontWeights.SemiBold;
        DockPanel.SetDock(level, Dock.Right);
        header.Children.Add(level); header.Children.Add(title);
        panel.Children.Add(header);
        name.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(name);
        panel.Children.Add(progress);
        panel.Children.Add(souls);
        panel.Children.Add(status);
        surface.Child = panel;
        Content = surface;
        Point position = DefaultPosition(app, new Size(Width, Height)); Left = position.X; Top = position.Y;
        ApplyAppearance(app.SettingsForWindow("Familiars"));
        if (placementPreview)
        {
            Update(new FamiliarTargetSnapshot(0, "Aperçu", 0, "Familier", 1, 0, null, false, false));
            status.Text = "Déplacez cet aperçu. Enregistrer conservera sa position.";
        }
    }

    internal void Update(FamiliarTargetSnapshot snapshot)
    {
        name.Text = snapshot.TargetName == snapshot.FamiliarName ? snapshot.FamiliarName : snapshot.FamiliarName + " · " + snapshot.TargetName;
        level.Text = snapshot.IsMaximum ? "Niveau max." : snapshot.Level is { } value ? "Niveau " + value : "Niveau ?";
        souls.Text = "Âmes : " + (snapshot.Souls?.ToString("N0") ?? "?") + (snapshot.RequiredSouls is { } required ? " / " + required.ToString("N0") : "");
        progress.Ratio = snapshot.Souls is { } owned && snapshot.RequiredSouls is > 0 ? owned / (double)snapshot.RequiredSouls.Value : 0;
        // Enhancement needs fresh progress with more souls than the level requires, as the session
        // reads it.
        status.Text = snapshot.IsMaximum ? "Niveau maximal atteint"
            : snapshot.IsStale ? "Progression à confirmer · ouvrez le familier en jeu"
            : snapshot.Souls is null || snapshot.RequiredSouls is null ? "Progression non reçue du jeu"
            : snapshot.Souls > snapshot.RequiredSouls ? "Amélioration possible"
            : "Âmes insuffisantes pour l'amélioration";
    }

    /// <summary>
    /// Brings the panel to the top of its band without activating it, so a meter in the same
    /// topmost band does not cover it.
    /// </summary>
    internal void KeepAboveMeter()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // HWND_TOP with SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE.
        if (handle != IntPtr.Zero) SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
    }

    internal void ApplyAppearance(AppSettings settings)
    {
        // As the other overlays: an opaque surface, the chosen opacity on the whole window.
        surface.Background = app.SurfaceBrush(settings with { Opacity = 1 }); Opacity = settings.Opacity;
        OverlayService.Apply(this, settings);
    }

    /// <summary>
    /// Places the panel 12 units above the meter, or as near as the work area allows.
    /// </summary>
    internal static Point DefaultPosition(AppCoordinator app, Size size) =>
        OverlayWindowPlacement.Resolve(NextBossWindow.WorkArea(app.Main), size, app.Main.Left, app.Main.Top - size.Height - 12);

    private static TextBlock Text(string id, double size, string color)
    {
        TextBlock text = new() { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, color);
        AutomationProperties.SetAutomationId(text, id);
        return text;
    }
}
