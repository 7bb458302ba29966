/*
 * Saves WPF windows as PNG images. Save renders the main and detail window contents, writes the
 * main image to the given path and the detail image beside it with a "-detail" suffix. It then
 * writes a "-combined" image that stacks main above detail with an 18-pixel gap on a dark
 * background. SaveUtility renders a single window to the base name plus a caller-given suffix. All
 * rendering is at 96 DPI, so layout units equal pixels.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DpsMeter.Desktop.Services;

public static class ScreenshotService
{
    public static void Save(AppCoordinator app, string path)
    {
        var absolutePath = Path.GetFullPath(path);
        // The directory is created here so that File.Create succeeds. SaveUtility does not create
        // it, so its target directory must already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        var main = Render((FrameworkElement)app.Main.Content);
        var detail = Render((FrameworkElement)app.Detail.Content);
        Write(main, absolutePath);
        var directory = Path.GetDirectoryName(absolutePath)!;
        var stem = Path.GetFileNameWithoutExtension(absolutePath);
        Write(detail, Path.Combine(directory, stem + "-detail.png"));
        var visual = new DrawingVisual();
        // Example: a 400×300 main and a 500×200 detail give a 500×518 image, and the narrower main
        // leaves background showing on its right.
        int combinedWidth = Math.Max(main.PixelWidth, detail.PixelWidth);
        int combinedHeight = main.PixelHeight + detail.PixelHeight + 18;
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawRectangle(new SolidColorBrush(Color.FromRgb(35, 45, 60)), null,
                new Rect(0, 0, combinedWidth, combinedHeight));
            drawing.DrawImage(main, new Rect(
                0, 0, main.PixelWidth, main.PixelHeight));
            drawing.DrawImage(detail, new Rect(
                0, main.PixelHeight + 18, detail.PixelWidth, detail.PixelHeight));
        }
        var combined = new RenderTargetBitmap(
            combinedWidth, combinedHeight, 96, 96, PixelFormats.Pbgra32);
        combined.Render(visual);
        Write(combined, Path.Combine(directory, stem + "-combined.png"));
    }

    /// <summary>
    /// The suffix is inserted before a forced .png extension, so "shot.jpg" with "-log" becomes
    /// "shot-log.png" in the same directory.
    /// </summary>
    public static void SaveUtility(Window window, string basePath, string suffix)
    {
        var absolute = Path.GetFullPath(basePath);
        var path = Path.Combine(
            Path.GetDirectoryName(absolute)!,
            Path.GetFileNameWithoutExtension(absolute) + suffix + ".png");
        Write(Render(window), path);
    }

    private static RenderTargetBitmap Render(FrameworkElement element)
    {
        // Layout is updated first so ActualWidth and ActualHeight reflect the current content.
        element.UpdateLayout();
        // Sizes round up and are at least 1. For example, width 320.4 gives 321, and a zero-width
        // element still gets a 1-pixel bitmap.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(element.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(element.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        return bitmap;
    }

    private static void Write(BitmapSource source, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        // File.Create replaces any existing file at the path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
