/*
 * Keeps an overlay window's top-left corner inside a desktop rectangle, defaulting to the whole
 * virtual screen.
 */
using System.Windows;

namespace DpsMeter.Desktop.Presentation;

public static class OverlayWindowPlacement
{
    public static Point Resolve(Rect desktop, Size size, double left, double top)
    {
        if (desktop.IsEmpty || desktop.Width <= 0 || desktop.Height <= 0
            || !double.IsFinite(desktop.Left) || !double.IsFinite(desktop.Top)
            || !double.IsFinite(desktop.Width) || !double.IsFinite(desktop.Height))
            throw new ArgumentException("Une zone d'écran valide est nécessaire.", nameof(desktop));

        // A missing or invalid size falls back to 280 by 88.
        var width = double.IsFinite(size.Width) && size.Width > 0 ? size.Width : 280;
        var height = double.IsFinite(size.Height) && size.Height > 0 ? size.Height : 88;
        // The upper bound is never below the desktop edge, so a window wider than the desktop pins
        // to the left edge. On a 0–1920 desktop with width 280, left 1800 clamps to 1640.
        return new Point(Math.Clamp(double.IsFinite(left) ? left : desktop.Left,
                desktop.Left, Math.Max(desktop.Left, desktop.Right - width)),
            Math.Clamp(double.IsFinite(top) ? top : desktop.Top,
                desktop.Top, Math.Max(desktop.Top, desktop.Bottom - height)));
    }

    public static Rect Desktop => new(SystemParameters.VirtualScreenLeft,
        SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth,
        SystemParameters.VirtualScreenHeight);
}
