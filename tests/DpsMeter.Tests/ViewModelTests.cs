/*
 * Checks SettingsViewModel and HistoryViewModel through members that need no window. The settings
 * tests cover restoring edited fields after an unsaved close, the all-or-explicit world boss and
 * loot grade selections, per-window opacity and adapter listing. The history test compares two
 * saved combats player by player. It writes them through JsonRepository into a temporary folder
 * and sets the French culture for number formats, undoing both in finally.
 */
using System.Globalization;
using DpsMeter.Core.Models;
using DpsMeter.Core.Storage;
using DpsMeter.Desktop.Services;
using DpsMeter.Desktop.ViewModels;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>
/// The desktop view models, where the members a window calls touch no WPF type. Validate and
/// CreatePreview (OverlayService.TryParse: ModifierKeys, Key) and CombatSession (Dispatcher), so
/// DetailViewModel and the history list, need WindowsBase 10.0.0.0 and do not load here.
/// </summary>
public sealed class ViewModelTests
{
    [Fact]
    public void Settings_closed_unsaved_put_back_every_edited_field_over_the_latest_settings()
    {
        // SettingsWindow.Closed without Save: app.PreviewSettings(Model.RestoreAppearance(Session.Settings)).
        var start = new AppSettings
        {
            Opacity = .8, Hotkeys = new() { ["Reset"] = "Ctrl+Shift+F9" }, PlayerColors = new() { ["Aelys"] = "#FF0000" },
            VisibleMetrics = ["Dps", "Hps"], CaptureAdapter = "eth0", CapturePort = 7777, CaptureProfile = "KoreaTaiwan",
            SelectedWorldBossIds = ["field-boss:7"], WindowPreferences = new() { ["Events"] = new(10, 20, .5) }
        };
        var model = new SettingsViewModel(start);
        model.Opacity = .5;
        model.SelectAllWorldBosses(false);
        model.SelectedWindowKey = "Events";
        model.CurrentWindowOpacity = .9;
        var previewed = new AppSettings { Opacity = .5, Hotkeys = [], VisibleMetrics = ["Taken"], CapturePort = 1, HistoryLimit = 50, WindowLeft = 400 };

        // previewed plays the latest settings. The fields this window edits come back from start:
        // opacity 0.8, the capture values, and WindowLeft instead of the previewed 400.
        var restored = model.RestoreAppearance(previewed);
        Assert.Equal((.8, "eth0", 7777, "KoreaTaiwan", 120d), (restored.Opacity, restored.CaptureAdapter, restored.CapturePort, restored.CaptureProfile, restored.WindowLeft));
        Assert.Equal(start.Hotkeys, restored.Hotkeys);
        Assert.Equal(start.PlayerColors, restored.PlayerColors);
        Assert.Equal(["Dps", "Hps"], restored.VisibleMetrics);
        Assert.Equal(["field-boss:7"], restored.SelectedWorldBossIds);
        Assert.Equal(new OverlayWindowPreferences(10, 20, .5), restored.WindowPreferences!["Events"]);
        // What this window does not edit stays as the latest settings have it.
        Assert.Equal(50, restored.HistoryLimit);
    }

