/*
 * Drives GameWorldState, FamiliarProgressState and AbyssPointFarmState with hand-built events and
 * asserts the snapshots they report afterwards. Each test starts from a fresh state. Events are
 * ingested in a deliberate order: some carry an older time than events already taken in, and some
 * repeat. The assertions therefore fix how each state resolves stale, duplicate and scene-boundary
 * input.
 */
using DpsMeter.Core.Models;
using DpsMeter.Core.State;
using Xunit;
using static DpsMeter.Core.Models.CombatEventKind;
using static DpsMeter.Tests.CombatEngineTests;

namespace DpsMeter.Tests;

/// <summary>GameWorldState, FamiliarProgressState and AbyssPointFarmState: the rules their comments state.</summary>
public sealed class GameStateTests
{
    [Fact]
    public void World_keeps_newer_facts_and_a_scene_boundary_drops_all_but_the_local_player()
    {
        var world = new GameWorldState();
        world.Ingest(new CombatEvent(EntityDiscovered, At(2), 1, ActorName: "Aelys", ClassName: "Gladiateur", IsPlayer: true, IsLocalPlayer: true));
        // Older than the At(2) discovery of entity 1, so this other name is expected to lose: the
        // snapshot still names entity 1 Aelys.
        world.Ingest(new CombatEvent(EntityDiscovered, At(1), 1, ActorName: "Ancien"));
        world.Ingest(new CombatEvent(Damage, At(2), 2, 3, 10, ActorName: "Garde", IsBoss: true));
        // Newer than the damage event, yet the snapshot keeps IsBoss true, so a discovery
        // reporting false is expected not to clear a boss flag already seen.
        world.Ingest(new CombatEvent(EntityDiscovered, At(3), 2, ActorName: "Garde", IsBoss: false));
        world.Ingest(new WorldTimerObserved(At(4), "field-boss:7", "Ragnarok", At(600), false, 401));
        // Same timer key with an older observation time: the single timer keeps the At(600) start
        // from the At(4) observation, not At(900).
        world.Ingest(new WorldTimerObserved(At(3), "field-boss:7", "Ragnarok", At(900), false, 401));
        world.Ingest(new ServerClockObserved(At(4), At(9)));
        var before = world.GetSnapshot();
        Assert.Equal(("Aelys", 1), (before.Entities[1].Name, before.LocalPlayerId));
        Assert.True(before.Entities[2].IsBoss);
        Assert.Equal(At(600), Assert.Single(before.Timers).StartsAt);
        Assert.Equal(TimeSpan.FromSeconds(5), before.ServerClockOffset);

        // Scene change with its last flag true. The entity 2 discovery that follows carries
        // At(4.5), before the change, and must not bring that entity back.
        world.Ingest(new SceneChangedObserved(At(5), 10, null, 576, true));
        world.Ingest(new CombatEvent(EntityDiscovered, At(4.5), 2, ActorName: "Garde"));
        var after = world.GetSnapshot();
        Assert.Equal([1], after.Entities.Keys);
        Assert.Equal(10, after.CurrentMapId);
    }

    [Fact]
    public void World_groups_follow_the_roster_and_a_complete_empty_roster_leaves_the_group()
    {
        var world = new GameWorldState();
        world.Ingest(new CombatEvent(EntityDiscovered, At(1), 1, ActorName: "Aelys", IsPlayer: true, IsLocalPlayer: true));
        world.Ingest(new PartySummaryObserved(At(1), [new("Aelys", "Gladiateur"), new("Kairon", "Templier")]));
        var summary = world.GetSnapshot().Group!;
        Assert.Equal((GroupKind.Party, true), (summary.Kind, summary.IsLocalGroup));
        // Summary members are matched by name: Aelys resolves to discovered actor 1, while Kairon,
        // never discovered, gets 0.
        Assert.Equal([1, 0], summary.Members.Select(m => m.ActorId));

        world.Ingest(new GroupRosterObserved(At(2), 42, GroupKind.Raid, [new(1, "Aelys", "Gladiateur", 0, 1), new(5, "Nyxë", "Assassin", 1, 1)], true));
        var raid = world.GetSnapshot().Group!;
        Assert.Equal((42L, GroupKind.Raid), (raid.Id, raid.Kind));
        Assert.Equal(["Aelys", "Nyxë"], raid.Members.Select(m => m.Name));

        world.Ingest(new GroupRosterObserved(At(3), 42, GroupKind.Raid, [], true));
        // The empty complete roster at At(3) ends the group, and this summary, older at At(2.5),
        // is expected not to rebuild it.
        world.Ingest(new PartySummaryObserved(At(2.5), [new("Aelys", "Gladiateur")]));
        Assert.Null(world.GetSnapshot().Group);
    }

