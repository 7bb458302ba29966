using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Services;
using DpsMeter.Desktop.ViewModels;

namespace DpsMeter.Desktop.Views;

/// <summary>
/// One player's detail. The coordinator keeps a single instance for the whole run, so closing it
/// only hides it.
/// </summary>
public partial class DetailWindow : Window {
    readonly AppCoordinator app;
    public DetailWindow(AppCoordinator app, DetailViewModel model) {
        this.app = app; Model = model; DataContext = model; InitializeComponent();
        Closing += (_, e) => { if (!app.IsExiting) { e.Cancel = true; Hide(); } };
        LocationChanged += (_, _) => app.ScheduleSavePosition();
        SizeChanged += (_, _) => app.ScheduleSavePosition();
    }
    public DetailViewModel Model { get; }

    void HeaderDrag(object sender, MouseButtonEventArgs e) {
        if (!app.Session.Settings.Locked && e.LeftButton == MouseButtonState.Pressed && e.OriginalSource is not Button) DragMove();
    }
    void HideWindow(object sender, RoutedEventArgs e) => Hide();
    void Back(object sender, RoutedEventArgs e) => Model.Back();
    void SelectTab(object sender, RoutedEventArgs e) { if (sender is RadioButton { Tag: string tab }) Model.Tab = tab; }
    void SelectBosses(object sender, RoutedEventArgs e) => Model.SelectDamageScope(false);
    void SelectAdds(object sender, RoutedEventArgs e) => Model.SelectDamageScope(true);
    /// <summary>
    /// A skill row opens its analysis and an effect row its applications; other rows stay lists.
    /// </summary>
    void OpenRow(object sender, MouseButtonEventArgs e) {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not ListBoxItem) source = VisualTreeHelper.GetParent(source);
        if (source is not ListBoxItem { DataContext: DetailRow row }) return;
        if (row.Skill is { } skill) Model.SelectSkill(skill);
        else if (row.Effect is { } effect) Model.SelectEffect(effect);
    }

    /// <summary>
    /// Sizes are stored unscaled, as SavePositionAsync divides them by the scale.
    /// </summary>
    public void ApplyAppearance(AppSettings settings) {
        Surface.Background = app.SurfaceBrush(settings);
        ScaledContent.LayoutTransform = new ScaleTransform(settings.Scale, settings.Scale);
        ResizeMode = settings.Locked ? ResizeMode.NoResize : ResizeMode.CanResizeWithGrip;
        Width = settings.DetailWindowWidth * settings.Scale;
        Height = settings.DetailWindowHeight * settings.Scale;
        OverlayService.Apply(this, settings);
    }
}
