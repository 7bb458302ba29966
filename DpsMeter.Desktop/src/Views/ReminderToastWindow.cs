/*
 * Shows a small borderless, always-on-top reminder toast that fades in once loaded, then fades out
 * and closes after three seconds unless it is persistent. Clicking the body runs the calendar
 * action and closes the toast. The header is a drag handle: dragging pauses the expiry timer,
 * reports the new position through the moved callback, then restarts the timer. Reposition places
 * the window either from saved overlay coordinates or from a named screen position. The shared
 * flags closed, moving and openingCalendar guard every handler, so nothing acts on the window
 * after Cleanup.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.Views;

internal sealed class ReminderToastWindow : Window, IDisposable
{
   /// <summary>
   /// Starts only for non-persistent toasts, and its Tick runs Expire.
   /// </summary>
   private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
   private double targetOpacity = 1;
   private bool closed;
   private bool openingCalendar;
   private readonly bool persistent;
   private bool moving;
   private readonly Action openCalendar;
   /// <summary>
   /// True only while Reposition is assigning Left and Top.
   /// </summary>
   internal bool IsPositioning { get; private set; }
   internal Func<bool>? CanMove { get; set; }
   public ReminderToastWindow(string message, Action openCalendar) : this(message, openCalendar, ReminderPosition.TopCenter)
   {
   }
   public ReminderToastWindow(string message, Action openCalendar, ReminderPosition position) : this(message, openCalendar, position, 1)
   {
   }
   public ReminderToastWindow(string message, Action openCalendar, ReminderPosition position, double opacity, bool persistent = false, Action<Point>? moved = null)
   {
      this.persistent = persistent;
      this.openCalendar = openCalendar;
      // Out-of-range opacity is clamped and non-finite opacity falls back to fully opaque: 0.1
      // gives 0.25, 1.5 gives 1, NaN gives 1.
      targetOpacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.25, 1) : 1;
      WindowActivationPolicy.Attach(this);
      Title = "Vae Meter · Rappel";
      Width = 280; Height = 88;
      WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
      // The toast starts invisible and is shown without activation, so it never takes focus; the
      // Loaded handler fades it in.
      ResizeMode = ResizeMode.NoResize; Topmost = true; ShowInTaskbar = false; ShowActivated = false; Focusable = false; Opacity = 0;
      Reposition(position);
      AutomationProperties.SetAutomationId(this, "ReminderToastWindow");
      Border border = new()
      {
         BorderBrush = new SolidColorBrush(Color.FromArgb(100, 122, 135, 149)),
         BorderThickness = new Thickness(1),
         CornerRadius = new CornerRadius(6),
         Padding = new Thickness(10, 7, 8, 7)
      };
      border.SetResourceReference(Border.BackgroundProperty, "UtilitySurface");
      border.MouseLeftButtonUp += (_, _) => Open();
      var layout = new Grid();
      layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
      layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
      var header = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.SizeAll };
      header.MouseLeftButtonDown += (_, args) =>
      {
         // Presses on the close button are ignored, as are presses when CanMove returns false; a
         // null CanMove allows dragging.
         if (args.LeftButton != MouseButtonState.Pressed || args.OriginalSource is Button || CanMove?.Invoke() == false) return;
         args.Handled = true;
         timer.Stop();
         moving = true;
         try
         {
            // DragMove returns only when the button is released, and moving stays true until then
            // so Open ignores clicks.
            DragMove();
            moved?.Invoke(new Point(Left, Top));
         }
         finally
         {
            moving = false;
            // Restarts a full three-second countdown, but only if the toast is non-persistent and
            // still open.
            if (!this.persistent && !closed) timer.Start();
         }
      };
      // Handling the header's mouse-up stops a drag release from bubbling to the border and
      // opening the calendar.
      header.MouseLeftButtonUp += (_, args) => args.Handled = true;
      Button close = new() { Content = "×", Width = 20, Height = 16, Padding = new Thickness(0), Focusable = false, ToolTip = "Fermer le rappel" };
      AutomationProperties.SetAutomationId(close, "ToastCloseButton");
      DockPanel.SetDock(close, Dock.Right);
      close.Click += (_, _) => Close();
      header.Children.Add(close);
      TextBlock hint = new() { Text = this.persistent ? "Déplacer l'aperçu" : "Événement à venir", FontSize = 9, VerticalAlignment = VerticalAlignment.Center };
      hint.SetResourceReference(TextBlock.ForegroundProperty, "Gold");
      header.Children.Add(hint);
      layout.Children.Add(header);
      // MaxHeight 36 with a 16-unit line height fits two full lines; longer messages end in an
      // ellipsis, and the tooltip shows the full text.
      TextBlock text = new() { Text = message, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11, LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, MaxHeight = 36, ToolTip = message };
      text.SetResourceReference(TextBlock.ForegroundProperty, "Text");
      AutomationProperties.SetAutomationId(text, "ToastMessageText");
      Button body = new() { Content = text, Padding = new Thickness(0), Focusable = false, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Ouvrir les événements" };
      AutomationProperties.SetAutomationId(body, "ToastCalendarButton");
      body.Click += (_, _) => Open();
      Grid.SetRow(body, 1);
      layout.Children.Add(body);
      border.Child = layout;
      Content = border;
      Loaded += (_, _) =>
      {
         if (closed) return;
         Opacity = targetOpacity;
         // FillBehavior.Stop drops the animated value when the fade-in ends, leaving the base
         // Opacity set just above.
         var animation = new DoubleAnimation(0, targetOpacity, TimeSpan.FromMilliseconds(120)) { FillBehavior = FillBehavior.Stop };
         BeginAnimation(OpacityProperty, animation);
         if (!this.persistent) timer.Start();
      };
      timer.Tick += Expire;
      Closed += (_, _) => Cleanup();
   }
   public void Reposition(ReminderPosition position) => Reposition(position, null, targetOpacity);
   public void Reposition(ReminderPosition position, OverlayWindowPreferences? preferences, double opacity)
   {
      if (closed) return;
      targetOpacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.25, 1) : 1;
      // Once loaded, any running fade is cleared and the new opacity applies at once.
      if (IsLoaded) { BeginAnimation(OpacityProperty, null); Opacity = targetOpacity; }
      // Overlay placement is used only when both saved Left and Top exist; otherwise the named
      // position is resolved inside the work area.
      var point = preferences?.Left is { } left && preferences.Top is { } top
          ? OverlayWindowPlacement.Resolve(OverlayWindowPlacement.Desktop, new Size(Width, Height), left, top)
          : ReminderToastPlacement.Resolve(SystemParameters.WorkArea, new Size(Width, Height), position);
      IsPositioning = true;
      try
      {
         Left = point.X;
         Top = point.Y;
      }
      finally
      {
         IsPositioning = false;
      }
   }
   private void Expire(object? sender, EventArgs args)
   {
      timer.Stop();
      if (closed) return;
      var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
      // Skips Close if the window was already closed during the fade.
      fade.Completed += (_, _) => { if (!closed) Close(); };
      BeginAnimation(OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
   }
   private void Cleanup()
   {
      if (closed) return;
      // Setting closed first makes Cleanup run once, whether it is reached through Dispose or
      // through the Closed event.
      closed = true; timer.Stop(); timer.Tick -= Expire; BeginAnimation(OpacityProperty, null);
   }
   public void Dispose() { if (!closed) { Close(); Cleanup(); } }
   private void Open()
   {
      if (closed || openingCalendar || persistent || moving) return;
      openingCalendar = true;
      // Close runs even if openCalendar throws; openingCalendar stops a second click from calling
      // it again before the window closes.
      try { openCalendar(); } finally { Close(); }
   }
}
