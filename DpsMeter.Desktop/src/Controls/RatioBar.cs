/*
 * Draws a horizontal bar whose filled width is a ratio of ActualWidth, eased toward each new Ratio
 * over 200 ms. Ratio is coerced into 0–1, and each change goes through AnimateTo. AnimateTo writes
 * the target as the local value of a private DisplayedRatio property, then overlays a Stop-fill
 * animation, and rendering reads DisplayedRatio. Color builds a frozen gradient brush that is
 * cached in fill. Unloading pins the display at whatever value the animation had reached.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DpsMeter.Desktop.Controls;

public sealed class RatioBar : FrameworkElement
{
    /// <summary>
    /// The duration and the frozen ease are shared by every bar.
    /// </summary>
    private static readonly Duration TransitionDuration = new(TimeSpan.FromMilliseconds(200));
    private static readonly QuadraticEase TransitionEase = CreateEase();

    /// <summary>
    /// Ratio is not AffectsRender; redraws come from DisplayedRatio changing.
    /// </summary>
    public static readonly DependencyProperty RatioProperty = DependencyProperty.Register(
        nameof(Ratio), typeof(double), typeof(RatioBar),
        new FrameworkPropertyMetadata(
            0.0,
            FrameworkPropertyMetadataOptions.None,
            OnRatioChanged,
            CoerceRatio));

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(string), typeof(RatioBar),
        new FrameworkPropertyMetadata(
            "#963BC1",
            FrameworkPropertyMetadataOptions.AffectsRender,
            OnColorChanged));

    // The animation writes local values so finishing one animation does not
    // overwrite a newer realtime target. Keeping this independent from Ratio
    // also lets it expire after the last snapshot without reverting to a value.
    private static readonly DependencyProperty DisplayedRatioProperty = DependencyProperty.Register(
        "DisplayedRatio", typeof(double), typeof(RatioBar),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Built lazily in OnRender and replaced whenever Color changes.
    /// </summary>
    private LinearGradientBrush? fill;

    public RatioBar()
    {
        // Changes made before load are written directly, because AnimateTo sees IsLoaded false.
        // This call therefore usually snaps instead of animating.
        Loaded += (_, _) => AnimateTo(Ratio);
        Unloaded += (_, _) =>
        {
            // Reads the animated value before removing the animation. Without the SetValue, the
            // bar would jump to the stored target; with it, the next load animates from the point
            // where it stopped.
            var current = (double)GetValue(DisplayedRatioProperty);
            BeginAnimation(DisplayedRatioProperty, null);
            SetValue(DisplayedRatioProperty, current);
        };
    }

    public double Ratio
    {
        get => (double)GetValue(RatioProperty);
        set => SetValue(RatioProperty, value);
    }

    public string Color
    {
        get => (string)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // For a 200-px-wide bar at a displayed ratio of 0.35, the fill is 70 px.
        var width = Math.Max(0, ActualWidth * (double)GetValue(DisplayedRatioProperty));
        // Inset 2 px top and bottom; heights under 4 px give a zero-height bar.
        var bar = new Rect(0, 2, width, Math.Max(0, ActualHeight - 4));
        // A zero ratio or zero width draws nothing.
        if (bar.Width <= 0) return;
        dc.DrawRoundedRectangle(fill ??= CreateFill(Color), null, bar, 3, 3);
    }

    private static object? CoerceRatio(DependencyObject _, object value)
    {
        // For example, 1.4 becomes 1, -0.2 becomes 0, and NaN or infinity become 0.
        return double.IsFinite((double)value) ? Math.Clamp((double)value, 0, 1) : 0.0;
    }

    private static void OnRatioChanged(DependencyObject element, DependencyPropertyChangedEventArgs change)
    {
        ((RatioBar)element).AnimateTo((double)change.NewValue);
    }

    private static void OnColorChanged(DependencyObject element, DependencyPropertyChangedEventArgs change)
    {
        ((RatioBar)element).fill = CreateFill((string)change.NewValue);
    }

    private void AnimateTo(double target)
    {
        var current = (double)GetValue(DisplayedRatioProperty);
        // The tolerance avoids starting an animation for negligible changes. It also clears any
        // running animation, so the displayed value lands exactly on target.
        if (!IsLoaded || Math.Abs(current - target) < 0.000001)
        {
            BeginAnimation(DisplayedRatioProperty, null);
            SetValue(DisplayedRatioProperty, target);
            return;
        }

        var animation = new DoubleAnimation(current, target, TransitionDuration)
        {
            // QuadraticEase with EaseOut: 1 - (1 - t)^2. No overshoot, no wobble.
            EasingFunction = TransitionEase,
            FillBehavior = FillBehavior.Stop
        };
        animation.Freeze();

        // The realtime target is already correct. The animation only displays
        // the visual transition, so completion can expire without a stale value.
        SetValue(DisplayedRatioProperty, target);
        BeginAnimation(DisplayedRatioProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    private static QuadraticEase CreateEase()
    {
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        ease.Freeze();
        return ease;
    }

    private static LinearGradientBrush CreateFill(string value)
    {
        var accent = TryColor(value);
        var brush = new LinearGradientBrush(
            System.Windows.Media.Color.FromArgb(240, accent.R, accent.G, accent.B),
            System.Windows.Media.Color.FromArgb(205, accent.R, accent.G, accent.B),
            0);
        brush.Freeze();
        return brush;
    }

    internal static System.Windows.Media.Color TryColor(string color)
    {
        // Any parse failure returns SlateGray; ClassGlyph uses this helper too.
        try { return (System.Windows.Media.Color)ColorConverter.ConvertFromString(color); }
        catch { return System.Windows.Media.Colors.SlateGray; }
    }
}