    [Fact]
    public void Settings_selections_keep_null_for_all_explicit_lists_otherwise_and_adapters_always_offer_automatic()
    {
        var model = new SettingsViewModel(new AppSettings { Opacity = .7 });
        // Ids are deduplicated keeping the first name, so Vorgath wins over Double, and the list
        // is sorted by name.
        model.SetWorldBosses([("field-boss:2", "Vorgath"), ("field-boss:1", "Écumeur"), ("field-boss:2", "Double")]);
        Assert.Equal(["Écumeur", "Vorgath"], model.WorldBosses.Select(b => b.Name));
        // Null means every boss is selected.
        Assert.Null(model.Draft.SelectedWorldBossIds);
        // Unticking one boss out of "all" keeps the others explicitly; synchronizing from elsewhere goes back to all.
        model.WorldBosses[1].Selected = false;
        Assert.Equal(["field-boss:1"], model.Draft.SelectedWorldBossIds);
        model.SynchronizeReminderPreferences(new AppSettings());
        Assert.Null(model.Draft.SelectedWorldBossIds);
        // Both bosses count as selected while the selection is null.
        Assert.Equal(2, model.SelectedBossCount);
        model.SelectAllWorldBosses(false);
        Assert.Equal((0, 0), (model.Draft.SelectedWorldBossIds!.Count, model.SelectedBossCount));

        model.NextBossGold = false;
        // Unticking Gold stores the other three grades; ticking it back returns to null.
        Assert.Equal([BossLootGrade.Unknown, BossLootGrade.Green, BossLootGrade.Blue], model.Draft.NextBossSelectedGrades);
        model.NextBossGold = true;
        Assert.Null(model.Draft.NextBossSelectedGrades);

        // An auxiliary window inherits the meter opacity until given its own, clamped to 0.25–1.
        model.SelectedWindowKey = "Nowhere";
        // An unknown window key is not an auxiliary window.
        Assert.False(model.IsAuxiliaryWindow);
        model.SelectedWindowKey = "Alerts";
        Assert.Equal((.7, true), (model.CurrentWindowOpacity, model.InheritWindowOpacity));
        model.CurrentWindowOpacity = .1;
        // 0.1 is clamped to 0.25 and saved as a preference with no position.
        Assert.Equal(new OverlayWindowPreferences(null, null, .25), model.Draft.WindowPreferences!["Alerts"]);
        model.InheritWindowOpacity = true;
        // Inheriting again shows the meter opacity 0.7 once more.
        Assert.Equal(.7, model.CurrentWindowOpacity);

        model.RefreshAdapters(NpcapInstallationState.Missing, () => throw new InvalidOperationException());
        // With the state Missing, the model lists one entry and asks for installation; the
        // throwing delegate's exception does not escape.
        Assert.Equal((1, "Npcap est nécessaire. Cliquez sur Installer Npcap dans le compteur."), (model.Adapters.Count, model.Message));
        model.RefreshAdapters(NpcapInstallationState.Available, () => throw new DllNotFoundException("wpcap.dll"));
        // A missing native library leaves the automatic entry alone and a not-found message.
        Assert.Equal("", Assert.Single(model.Adapters).Name);
        Assert.StartsWith("Npcap est introuvable.", model.Message);
        model.RefreshAdapters(NpcapInstallationState.Available, () => [new("eth0", "Ethernet")]);
        // The automatic entry comes first, before the listed adapters.
        Assert.Equal(["", "eth0"], model.Adapters.Select(a => a.Name));
    }

    [Fact]
    public async Task History_compares_two_saved_combats_player_by_player()
    {
        // HistoryWindow.SelectCombats with two rows: Model.Compare(A, B). Compare reads no session.
        var root = Directory.CreateTempSubdirectory("vaemeter-");
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // fr-FR gives the comma decimals that the expected texts use, as in 66,9K.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
            var repository = new JsonRepository(root.FullName);
            var first = CoreJobTests.RunDemo();
            // B: the same fight in half the time, without Sayo, with a newcomer.
            var second = first with
            {
                Id = Guid.NewGuid(), StartedAt = first.StartedAt.AddHours(1), DurationSeconds = 16, Title = "B",
                Participants = [.. first.Participants.Where(p => p.Name != "Sayo"), first.Participants[0] with { Id = 99, Name = "Zed" }]
            };
            await repository.SaveCombatAsync(first);
            await repository.SaveCombatAsync(second);
            var saved = await repository.LoadCombatsAsync();

            var model = new HistoryViewModel(null!);
            // The expected message has A as the first combat, so saved[1] is expected to be the
            // one saved first and saved[0] the later B.
            model.Compare(saved[1], saved[0]);
            var rows = model.Comparison.ToDictionary(row => row.Player);
            // The same damage in half the time doubles this DPS from 66,9K to 133,8K, shown as
            // +100,0 %.
            Assert.Equal(new ComparisonRow("Aelys", "66,9K", "133,8K", "+100,0 %"), rows["Aelys"]);
            // A player missing from one combat shows a dash for that side and for the difference.
            Assert.Equal(("—", "—"), (rows["Sayo"].Second, rows["Sayo"].Difference));
            Assert.Equal(("—", "—"), (rows["Zed"].First, rows["Zed"].Difference));
            Assert.Equal("Comparaison DPS : Défi : Général Tiamat (A) → B (B).", model.Message);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            root.Delete(true);
        }
    }
}
