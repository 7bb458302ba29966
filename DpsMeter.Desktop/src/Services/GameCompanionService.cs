/*
 * Runs the in-game reminder feature: a one-second dispatcher timer calls Refresh, which takes the
 * world snapshot, moves the clock to server time, merges timers received from the game with
 * calendar forecasts, hands them to a scheduler, and mirrors its upcoming list into a bound
 * collection. Alerts that the scheduler raises and the settings allow become a toast and sounds.
 * World-boss choices write their Selected flags back to the settings list of selected keys, where
 * null means every boss. Each settings change raises Changed and starts a save that is not
 * awaited.
 */
using DpsMeter.Desktop.Views;
using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Core.Reminders;
using DpsMeter.Core.State;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace DpsMeter.Desktop.Services;

public sealed partial class GameCompanionService : IDisposable
{
    private readonly AppCoordinator app;
    private readonly ReminderSoundService sound;
    private readonly ReminderScheduler scheduler = new();
    private readonly DispatcherTimer timer;
    private RemindersWindow? window;
    private ReminderToastWindow? toast;
    private bool disposed;
    private GameEventCalendar? calendar;

    public ObservableCollection<ReminderRow> Upcoming { get; } = [];
    public ObservableCollection<WorldBossChoice> WorldBosses { get; } = [];
    /// <summary>
    /// Set while SynchronizeWorldBosses assigns Selected, so the per-boss handler ignores those
    /// changes instead of rewriting the settings and saving them.
    /// </summary>
    private bool synchronizingWorldBosses;
    public string NextEventText { get; private set; } = "En attente des horaires du jeu";
    public System.Windows.Window? View => window;
    internal NextBossOverlayService NextBosses { get; }
    public bool NotificationsEnabled
    {
        get => app.Session.Settings.ReminderNotifications;
        set { if (app.Session.Settings.ReminderNotifications == value) return; app.Session.Settings.ReminderNotifications = value; Changed?.Invoke(); _ = app.SaveSettingsAsync(); }
    }
    public bool SoundEnabled
    {
        get => app.Session.Settings.ReminderSound;
        set { if (app.Session.Settings.ReminderSound == value) return; app.Session.Settings.ReminderSound = value; Changed?.Invoke(); _ = app.SaveSettingsAsync(); }
    }
    public event Action? Changed;
    internal void RefreshPreferences()
    {
        SynchronizeWorldBosses();
        NextBosses.Refresh();
        toast?.Reposition(app.Session.Settings.ReminderPosition, app.Session.Settings.WindowPreferences.GetValueOrDefault("Alerts"), app.SettingsForWindow("Alerts").Opacity);
        Changed?.Invoke();
    }

