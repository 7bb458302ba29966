using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.Services;

/// <summary>
/// Global hotkeys of the meter, and the overlay styles shared by its windows. Each window keeps its
/// own opacity: the meter fades its background brush, the small overlays their whole window.
/// </summary>
public sealed class OverlayService : IDisposable
{
    private const int HotkeyMessage = 0x0312;
    private const int ExtendedStyle = -20;
    /// <summary>
    /// WS_EX_TRANSPARENT: clicks fall through to the window below. Every overlay is a layered window
    /// (AllowsTransparency), which this style needs.
    /// </summary>
    private const int TransparentStyle = 0x20;
    /// <summary>
    /// MOD_NOREPEAT: a held key fires once.
    /// </summary>
    private const uint NoRepeat = 0x4000;
    private readonly Dictionary<int, string> registered = [];
    private Dictionary<string, Action> actions = [];
    private HwndSource? source;
    private string registeredKeys = "";

    public event Action<string>? RegistrationFailed;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);

    [DllImport("user32.dll")]
    private static extern int GetWindowLongW(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLongW(IntPtr window, int index, int value);

    /// <summary>
    /// Binds each hotkey of the settings to the action of the same name. The keys are registered
    /// again only when the window or the bindings changed, so an unchanged failure is reported once.
    /// </summary>
    public void Register(Window window, AppSettings settings, Dictionary<string, Action> actions)
    {
        this.actions = actions;
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var keys = handle + "|" + string.Join("|", settings.Hotkeys.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + "=" + pair.Value));
        if (keys == registeredKeys && source is { IsDisposed: false })
            return;
        Unregister();
        registeredKeys = keys;
        source = HwndSource.FromHwnd(handle);
        source.AddHook(HandleMessage);
        var id = 0;
        foreach (var (action, text) in settings.Hotkeys)
        {
            if (string.IsNullOrWhiteSpace(text) || !actions.ContainsKey(action))
                continue;
            if (!TryParse(text, out var modifiers, out var key))
            {
                RegistrationFailed?.Invoke($"Raccourci invalide : {text}");
                continue;
            }
            if (RegisterHotKey(handle, ++id, (uint)modifiers | NoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key)))
                registered[id] = action;
            else
                RegistrationFailed?.Invoke($"Raccourci {text} déjà utilisé par une autre application.");
        }
    }

    private IntPtr HandleMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam, ref bool handled)
    {
        if (message == HotkeyMessage && registered.TryGetValue(wparam.ToInt32(), out var action)
            && actions.TryGetValue(action, out var run))
        {
            handled = true;
            run();
        }
        return IntPtr.Zero;
    }

    private void Unregister()
    {
        if (source is not null)
        {
            if (!source.IsDisposed)
            {
                foreach (var id in registered.Keys)
                    UnregisterHotKey(source.Handle, id);
                source.RemoveHook(HandleMessage);
            }
            source = null;
        }
        registered.Clear();
        registeredKeys = "";
    }

    public void Dispose() => Unregister();

    /// <summary>
    /// Topmost and click-through follow the settings.
    /// </summary>
    public static void Apply(Window window, AppSettings settings)
    {
        window.Topmost = settings.AlwaysOnTop;
        var handle = new WindowInteropHelper(window).EnsureHandle();
        // Read-modify-write so the other extended style bits are kept.
        var style = GetWindowLongW(handle, ExtendedStyle);
        SetWindowLongW(handle, ExtendedStyle, settings.ClickThrough ? style | TransparentStyle : style & ~TransparentStyle);
    }

    /// <summary>
    /// Reads "Ctrl+Shift+F8": modifiers (Ctrl, Shift, Alt, Win, in any order and case) then exactly
    /// one key that is not itself a modifier. A lone digit means the digit key.
    /// </summary>
    public static bool TryParse(string text, out ModifierKeys modifiers, out Key key)
    {
        modifiers = ModifierKeys.None;
        key = Key.None;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        foreach (var part in parts[..^1])
        {
            var modifier = part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModifierKeys.Control,
                "shift" => ModifierKeys.Shift,
                "alt" => ModifierKeys.Alt,
                "win" or "windows" => ModifierKeys.Windows,
                _ => ModifierKeys.None
            };
            if (modifier == ModifierKeys.None)
                return false;
            modifiers |= modifier;
        }
        var last = parts[^1];
        if (last is [>= '0' and <= '9'])
            key = Key.D0 + (last[0] - '0');
        else if (last.Length == 0 || char.IsDigit(last[0]) || !Enum.TryParse(last, true, out key) || !Enum.IsDefined(key))
            return false;
        return key is not (Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.System);
    }
}
