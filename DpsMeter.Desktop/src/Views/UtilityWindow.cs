/*
 * Base for borderless, transparent, resizable utility windows styled by the UtilityWindow
 * resource, with the template's close, back and header parts wired when it is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.Views;

public class UtilityWindow : Window
{
    internal Action? ReturnToMeter { get; set; }
    internal Func<bool>? CanMove { get; set; }
    public UtilityWindow() { WindowActivationPolicy.Attach(this, true); WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent; ResizeMode = ResizeMode.CanResizeWithGrip; SetResourceReference(StyleProperty, typeof(UtilityWindow)); }
    /// <summary>
    /// Back closes the window and then calls ReturnToMeter. Dragging the header moves the window
    /// unless CanMove returns false, and a null CanMove allows it. Missing parts are skipped.
    /// </summary>
    public override void OnApplyTemplate() { base.OnApplyTemplate(); if (GetTemplateChild("PART_Close") is Button close) close.Click += (_, _) => Close(); if (GetTemplateChild("PART_Back") is Button back) back.Click += (_, _) => { Close(); ReturnToMeter?.Invoke(); }; if (GetTemplateChild("PART_Header") is FrameworkElement header) header.MouseLeftButtonDown += (_, args) => { if (args.LeftButton == MouseButtonState.Pressed && CanMove?.Invoke() != false) DragMove(); }; }
}
