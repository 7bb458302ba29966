/*
 * Draws a square skill icon centered in the element. For a nonzero SkillId it loads a PNG from
 * pack resources, using a static cache shared by every instance. When no image is available it
 * draws a badge whose color and shape are picked from keywords in SkillName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DpsMeter.Desktop.Controls;

public sealed class SkillGlyph : FrameworkElement
{
    /// <summary>
    /// Keyed by skill id. A null value records a failed load, so that resource is not requested
    /// again and the badge is drawn instead.
    /// </summary>
    private static readonly Dictionary<uint, BitmapImage?> Artwork = new();
    /// <summary>
    /// AffectsRender on both properties makes any change re-run OnRender.
    /// </summary>
    public static readonly DependencyProperty SkillIdProperty =
        DependencyProperty.Register(nameof(SkillId), typeof(uint), typeof(SkillGlyph),
            new FrameworkPropertyMetadata(0u, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SkillNameProperty =
        DependencyProperty.Register(nameof(SkillName), typeof(string), typeof(SkillGlyph),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));
    public uint SkillId { get => (uint)GetValue(SkillIdProperty); set => SetValue(SkillIdProperty, value); }
    public string SkillName { get => (string)GetValue(SkillNameProperty); set => SetValue(SkillNameProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The icon is a square the size of the smaller side, centered: at 40×30 the size is 30 and
        // the offset is (5, 0).
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        // The default id 0 skips the cache and goes straight to the name-based badge.
        if (SkillId > 0)
        {
            if (!Artwork.TryGetValue(SkillId, out var image))
            {
                try
                {
                    image = new BitmapImage();
                    image.BeginInit();
                    image.UriSource = new Uri("pack://application:,,,/VaeMeter;component/Assets/Skills/" + SkillId + ".png");
                    // Decoding at 64 pixels wide bounds each cached bitmap's memory, and Freeze
                    // makes it immutable so the one instance can be reused.
                    image.DecodePixelWidth = 64;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                }
                catch (IOException) { image = null; }
                // Before adding, the cache is capped at 4096 entries by removing whichever key
                // enumeration yields first.
                if (Artwork.Count >= 4096) Artwork.Remove(Artwork.Keys.First());
                Artwork[SkillId] = image;
            }
            if (image is not null)
            {
                dc.DrawImage(image, new Rect((ActualWidth - size) / 2, (ActualHeight - size) / 2, size, size));
                return;
            }
        }
        var name = SkillName.ToLowerInvariant();
        // Tests run in order and the first match wins, with 6 as the default: "frappe divine"
        // contains "divin", so it gets 2 before the "frappe" test for 0 is reached.
        var kind = name.Contains("flèche")||name.Contains("tir") ? 1 : name.Contains("flam")||name.Contains("météore")||name.Contains("divin") ? 2 :
            name.Contains("soin")||name.Contains("lumière")||name.Contains("bénédiction") ? 3 : name.Contains("onde")||name.Contains("givre") ? 4 :
            name.Contains("poison")||name.Contains("ombre") ? 5 : name.Contains("frappe")||name.Contains("lame")||name.Contains("attaque")||name.Contains("entaille") ? 0 : 6;
        // Both arrays are indexed by kind, so each needs seven entries, 0 to 6.
        var colors = new[]{"#D7823E","#81B86B","#F0AD3C","#D9C56C","#79BCCA","#AF78C9","#ADB4C3"};
        var paths = new[]{"M6,19 L15,4 19,3 18,8 10,21Z M5,14 L14,20 M5,20 L3,22","M7,4 Q21,12 7,20 M7,4 L7,20 M4,12 L19,12 M16,9 L20,12 16,15","M12,3 C18,12 19,14 17,19 C14,23 6,22 6,15 C6,11 9,9 9,7 C9,12 13,11 12,3Z","M10,4 L14,4 14,10 20,10 20,14 14,14 14,20 10,20 10,14 4,14 4,10 10,10Z","M3,14 Q8,6 13,12 Q18,18 22,9 M3,19 Q8,11 13,17 Q18,23 22,14 M12,3 L15,7 12,10 9,7Z","M6,7 C4,3 20,3 18,7 L16,12 18,18 Q12,23 6,18 L8,12Z M9,14 L15,14","M12,3 L15,9 21,12 15,15 12,21 9,15 3,12 9,9Z"};
        var accent = RatioBar.TryColor(colors[kind]);
        // The badge is drawn in a 24-unit box: the translate centers it and the scale maps it to
        // size, so a size of 48 doubles every coordinate.
        dc.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        dc.PushTransform(new ScaleTransform(size / 24, size / 24));
        dc.DrawRoundedRectangle(new LinearGradientBrush(Color.FromArgb(185, accent.R, accent.G, accent.B), Color.FromRgb(24, 22, 24), 90),
            new Pen(new SolidColorBrush(Color.FromArgb(155, accent.R, accent.G, accent.B)), .8), new Rect(1.5, 1.5, 21, 21), 2, 2);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(80, 255, 238, 191)), .7), new Point(3,3), new Point(21,3));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(130, accent.R, accent.G, accent.B)), new Pen(new SolidColorBrush(Color.FromRgb(255, 237, 182)), 1), Geometry.Parse(paths[kind]));
        // One Pop for each of the two pushed transforms.
        dc.Pop(); dc.Pop();
    }
}