    public GameCompanionService(AppCoordinator app, ReminderSoundService? soundService = null)
    {
        this.app = app;
        sound = soundService ?? new ReminderSoundService(onError: app.Session.ReportStatus);
        NextBosses = new NextBossOverlayService(app);
        this.app.OpenRemindersHandler = Open;
        LoadWorldBossChoices();
        // This constructor overload starts the timer at once, so Refresh runs every second on the
        // UI dispatcher until Dispose stops it; the direct call fills the lists before the first
        // tick.
        timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Refresh(), System.Windows.Application.Current.Dispatcher);
        Refresh();
        _ = LoadCalendarAsync();
    }

    public void Open()
    {
        if (window == null)
        {
            window = new RemindersWindow(this);
            // Clearing the field on close makes the next Open build a new window rather than show
            // a closed one.
            window.Closed += (_, _) => window = null;
        }
        app.ShowUtility(window);
    }

    public void Dismiss(string eventId)
    {
        scheduler.Dismiss(eventId);
        Refresh();
    }

    public void Snooze(string eventId) =>
        scheduler.Snooze(eventId, DateTimeOffset.UtcNow + (app.Session.World.GetSnapshot().ServerClockOffset ?? TimeSpan.Zero) + TimeSpan.FromMinutes(1));

    public void PreviewSound(ReminderSoundCue cue) => sound.Preview(cue);
    public void PreviewSound(ReminderSoundChoice choice, string category = "Other") => sound.Preview(choice, category);

    public void SetAllWorldBosses(bool selected)
    {
        var previous = app.Session.Settings.SelectedWorldBossIds;
        // Selecting all is a change unless the list is already null, and clearing all is a change
        // unless it is already empty; Changed is raised either way, but only a real change is
        // saved.
        var changed = selected ? previous != null : previous is not { Count: 0 };
        app.Session.Settings.SelectedWorldBossIds = selected ? null : [];
        SynchronizeWorldBosses();
        NextBosses.Refresh();
        Changed?.Invoke();
        if (changed) _ = app.SaveSettingsAsync();
    }

    public ReminderSoundChoice GetSoundChoice(string category) =>
        ReminderPolicy.SoundChoice(category, app.Session.Settings.ReminderSounds);

    public void SetSoundChoice(string category, ReminderSoundChoice choice)
    {
        if (!ReminderPolicy.IsSoundCategory(category))
            throw new ArgumentException("Catégorie de son inconnue.", nameof(category));
        if (!Enum.IsDefined(choice))
            throw new ArgumentOutOfRangeException(nameof(choice));
        // Does nothing when the category already maps to this choice; otherwise the dictionary is
        // copied and replaced rather than edited in place.
        if (app.Session.Settings.ReminderSounds?.TryGetValue(category,
            out var current) == true && current == choice) return;
        var sounds = new Dictionary<string, ReminderSoundChoice>(
            app.Session.Settings.ReminderSounds ?? []);
        sounds[category] = choice;
        app.Session.Settings.ReminderSounds = sounds;
        Changed?.Invoke();
        _ = app.SaveSettingsAsync();
    }

    private void LoadWorldBossChoices()
    {
        try
        {
            var catalog = ProtocolCatalog.LoadDefaultGlobal();
            // Keeps positive codes once each, ordered by entity name with ordinal comparison; each
            // key takes the form field-boss:code.
            foreach (var code in catalog.FieldBossPacketCodes.Values.Where(code => code > 0).Distinct().OrderBy(catalog.EntityName, StringComparer.Ordinal))
                AddWorldBoss($"field-boss:{code}", catalog.EntityName(code));
        }
        catch (Exception error) when (error is IOException or JsonException or ArgumentException)
        {
            app.Session.ReportStatus("Catalogue des boss indisponible : " + error.Message);
        }
    }

    private void AddWorldBoss(string key, string name)
    {
        var existing = WorldBosses.FirstOrDefault(boss => boss.Key == key);
        // A known key is only renamed, so repeated sightings from Refresh never duplicate an
        // entry; the list stops growing at 1000 choices.
        if (existing != null) { existing.UpdateName(name); return; }
        if (WorldBosses.Count >= 1000) return;
        var selected = app.Session.Settings.SelectedWorldBossIds;
        var boss = new WorldBossChoice(key, name, selected == null || selected.Contains(key, StringComparer.Ordinal));
        boss.PropertyChanged += (_, args) =>
        {
            if (synchronizingWorldBosses || args.PropertyName != nameof(WorldBossChoice.Selected)) return;
            // Any user toggle replaces a null "all bosses" setting with an explicit list of the
            // keys selected at that moment.
            app.Session.Settings.SelectedWorldBossIds = WorldBosses.Where(choice => choice.Selected).Select(choice => choice.Key).ToList();
            NextBosses.Refresh();
            Changed?.Invoke();
            _ = app.SaveSettingsAsync();
        };
        var insertAt = 0;
        while (insertAt < WorldBosses.Count && StringComparer.Ordinal.Compare(WorldBosses[insertAt].Name, name) <= 0) insertAt++;
        WorldBosses.Insert(insertAt, boss);
    }

    private void SynchronizeWorldBosses()
    {
        synchronizingWorldBosses = true;
        try
        {
            var selected = app.Session.Settings.SelectedWorldBossIds;
            foreach (var boss in WorldBosses)
                boss.Selected = selected == null || selected.Contains(boss.Key, StringComparer.Ordinal);
        }
        finally { synchronizingWorldBosses = false; }
    }

    public void PreviewNotification() => ShowToast("Aperçu · vos rappels apparaîtront ici.");

    private void Refresh()
    {
        var world = app.Session.World.GetSnapshot();
        // Server time is local UTC plus the snapshot's clock offset, or plain UTC while no offset
        // is known.
        var now = DateTimeOffset.UtcNow + (world.ServerClockOffset ?? TimeSpan.Zero);
        NextBosses.Refresh(world.Timers, now);
        // Bosses seen in game traffic join the choice list when ReminderPolicy derives a key for
        // them, then the settings are reapplied to all choices.
        foreach (var observed in world.Timers.Where(observed => observed.SourceOpcode == (int)MessageType.ChildEventTimeNotify))
        {
            var key = ReminderPolicy.WorldBossKey(new ScheduledGameEvent(observed.EventId, observed.Name, observed.StartsAt, "jeu", true) { IsWorldBoss = true });
            if (key != null) AddWorldBoss(key, observed.Name);
        }
        SynchronizeWorldBosses();
        // Only scheduled timers that have not spawned count as authoritative; the source shows the
        // opcode as four hex digits, so 26 reads 0x001A.
        var authoritative = world.Timers
            .Where(timer => timer.HasSchedule && !timer.IsSpawned)
            .Select(timer => new ScheduledGameEvent(
                timer.EventId, timer.Name, timer.StartsAt,
                $"Horaire reçu du jeu · 0x{timer.SourceOpcode:X4}", true)
            { IsWorldBoss = timer.SourceOpcode == (int)MessageType.ChildEventTimeNotify && timer.EventId.StartsWith("field-boss:", StringComparison.Ordinal) });
        // Forecasts start 45 seconds back and stop at 1000 entries; the list is empty until a
        // calendar is loaded.
        var reference = calendar?.CreateUpcoming(now.AddSeconds(-45), from: null, 1000) ?? [];
        var observedRespawns = world.Timers
            .Where(timer => timer.SourceOpcode == (int)MessageType.ChildEventTimeNotify && !timer.HasSchedule && !timer.IsSpawned)
            .Select(timer => timer.EventId);
        // Game and forecast events are merged, ordered by start time and capped at 1000 before
        // replacing the scheduler's set.
        scheduler.Replace(authoritative.Concat(reference).OrderBy(gameEvent => gameEvent.StartsAtUtc).Take(1000), observedRespawns);
        var alerts = scheduler.Evaluate(now).Where(alert => ReminderPolicy.AllowsAlert(alert.Event, app.Session.Settings)).ToArray();
        // One event per series (SeriesId, else Id) is kept, the first the scheduler returns for
        // it, then the 64 earliest by start time.
        var upcoming = scheduler.GetUpcoming(now).GroupBy(gameEvent => gameEvent.SeriesId ?? gameEvent.Id)
            .Select(series => series.First()).OrderBy(gameEvent => gameEvent.StartsAtUtc).Take(64).ToArray();
        var ids = upcoming.Select(gameEvent => gameEvent.Id).ToHashSet(StringComparer.Ordinal);
        // Removal walks backwards so that deleting a row never shifts the rows not yet checked.
        for (var index = Upcoming.Count - 1; index >= 0; index--)
            if (!ids.Contains(Upcoming[index].Id)) Upcoming.RemoveAt(index);
        // Rows are updated, inserted or moved in place rather than rebuilt, so bound views keep
        // their items; after the loop Upcoming has the same order as upcoming.
        for (var index = 0; index < upcoming.Length; index++)
        {
            var gameEvent = upcoming[index];
            var time = gameEvent.StartsAtUtc.ToLocalTime().ToString("ddd HH:mm");
            var remaining = Countdown(gameEvent.StartsAtUtc - now);
            var source = gameEvent.IsAuthoritative ? gameEvent.Source : $"Prévisionnel · {gameEvent.Source}";
            var row = Upcoming.FirstOrDefault(row => row.Id == gameEvent.Id);
            if (row == null) Upcoming.Insert(index, new ReminderRow(gameEvent.Id, gameEvent.Name, time, remaining, source));
            else
            {
                row.Update(gameEvent.Name, time, remaining, source);
                var current = Upcoming.IndexOf(row);
                if (current != index) Upcoming.Move(current, index);
            }
        }
        var next = Upcoming.FirstOrDefault();
        NextEventText = next == null ? "En attente des horaires du jeu" : next.Name + " · " + next.RemainingText;
        Changed?.Invoke();
        // Toasts and sounds only fire when notifications are on and the session is not a demo.
        if (NotificationsEnabled && !app.Session.IsDemo && alerts.Length > 0)
            Notify(alerts);
    }

    private void Notify(IReadOnlyList<ReminderAlert> alerts)
    {
        // The toast lists at most three events, each with its lead-time countdown or "maintenant"
        // when the lead is zero; with five alerts it adds "+ 2 autres événements".
        var message = string.Join(Environment.NewLine, alerts.Take(3).Select(alert => alert.Event.Name + (alert.LeadTime > TimeSpan.Zero ? " · dans " + Countdown(alert.LeadTime) : " · maintenant")));
        if (alerts.Count > 3) message += Environment.NewLine + $"+ {alerts.Count - 3} autres événements";
        ShowToast(message);
        sound.PlayAlerts(alerts, SoundEnabled, app.Session.IsDemo,
            app.Session.Settings.ReminderSounds);
    }

    private void ShowToast(string message)
    {
        // After Dispose no toast is created, and any earlier toast is closed first, so at most one
        // is shown.
        if (disposed) return;
        toast?.Close();
        toast = new ReminderToastWindow(message, Open, app.Session.Settings.ReminderPosition, app.SettingsForWindow("Alerts").Opacity);
        app.TrackWindow(toast, "Alerts"); toast.Show();
    }

    /// <summary>
    /// Examples: 26 h 30 min gives "1 j 02 h", 1 h 5 min 9 s gives "01:05:09", and 5 min 9 s gives
    /// "05:09".
    /// </summary>
    private static string Countdown(TimeSpan remaining)
    {
        if (remaining.TotalDays >= 1) return $"{(int)remaining.TotalDays} j {remaining.Hours:00} h";
        if (remaining.TotalHours >= 1) return $"{(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
        return $"{remaining.Minutes:00}:{remaining.Seconds:00}";
    }

    public void Dispose()
    {
        // Set first, so a ShowToast call that arrives during or after teardown does nothing.
        disposed = true;
        timer.Stop(); NextBosses.Dispose(); sound.Dispose();
        window?.Close(); toast?.Close();
    }
}
