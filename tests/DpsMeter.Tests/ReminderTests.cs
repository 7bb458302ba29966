/*
 * Exercises ReminderScheduler with one calendar event and one world boss that start together,
 * stepping Evaluate through chosen moments to show which leads fire. ReminderPolicy and
 * ReminderSoundService are checked as pure functions over events and settings. Each scheduler test
 * builds its own scheduler. The order of Evaluate calls matters, because a lead once fired or
 * skipped is not offered again.
 */
using DpsMeter.Core.Models;
using DpsMeter.Core.Reminders;
using DpsMeter.Desktop.Services;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>ReminderScheduler's leads, snooze and late alerts, and ReminderPolicy's choices.</summary>
public sealed class ReminderTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 21, 0, 0, TimeSpan.Zero);
    private static readonly ScheduledGameEvent Shugo = new("shugo-festa", "Festival des Shugos", Start, "calendrier", false);
    /// <summary>
    /// Shares Shugo's start, so both events' leads can fall on the same Evaluate call.
    /// </summary>
    private static readonly ScheduledGameEvent Boss = new("field-boss:7", "Ragnarok", Start, "jeu", true) { IsWorldBoss = true };

    private static TimeSpan[] Leads(ReminderScheduler scheduler, DateTimeOffset now) =>
        scheduler.Evaluate(now).Select(alert => alert.LeadTime).ToArray();

    [Fact]
    public void Each_lead_fires_once_world_bosses_use_their_own_leads_and_late_ones_are_dropped()
    {
        var scheduler = new ReminderScheduler();
        scheduler.Upsert(Shugo);
        scheduler.Upsert(Boss);
        Assert.Empty(scheduler.Evaluate(Start.AddMinutes(-16)));
        // At 15 minutes only Shugo fires; the world boss has no 15-minute lead.
        Assert.Equal([TimeSpan.FromMinutes(15)], Leads(scheduler, Start.AddMinutes(-15)));
        Assert.Equal([TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5)], Leads(scheduler, Start.AddMinutes(-5)));
        // One second after the 5-minute leads fired, nothing repeats.
        Assert.Empty(scheduler.Evaluate(Start.AddMinutes(-5).AddSeconds(1)));
        // Ten seconds after its due time the lead still fires; it is Shugo's, as the late
        // scheduler below confirms.
        Assert.Equal([TimeSpan.FromMinutes(1)], Leads(scheduler, Start.AddMinutes(-1).AddSeconds(10)));
        Assert.Equal([TimeSpan.Zero, TimeSpan.Zero], Leads(scheduler, Start));

        // A lead found more than 45 s after its due time is skipped for good.
        var late = new ReminderScheduler();
        late.Upsert(Shugo);
        // At 4 minutes before the start, the 15- and 5-minute leads are 11 minutes and 60 s
        // overdue, so both are dropped.
        Assert.Empty(late.Evaluate(Start.AddMinutes(-4)));
        Assert.Equal([TimeSpan.FromMinutes(1)], Leads(late, Start.AddMinutes(-1)));

        // Past the start by more than 45 s the occurrence is retired and not revived at that start.
        Assert.Empty(late.Evaluate(Start.AddSeconds(46)));
        Assert.Equal(0, late.Count);
        late.Upsert(Shugo);
        Assert.Equal(0, late.Count);
        // A start one day later is a new occurrence and is kept.
        late.Upsert(Shugo with { StartsAtUtc = Start.AddDays(1) });
        Assert.Equal(1, late.Count);
    }

    [Fact]
    public void Snooze_postpones_dismiss_silences_and_unavailable_events_are_suspended()
    {
        var scheduler = new ReminderScheduler();
        scheduler.Upsert(Shugo);
        Assert.Single(scheduler.Evaluate(Start.AddMinutes(-5)));
        scheduler.Snooze(Shugo.Id, Start.AddMinutes(-2));
        Assert.Empty(scheduler.Evaluate(Start.AddMinutes(-3)));
        var snoozed = Assert.Single(scheduler.Evaluate(Start.AddMinutes(-2)));
        // The snoozed alert reports the remaining 2 minutes as its lead and the snooze time as
        // DueAt.
        Assert.Equal((true, TimeSpan.FromMinutes(2), Start.AddMinutes(-2)), (snoozed.IsSnoozed, snoozed.LeadTime, snoozed.DueAt));
        // The regular 1-minute lead still fires after the snooze.
        Assert.Equal([TimeSpan.FromMinutes(1)], Leads(scheduler, Start.AddMinutes(-1)));

        scheduler.Dismiss(Shugo.Id);
        Assert.Empty(scheduler.Evaluate(Start));
        // After Dismiss the event yields neither its zero lead nor an upcoming entry.
        Assert.Empty(scheduler.GetUpcoming(Start.AddMinutes(-1)));

        scheduler.Upsert(Boss);
        // Marked unavailable rather than removed: Count stays 1, but the event is hidden from
        // GetUpcoming until a Replace lists it again.
        scheduler.Replace([], unavailableIds: [Boss.Id]);
        Assert.Equal(1, scheduler.Count);
        Assert.Empty(scheduler.GetUpcoming(Start.AddMinutes(-30)));
        scheduler.Replace([Boss]);
        Assert.Equal(Boss, scheduler.NextUp(Start.AddMinutes(-30)));
    }

    [Fact]
    public void Policy_keys_world_bosses_sorts_sounds_and_filters_alerts_by_the_selected_bosses()
    {
        // Keys are compared in lowercase with leading zeros stripped; zero, negative, suffixed,
        // other-prefix and spaced keys yield null.
        Assert.Equal("field-boss:7", ReminderPolicy.NormalizeWorldBossKey("Field-Boss:007"));
        Assert.All(["field-boss:0", "field-boss:-3", "field-boss:7:slot:2", "boss:7", "field-boss: 7"],
            key => Assert.Null(ReminderPolicy.NormalizeWorldBossKey(key)));
        // WorldBossKey drops a slot suffix from the id, falls back to SeriesId, and is null for an
        // event with neither.
        Assert.Equal("field-boss:7", ReminderPolicy.WorldBossKey(Boss with { Id = "field-boss:7:slot:2" }));
        Assert.Equal("field-boss:8", ReminderPolicy.WorldBossKey(Shugo with { SeriesId = "field-boss:8" }));
        Assert.Null(ReminderPolicy.WorldBossKey(Shugo));

        // Categories come from the IsWorldBoss flag, the spacetime-rift id, or French names for
        // rifts and legion bosses; a siege name falls to Other.
        Assert.Equal(
            ["WorldBoss", "Shugo", "Rift", "Rift", "WorldBoss", "Other"],
            new[]
            {
                Boss with { Id = "ragnarok" }, Shugo, Shugo with { Id = "spacetime-rift", Name = "x" },
                Shugo with { Id = "a", Name = "Faille temporelle" }, Shugo with { Id = "b", Name = "Boss de légion" },
                Shugo with { Id = "c", Name = "Siège de forteresse" }
            }.Select(ReminderPolicy.SoundCategory));
        Assert.True(ReminderPolicy.IsSoundCategory("Other"));
        // Category names are matched with case.
        Assert.False(ReminderPolicy.IsSoundCategory("worldboss"));
        var sounds = new Dictionary<string, ReminderSoundChoice> { ["Shugo"] = ReminderSoundChoice.Chime, ["Rift"] = (ReminderSoundChoice)42 };
        // An undefined choice (42), a missing category and a null dictionary all fall back to
        // Auto.
        Assert.Equal(
            [ReminderSoundChoice.Chime, ReminderSoundChoice.Auto, ReminderSoundChoice.Auto, ReminderSoundChoice.Auto],
            [ReminderPolicy.SoundChoice("Shugo", sounds), ReminderPolicy.SoundChoice("Rift", sounds),
             ReminderPolicy.SoundChoice("Other", sounds), ReminderPolicy.SoundChoice("Shugo", null)]);

        var all = new AppSettings { SelectedWorldBossIds = null };
        var none = new AppSettings { SelectedWorldBossIds = [] };
        var seven = new AppSettings { SelectedWorldBossIds = ["field-boss:7"] };
        Assert.True(ReminderPolicy.AllowsAlert(Boss, all));
        // An empty selection blocks this world boss yet still lets Shugo through, while a null
        // selection allows the boss.
        Assert.False(ReminderPolicy.AllowsAlert(Boss, none));
        Assert.True(ReminderPolicy.AllowsAlert(Shugo, none));
        // A slot id matches the selection through its base key field-boss:7.
        Assert.True(ReminderPolicy.AllowsAlert(Boss with { Id = "field-boss:7:slot:3" }, seven));
        Assert.False(ReminderPolicy.AllowsAlert(Boss with { Id = "field-boss:8" }, seven));
    }

    [Fact]
    public void A_batch_of_alerts_plays_one_cue_from_the_chosen_sounds()
    {
        // GameCompanionService.Notify hands the alerts and the chosen sounds to the sound service.
        ReminderSoundCue Cue(Dictionary<string, ReminderSoundChoice>? chosen, params ScheduledGameEvent[] events) =>
            ReminderSoundService.Select(events.Select(e => new ReminderAlert(e, TimeSpan.Zero, Start)), chosen);
        var rift = Shugo with { Id = "spacetime-rift", Name = "Faille" };
        // Shugo with a rift plays the joint cue, and Shugo with a boss plays the mixed one.
        // Choosing Horn for Shugo plays the WorldBoss cue. Muting Rift leaves the Shugo cue, and
        // muting WorldBoss leaves none.
        Assert.Equal(
            [ReminderSoundCue.ShugoAndRift, ReminderSoundCue.MixedBatch, ReminderSoundCue.WorldBoss, ReminderSoundCue.Shugo, ReminderSoundCue.None],
            [Cue(null, Shugo, rift), Cue(null, Shugo, Boss), Cue(new() { ["Shugo"] = ReminderSoundChoice.Horn }, Shugo),
             Cue(new() { ["Rift"] = ReminderSoundChoice.None }, Shugo, rift), Cue(new() { ["WorldBoss"] = ReminderSoundChoice.None }, Boss)]);
    }
}
