using System.IO;
using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Views;

namespace DpsMeter.Desktop.Services;

/// <summary>
/// Keeps the next-boss overlay in step with the game's world-boss timers, the current map and the
/// bosses and loot grades chosen in the settings.
/// </summary>
internal sealed class NextBossOverlayService : IDisposable
{
    private readonly AppCoordinator app;
    private readonly WorldBossTravelCatalog? travel;
    private readonly WorldBossLootCatalog? loot;
    private bool disposed;
    internal NextBossWindow? View { get; private set; }

    internal NextBossOverlayService(AppCoordinator app)
    {
        this.app = app;
        // Without a catalogue the routes read as unconfirmed and no boss matches a loot grade; the
        // failure is reported once rather than on every refresh.
        try
        {
            travel = WorldBossTravelCatalog.LoadDefaultGlobal();
            loot = WorldBossLootCatalog.LoadDefaultGlobal();
        }
        catch (InvalidDataException error)
        {
            app.Session.ReportStatus("Catalogue des boss indisponible : " + error.Message);
        }
    }

    /// <summary>
    /// Turns the tracker on and shows it, even when it was already on.
    /// </summary>
    internal void Open()
    {
        if (disposed || app.IsExiting) return;
        if (!app.Session.Settings.NextBossTrackerEnabled)
        {
            app.Session.Settings.NextBossTrackerEnabled = true;
            _ = app.SaveSettingsAsync();
        }
        Refresh();
    }

    internal void Refresh()
    {
        var world = app.Session.World.GetSnapshot();
        Refresh(world.Timers, DateTimeOffset.UtcNow + (world.ServerClockOffset ?? TimeSpan.Zero));
    }

    /// <summary>
    /// <paramref name="now"/> is the game server's time. The window is first created once the meter
    /// has been shown, then reused while the tracker stays on.
    /// </summary>
    internal void Refresh(IEnumerable<WorldTimerObserved> timers, DateTimeOffset now)
    {
        if (disposed || app.IsExiting) return;
        if (!app.Session.Settings.NextBossTrackerEnabled)
        {
            View?.Hide();
            return;
        }
        if (View is null && !app.Main.IsLoaded) return;
        var snapshot = NextBossProjection.Create(timers, now, app.Session.Settings,
            app.Session.World.GetSnapshot().CurrentMapId, id => travel?.Lookup(id)!, id => loot?.Lookup(id)!);
        if (View is null)
        {
            View = new NextBossWindow(app);
            View.Closed += (_, _) =>
            {
                View = null;
                // Closing the overlay turns the tracker off; closes during disposal or exit keep
                // the saved setting.
                if (disposed || app.IsExiting) return;
                app.Session.Settings.NextBossTrackerEnabled = false;
                _ = app.SaveSettingsAsync();
            };
        }
        View.Update(snapshot);
        if (!View.IsVisible)
        {
            app.TrackWindow(View, "NextBoss");
            View.Show();
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        View?.Close();
        View = null;
    }
}
