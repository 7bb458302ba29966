using System.Text;
using DpsMeter.Core.Models;
using DpsMeter.Core.Reminders;
using Xunit;

namespace DpsMeter.Tests;

public class CalendarTests
{
    // Monday 2026-03-02 00:00 UTC.
    private static readonly DateTimeOffset Monday = new(2026, 3, 2, 0, 0, 0, TimeSpan.Zero);

    private static async Task<GameEventCalendar> LoadShippedAsync()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "DpsMeter.Desktop")))
            directory = directory.Parent!;
        await using var stream = File.OpenRead(Path.Combine(directory.FullName, "DpsMeter.Desktop", "Assets", "Data", "event-calendar-global.json"));
        return await GameEventCalendar.LoadAsync(stream);
    }

    [Fact]
    public async Task ShippedCalendarListsTheNextForecastOccurrencesInOrder()
    {
        var calendar = await LoadShippedAsync();
        var upcoming = calendar.CreateUpcoming(Monday, from: null, 1000).ToArray();

        Assert.NotEmpty(calendar.Definition.Events);
        Assert.Equal(upcoming.OrderBy(e => e.StartsAtUtc), upcoming);
        Assert.All(upcoming, e => Assert.False(e.IsAuthoritative));
        Assert.All(upcoming, e => Assert.Equal("calendrier Global", e.Source));
        Assert.Equal("spacetime-rift", upcoming[0].SeriesId);
        Assert.Equal(Monday.AddHours(1), upcoming[0].StartsAtUtc);
        // The weekly events fall only on their days: one weekly reset, on Wednesday.
        var weekly = Assert.Single(upcoming, e => e.SeriesId == "weekly-reset");
        Assert.Equal(Monday.AddDays(2).AddHours(6), weekly.StartsAtUtc);
        Assert.True(upcoming[^1].StartsAtUtc <= Monday.AddDays(7));
    }

    [Fact]
    public async Task UpcomingStartsAtFromAndStopsAtTheMaximum()
    {
        var calendar = await LoadShippedAsync();
        var from = Monday.AddHours(13);

        var upcoming = calendar.CreateUpcoming(Monday, from, 3).ToArray();

        Assert.Equal(3, upcoming.Length);
        Assert.Equal(from, upcoming[0].StartsAtUtc);
        Assert.All(upcoming, e => Assert.True(e.StartsAtUtc >= from));
        Assert.Empty(calendar.CreateUpcoming(Monday, Monday.AddDays(8), 10));
    }

    [Fact]
    public async Task ForecastEventsAlertThroughTheSchedulerWhateverTheChosenBosses()
    {
        // The companion's path: forecast occurrences from 45 s ago, replaced into the scheduler,
        // evaluated and filtered; deselecting every world boss leaves the forecast alerts.
        var calendar = await LoadShippedAsync();
        var scheduler = new ReminderScheduler();
        var now = Monday.AddHours(10).AddMinutes(-5);
        scheduler.Replace(calendar.CreateUpcoming(now.AddSeconds(-45), from: null, 1000));

        var alerts = scheduler.Evaluate(now).Where(alert => ReminderPolicy.AllowsAlert(alert.Event, new AppSettings { SelectedWorldBossIds = [] })).ToArray();

        var shugo = Assert.Single(alerts);
        Assert.Equal(("shugo-festa", TimeSpan.FromMinutes(5)), (shugo.Event.SeriesId, shugo.LeadTime));
        Assert.Equal("Shugo", ReminderPolicy.SoundCategory(shugo.Event));
    }

    [Theory]
    [InlineData("""{"SchemaVersion":1,"Region":"Korea","Source":"s","Events":[{"Id":"a","Name":"A","UtcTimes":["10:00"]}]}""")]
    [InlineData("""{"SchemaVersion":1,"Region":"Global","Source":"s","Events":[]}""")]
    [InlineData("""{"SchemaVersion":1,"Region":"Global","Source":"s","Events":[{"Id":"a","Name":"A","UtcTimes":["10:00"]},{"Id":"a","Name":"B","UtcTimes":["11:00"]}]}""")]
    [InlineData("""{"SchemaVersion":1,"Region":"Global","Source":"s","Events":[{"Id":"a","Name":"A","UtcTimes":["25:00"]}]}""")]
    [InlineData("""{"SchemaVersion":1,"Region":"Global","Source":"s","Events":[{"Id":"a","Name":"A","Days":["Someday"],"UtcTimes":["10:00"]}]}""")]
    public async Task InvalidCalendarIsRefusedWhole(string json)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        await Assert.ThrowsAsync<InvalidDataException>(() => GameEventCalendar.LoadAsync(stream));
    }
}
