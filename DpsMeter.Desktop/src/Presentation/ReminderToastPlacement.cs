/*
 * Computes the top-left point of a reminder toast inside a screen work area for a chosen position.
 * It keeps a 16-unit margin from the anchored edges and never places the toast past the area's
 * left or top edge.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DpsMeter.Core.Models;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace DpsMeter.Desktop.Presentation;

public static class ReminderToastPlacement
{
    private const double Margin = 16;

    public static Point Resolve(Rect workArea, Size toastSize, ReminderPosition position)
    {
        // Empty or non-finite areas and sizes, and non-positive toast sizes, throw
        // ArgumentException instead of yielding a meaningless point.
        if (workArea.IsEmpty || !double.IsFinite(workArea.Left) || !double.IsFinite(workArea.Top) ||
            !double.IsFinite(workArea.Width) || !double.IsFinite(workArea.Height))
        {
            throw new ArgumentException("Une zone d'écran valide est nécessaire.", nameof(workArea));
        }
        if (toastSize.IsEmpty || !double.IsFinite(toastSize.Width) || !double.IsFinite(toastSize.Height) ||
            toastSize.Width <= 0 || toastSize.Height <= 0)
            throw new ArgumentException("Une taille de notification valide est nécessaire.", nameof(toastSize));

        var left = position switch
        {
            ReminderPosition.TopRight or ReminderPosition.BottomRight => workArea.Right - toastSize.Width - Margin,
            ReminderPosition.TopCenter => workArea.Left + (workArea.Width - toastSize.Width) / 2,
            _ => workArea.Left + Margin
        };
        // Every position other than the three top ones anchors to the bottom edge.
        var top = position is ReminderPosition.TopLeft or ReminderPosition.TopRight or ReminderPosition.TopCenter
            ? workArea.Top + Margin
            : workArea.Bottom - toastSize.Height - Margin;
        // When the toast is wider or taller than the area, the upper bound falls back to the left
        // or top edge. For example, area 0–200 with a 300-wide right-aligned toast gives -116,
        // which is clamped to 0.
        return new Point(
            Math.Clamp(left, workArea.Left, Math.Max(workArea.Left, workArea.Right - toastSize.Width)),
            Math.Clamp(top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - toastSize.Height)));
    }
}
