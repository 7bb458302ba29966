using DpsMeter.Core.Demo;
using DpsMeter.Core.Engine;
using DpsMeter.Core.Models;
using DpsMeter.Core.State;
using DpsMeter.Desktop.Presentation;
using Xunit;
using static DpsMeter.Core.Models.CombatEventKind;
using static DpsMeter.Tests.CombatEngineTests;

namespace DpsMeter.Tests;

/// <summary>The meter's ranking as MainViewModel.Refresh builds it: scope, metric, rows, boss bar.</summary>
public sealed class RankingTests
{
    private static readonly AppSettings Settings = new AppSettings().Normalize();

    [Fact]
    public void Demo_ranks_boss_damage_with_rates_boss_share_and_the_boss_health_bar()
    {
        // The demo, with the boss's health as the game reports it 4 s before the end.
        var events = DemoScenario.CreateEvents().ToList();
        events.Insert(events.Count - 1, new CombatEvent(HealthUpdated, events[^1].Timestamp.AddSeconds(-4), 99, CurrentHp: 2_500_000, MaxHp: 10_000_000));
        var engine = new CombatEngine(idleTimeout: null, maximumStoredEvents: 200_000, startOnHealing: false);
        foreach (var observation in events)
            engine.Ingest(observation, true);
        engine.Finish();
        var snapshot = engine.GetSnapshot();

        // Auto in the demo shows everyone; self is the first confirmed player.
        var scope = ScopeProjection.Resolve(snapshot, Settings, new GameWorldState().GetSnapshot(), demo: true);
        Assert.Equal(("TOUS", 1), (scope.Badge, scope.LocalPlayerId));
        var metric = MeterProjection.ResolveMetric(snapshot, MeterMetric.Dps, Settings.VisibleMetrics, demo: true);
        var rows = MeterProjection.Rank(scope.Snapshot, metric, Settings with { DisplayFilter = "Tous" }, false, snapshot);

        // Every ninth hit lands on the guard: the boss column counts the other 56 hits only.
        Assert.Equal(["1. Aelys", "2. Kairon", "3. Nyxë", "4. Thalion", "5. Liriel", "6. Sayo"], rows.Select(row => row.Name));
        Assert.Equal((1_872_472, "58,5K/s", "1,87M", "18,7 % PV", "#22899B"), (rows[0].Value, rows[0].RateText, rows[0].TotalText, rows[0].BossHealthText, rows[0].Color));
        Assert.Equal(368_368 / 1_872_472d, rows[5].Ratio, 6);
        Assert.All(rows, row => Assert.Equal("Boss · adds séparés", row.DamageScopeLabel));
        Assert.Equal(rows.Sum(row => row.Value) / 32, MeterProjection.GroupDps(scope.Snapshot, snapshot), 3);
        Assert.Equal(new BossCurrentHealth("Général Tiamat", 0.25, "25,0 %", "Général Tiamat · PV actuels : 2,5M / 10M (25,0 %)"), BossHealthProjection.Current(snapshot));

        var healing = MeterProjection.Rank(scope.Snapshot, MeterMetric.Hps, Settings with { DisplayFilter = "Tous" }, false, snapshot);
        Assert.Equal(("1. Sayo", "9,2K/s", ""), (healing[0].Name, healing[0].RateText, healing[0].BossHealthText));
    }

    [Fact]
    public void Scope_follows_the_local_raid_its_subgroup_self_or_the_selection_and_unavailable_metrics_fall_back()
    {
        var snapshot = CoreJobTests.RunDemo();
        var world = new GameWorldState();
        world.Ingest(new CombatEvent(EntityDiscovered, At(1), 1, ActorName: "Aelys", IsPlayer: true, IsLocalPlayer: true));
        world.Ingest(new GroupRosterObserved(At(2), 9, GroupKind.Raid,
            [new(1, "Aelys", null, 0, 1), new(2, "Kairon", null, 0, 2), new(3, "Nyxë", null, 1, 1), new(4, "Thalion", null, 1, 2)], true));
        int[] Shown(string filter, params int[] selected) => [.. ScopeProjection.Resolve(snapshot,
            Settings with { DisplayFilter = filter, SelectedPlayerIds = [.. selected] }, world.GetSnapshot(), demo: false).Snapshot.Participants.Select(p => p.Id).Order()];

        Assert.Equal("RAID", ScopeProjection.Resolve(snapshot, Settings, world.GetSnapshot(), demo: false).Badge);
        Assert.Equal([1, 2, 3, 4], Shown("Auto"));
        Assert.Equal([1, 2], Shown("Groupe"));
        Assert.Equal([1], Shown("Soi"));
        Assert.Equal([5, 6], Shown("Selection", 6, 5));
        var unknown = ScopeProjection.Resolve(snapshot with { Participants = [] }, Settings, new GameWorldState().GetSnapshot(), demo: false);
        Assert.Equal(("IDENTIFICATION", "En attente d'identification du personnage"), (unknown.Badge, unknown.EmptyMessage));

        // Live, a metric the game never reported gives way to the first visible one.
        var live = snapshot with { Events = [] };
        Assert.Equal(MeterMetric.Hps, MeterProjection.ResolveMetric(live, MeterMetric.Absorbed, ["Hps", "Absorbed"], demo: false));
        Assert.Equal(MeterMetric.Dps, MeterProjection.ResolveMetric(live, MeterMetric.Interrupts, ["Interrupts"], demo: false));
    }
}