    [Fact]
    public void Familiar_progress_applies_deltas_once_and_marks_what_it_cannot_trust_stale()
    {
        var state = new FamiliarProgressState();
        state.Ingest(new LocalCharacterObserved(At(0), 5, "Aelys", 1));
        state.Ingest(new FamiliarCollectionObserved(At(1), [new(7, 3)], [new(7, 10), new(8, 2)]));
        state.Ingest(new FamiliarSoulNotificationObserved(At(2), [new(7, 5)], "n1"));
        // The repeated notification id n1 is applied once, so familiar 7 goes from 10 souls to 15,
        // not 20.
        state.Ingest(new FamiliarSoulNotificationObserved(At(2), [new(7, 5)], "n1"));
        // Familiar 8 holds 2 souls and 5 are consumed; the expected result reads 0 and is marked
        // stale.
        state.Ingest(new FamiliarSoulConsumptionObserved(At(3), [new(8, 5)]));
        // At(0.5) is older than the collection at At(1), so level 9 is ignored and familiar 7
        // stays at level 3.
        state.Ingest(new FamiliarLevelObserved(At(0.5), 7, 9));
        Assert.Equal(new FamiliarProgressSnapshot(3, 15, false), state.GetProgress(7));
        Assert.Equal(new FamiliarProgressSnapshot(0, 2, true), state.GetProgress(8));
        Assert.Equal(new FamiliarProgressSnapshot(null, null, false), state.GetProgress(9));

        // A checkpoint restores only into an empty state, and reads stale until a fresh collection.
        var checkpoint = state.CreateCheckpoint();
        var restored = new FamiliarProgressState();
        Assert.True(restored.RestoreCheckpoint(checkpoint));
        Assert.False(restored.RestoreCheckpoint(checkpoint));
        // The checkpoint carries level 3 and 15 souls over unchanged; only the stale flag differs
        // from the source state.
        Assert.Equal(new FamiliarProgressSnapshot(3, 15, true), restored.GetProgress(7));

        // A confirmed scene change waits for the character again.
        state.Ingest(new SceneChangedObserved(At(4), 10, null, 576, true));
        Assert.True(state.GetProgress(7).IsStale);
        state.Ingest(new LocalCharacterObserved(At(5), 5, "Aelys", 1));
        Assert.False(state.GetProgress(7).IsStale);
    }

    [Fact]
    public void Abyss_points_count_recognised_gains_in_abyss_and_pause_outside()
    {
        var farm = new AbyssPointFarmState();
        farm.Ingest(new SceneChangedObserved(At(0), 20, null, 576, false));
        farm.Ingest(new LocalCharacterObserved(At(1), 5, "Aelys", 1));
        farm.Ingest(new AbyssPointsObserved(At(2), 5000));
        // Balance 5000 is the baseline. Reason 1 adds 300 to Gained, reason 10 adds 100 that is
        // counted neither as gained nor as unclassified, and the drop to 5350 counts 50 as Spent.
        farm.Ingest(new AbyssPointsObserved(At(3), 5300, IncreaseReason: 1));
        farm.Ingest(new AbyssPointsObserved(At(4), 5400, IncreaseReason: 10));
        farm.Ingest(new AbyssPointsObserved(At(5), 5350));
        // 600 per hour is the 300 gained over the 1800 s from the first balance at At(2) to
        // At(1802).
        var counted = farm.GetSnapshot(At(1802));
        Assert.Equal((5350L, 300L, 50L, 600d, true, false), (counted.Balance, counted.Gained, counted.Spent, counted.PointsPerHour, counted.IsSynchronized, counted.HasUnclassifiedChanges));

        // An increase with reason 0 is not recognised and raises HasUnclassifiedChanges.
        farm.Ingest(new AbyssPointsObserved(At(6), 5450, IncreaseReason: 0));
        Assert.True(farm.GetSnapshot(At(7)).HasUnclassifiedChanges);

        // Leaving Abyss pauses the clock; a balance change there only refreshes the baseline.
        farm.Ingest(new SceneChangedObserved(At(902), 21, null, 576, false));
        farm.Ingest(new AbyssPointsObserved(At(903), 9000, IncreaseReason: 1));
        var paused = farm.GetSnapshot(At(5000));
        // Elapsed stops at 900 s, from At(2) to At(902). The 3550-point rise at At(903) is not
        // counted, so 300 over 900 s gives 1200 per hour.
        Assert.Equal((true, 900d, 300L, 1200d), (paused.IsPaused, paused.ElapsedSeconds, paused.Gained, paused.PointsPerHour));

        // Another character never inherits the farm.
        farm.Ingest(new LocalCharacterObserved(At(904), 6, "Kairon", 1));
        Assert.Equal((null, 0L), (farm.GetSnapshot(At(905)).Balance, farm.GetSnapshot(At(905)).Gained));
    }
}
