/*
 * Draws a square class icon centred in the element, sized to the smaller of its width and height.
 * A class name found in AssetNames draws a packaged PNG, loaded once and kept in a static cache
 * that all instances share. Any other name gets a vector badge in a 24-unit design space, tinted
 * by Color and outlined with a path picked by class name. Both properties are registered with
 * AffectsRender, so changing either one redraws the icon.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DpsMeter.Desktop.Controls;

public sealed class ClassGlyph : FrameworkElement
{
    /// <summary>
    /// Keys are exact, case-sensitive class names. Any name missing here, including the default
    /// "Inconnu", skips the bitmap and uses the vector fallback.
    /// </summary>
    private static readonly Dictionary<string, string> AssetNames = new()
    {
        ["Gladiateur"] = "gladiator",
        ["Templier"] = "templar",
        ["Rôdeur"] = "ranger",
        ["Assassin"] = "assassin",
        ["Sorcier"] = "sorcerer",
        ["Spiritualiste"] = "spiritmaster",
        ["Clerc"] = "cleric",
        ["Aède"] = "chanter"
    };

    /// <summary>
    /// Keyed by asset name, so each PNG is decoded once per process. Access is unsynchronized; it
    /// happens in OnRender on the dispatcher thread.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Artwork = new();

    public static readonly DependencyProperty ClassNameProperty = DependencyProperty.Register(
        nameof(ClassName), typeof(string), typeof(ClassGlyph),
        new FrameworkPropertyMetadata("Inconnu", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(string), typeof(ClassGlyph),
        new FrameworkPropertyMetadata("#963BC1", FrameworkPropertyMetadataOptions.AffectsRender));

    public string ClassName
    {
        get => (string)GetValue(ClassNameProperty);
        set => SetValue(ClassNameProperty, value);
    }

    public string Color
    {
        get => (string)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // For a 40×30 element, size is 30 and the icon is drawn at offset (5, 0).
        var size = Math.Min(ActualWidth, ActualHeight);
        // An unmeasured or collapsed element draws nothing.
        if (size <= 0) return;

        if (AssetNames.TryGetValue(ClassName, out var asset))
        {
            if (!Artwork.TryGetValue(asset, out var icon))
            {
                icon = new BitmapImage(new Uri($"pack://application:,,,/VaeMeter;component/Assets/Classes/{asset}.png", UriKind.Absolute));
                // Freezing makes the bitmap immutable, so one cached instance can be reused by
                // every glyph.
                icon.Freeze();
                Artwork[asset] = icon;
            }
            dc.DrawImage(icon, new Rect((ActualWidth - size) / 2, (ActualHeight - size) / 2, size, size));
            return;
        }

        // The translate centres the square, and the scale maps 24 design units onto size; for
        // example, size 48 scales by 2. Both pushes must stay paired with the two Pops at the end.
        dc.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        dc.PushTransform(new ScaleTransform(size / 24, size / 24));
        // An unparsable Color string falls back to SlateGray instead of throwing.
        var accent = RatioBar.TryColor(Color);
        dc.DrawRoundedRectangle(
            new LinearGradientBrush(System.Windows.Media.Color.FromArgb(205, accent.R, accent.G, accent.B), System.Windows.Media.Colors.Black, 90),
            new Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(120, 210, 225, 232)), .7), new Rect(2, 2, 20, 20), 3, 3);
        dc.DrawGeometry(new SolidColorBrush(System.Windows.Media.Color.FromArgb(60, accent.R, accent.G, accent.B)), new Pen(new SolidColorBrush(accent), .9), Geometry.Parse("M12,1 L22,12 12,23 2,12Z"));

        var path = ClassName switch
        {
            "Templier" => "M6,5 L18,5 17,14 12,20 7,14Z M12,7 L12,16 M9,11 L15,11",
            "Assassin" => "M6,18 L17,4 17,10 9,19Z M18,18 L7,4 7,10 15,19Z",
            "Rôdeur" => "M8,4 Q21,12 8,20 M8,4 L8,20 M4,12 L19,12 M16,9 L20,12 16,15",
            "Clerc" => "M10,4 L14,4 14,9 19,9 19,13 14,13 14,20 10,20 10,13 5,13 5,9 10,9Z",
            "Aède" => "M12,3 L16,8 12,13 8,8Z M12,13 L12,21 M7,17 L17,17",
            "Sorcier" or "Spiritualiste" => "M12,3 L15,9 21,12 15,15 12,21 9,15 3,12 9,9Z M7,6 L17,18 M17,6 L7,18",
            _ => "M7,19 L16,4 18,4 18,7 10,20Z M5,15 L13,20 M7,19 L5,22"
        };
        dc.DrawGeometry(new SolidColorBrush(System.Windows.Media.Color.FromArgb(130, 242, 236, 219)), new Pen(new SolidColorBrush(System.Windows.Media.Colors.Ivory), .9), Geometry.Parse(path));
        // Pops the scale and then the translate, in reverse push order.
        dc.Pop();
        dc.Pop();
    }
}
