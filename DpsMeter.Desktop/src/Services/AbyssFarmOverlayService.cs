/*
 * Keeps the abyss farm tracker window in step with the tracker setting and with session data. The
 * constructor subscribes to session changes and to the main window's visibility, and both lead to
 * Refresh. Refresh hides the window when the setting is off, and otherwise creates it if needed,
 * updates it and shows it. If the user closes the window, the setting is switched off and saved.
 * Dispose unsubscribes and closes the window.
 */
using System.Windows;
using System.Windows.Interop;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Controls;
using DpsMeter.Desktop.ViewModels;
using DpsMeter.Desktop.Views;

namespace DpsMeter.Desktop.Services;

internal sealed class AbyssFarmOverlayService : IDisposable
{
    private readonly AppCoordinator app;
    private bool disposed;
    /// <summary>
    /// Becomes true once the main window has been visible, whether at construction or later; it
    /// never resets.
    /// </summary>
    private bool hasMainBeenShown;
    internal AbyssFarmWindow? View { get; private set; }

    internal AbyssFarmOverlayService(AppCoordinator app)
    {
        this.app = app;
        hasMainBeenShown = app.Main.IsVisible;
        app.Main.IsVisibleChanged += MainVisibilityChanged;
        app.Session.Changed += Refresh;
    }

    internal void Refresh()
    {
        if (disposed || app.IsExiting) return;
        if (!app.Session.Settings.AbyssFarmTrackerEnabled)
        {
            View?.Hide();
            return;
        }
        // No tracker window is created until the main window has appeared at least once, even if
        // the setting is on.
        if (View is null && !hasMainBeenShown && !app.Main.IsVisible) return;
        if (View is null)
        {
            View = new AbyssFarmWindow(app);
            View.Closed += (_, _) =>
            {
                View = null;
                // After Dispose or during exit the close is not taken as the user turning the
                // tracker off.
                if (disposed || app.IsExiting) return;
                app.Session.Settings.AbyssFarmTrackerEnabled = false;
                app.SaveSettingsAsync();
            };
        }
        View.Update(app.Session.AbyssFarm);
        if (!View.IsVisible)
        {
            app.TrackWindow(View, "AbyssFarm");
            View.Show();
        }
    }

    internal void Open() => SetEnabled(true);

    internal void SetEnabled(bool enabled)
    {
        if (disposed || app.IsExiting) return;
        if (app.Session.Settings.AbyssFarmTrackerEnabled != enabled)
        {
            app.Session.Settings.AbyssFarmTrackerEnabled = enabled;
            app.SaveSettingsAsync();
        }
        // Runs even when the setting did not change, so the window is still shown or hidden to
        // match it.
        Refresh();
    }

    private void MainVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is true)
        {
            hasMainBeenShown = true;
            Refresh();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        // Set before Close so the Closed handler leaves the saved setting alone.
        disposed = true;
        app.Session.Changed -= Refresh;
        app.Main.IsVisibleChanged -= MainVisibilityChanged;
        View?.Close();
        View = null;
    }
}
