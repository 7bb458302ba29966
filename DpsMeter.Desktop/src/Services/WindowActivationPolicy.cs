/*
 * Keeps attached windows from taking the foreground when clicked, so another application keeps its
 * focus. Optionally, a left click in an enabled text or password box may activate the window for
 * typing. Attach stores one Policy per window in an attached property. The Policy sets the
 * no-activate extended style once the native handle exists and answers mouse-activate messages
 * with no-activate. It clears that style only while editing. Focus leaving the editors,
 * deactivation or a click elsewhere restores the style, and closing the window removes every hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using UiApplication = System.Windows.Application;

namespace DpsMeter.Desktop.Services;

public static class WindowActivationPolicy
{
    /// <summary>
    /// Holds the window's Policy instance, which also makes Attach a no-op on a second call.
    /// </summary>
    private static readonly DependencyProperty PolicyProperty =
        DependencyProperty.RegisterAttached("Policy", typeof(Policy), typeof(WindowActivationPolicy));

    /// <summary>
    /// Standard Win32 values: WS_EX_NOACTIVATE, GWL_EXSTYLE, WM_MOUSEACTIVATE and MA_NOACTIVATE.
    /// </summary>
    internal const int NoActivateStyle = 0x08000000;
    private const int ExtendedStyle = -20;
    private const int MouseActivateMessage = 0x0021;
    private const int NoActivateAndKeepClick = 3;

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLongW(IntPtr window, int index, int value);

    public static void Attach(Window window, bool allowTextInput = false)
    {
        if (window.GetValue(PolicyProperty) is not null)
        {
            return;
        }

        // Also keeps the first Show from activating the window.
        window.ShowActivated = false;
        window.SetValue(PolicyProperty, new Policy(window, allowTextInput));
    }

    private sealed class Policy
    {
        private readonly Window window;
        private readonly bool allowTextInput;
        private HwndSource? source;
        private bool editing;
        /// <summary>
        /// Set while Activate and Focus run, so the focus changes they cause do not end editing
        /// halfway through.
        /// </summary>
        private bool acquiringTextFocus;

        public Policy(Window window, bool allowTextInput)
        {
            this.window = window;
            this.allowTextInput = allowTextInput;
            window.SourceInitialized += SourceInitialized;
            window.PreviewMouseDown += PreviewMouseDown;
            window.LostKeyboardFocus += LostKeyboardFocus;
            window.Deactivated += Deactivated;
            window.Closed += Closed;
            // If the handle already exists, SourceInitialized has already fired, so the hook and
            // style are installed now.
            if (new WindowInteropHelper(window).Handle != 0)
            {
                InitializeSource();
            }
        }

        private void SourceInitialized(object? sender, EventArgs args) => InitializeSource();

        private void InitializeSource()
        {
            source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            source?.AddHook(HandleMessage);
            SetNoActivate(true);
        }

        private IntPtr HandleMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (message is not MouseActivateMessage)
            {
                return IntPtr.Zero;
            }

            // A pointer press must never make VaeMeter the foreground window. Consuming
            // WM_MOUSEACTIVATE prevents the target game from reporting that it lost focus.
            handled = true;
            return (IntPtr)NoActivateAndKeepClick;
        }

        private void PreviewMouseDown(object sender, MouseButtonEventArgs args)
        {
            // Any press that is not a left click on an editor ends editing. When allowTextInput is
            // false, every press does.
            var editor = allowTextInput ? FindEditor(args.OriginalSource as DependencyObject) : null;
            if (args.ChangedButton != MouseButton.Left || editor is null)
            {
                EndEditing();
                return;
            }

            editing = true;
            // Only the explicit editor interaction is allowed to take the foreground.
            SetNoActivate(false);
            acquiringTextFocus = true;
            try
            {
                window.Activate();
                editor.Focus();
            }
            finally
            {
                acquiringTextFocus = false;
                // If focus did not land in the editor, the no-activate style is restored at once.
                if (!editor.IsKeyboardFocusWithin)
                {
                    EndEditing();
                }
            }
        }

        /// <summary>
        /// Walks up from the clicked element to the nearest writable, enabled TextBox or enabled
        /// PasswordBox. It uses the visual parent for visuals and the logical parent otherwise,
        /// since content elements such as text runs are not visuals.
        /// </summary>
        private static Control? FindEditor(DependencyObject? element)
        {
            while (element is not null)
            {
                if (element is TextBox { IsReadOnly: false, IsEnabled: true } textBox)
                {
                    return textBox;
                }

                if (element is PasswordBox { IsEnabled: true } passwordBox)
                {
                    return passwordBox;
                }

                element = element is Visual or System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }

            return null;
        }

        private void LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
            // Focus moving to another editor keeps editing on. Focus changes made during the click
            // itself are ignored.
            if (!acquiringTextFocus && FindEditor(args.NewFocus as DependencyObject) is null)
            {
                EndEditing();
            }
        }

        private void Deactivated(object? sender, EventArgs args) => EndEditing();

        private void EndEditing()
        {
            // Returns early so the window style is not rewritten on every click.
            if (!editing)
            {
                return;
            }

            editing = false;
            SetNoActivate(true);
        }

        private void SetNoActivate(bool enabled)
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // Changes only the no-activate bit and keeps the other bits. For example, 0x100
            // becomes 0x08000100 when enabling and goes back to 0x100 when disabling.
            int style = GetWindowLongW(handle, ExtendedStyle);
            SetWindowLongW(handle, ExtendedStyle, enabled ? style | NoActivateStyle : style & ~NoActivateStyle);
        }

        private void Closed(object? sender, EventArgs args)
        {
            window.SourceInitialized -= SourceInitialized;
            window.PreviewMouseDown -= PreviewMouseDown;
            window.LostKeyboardFocus -= LostKeyboardFocus;
            window.Deactivated -= Deactivated;
            window.Closed -= Closed;
            // The source may already be disposed by the time the window closes, so the hook is
            // removed only while it is live.
            if (source is not null && !source.IsDisposed)
            {
                source.RemoveHook(HandleMessage);
            }

            source = null;
            // Clearing the property lets a later Attach on the same window install a fresh policy.
            window.ClearValue(PolicyProperty);
        }
    }
}
