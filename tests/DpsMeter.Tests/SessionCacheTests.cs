using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Core.State;
using DpsMeter.Desktop.Services;
using Xunit;
using static DpsMeter.Core.Models.CombatEventKind;
using static DpsMeter.Tests.CombatEngineTests;

namespace DpsMeter.Tests;

/// <summary>SessionBootstrapCache: what a stop keeps for a start within 20 s of the same game session.</summary>
public sealed class SessionCacheTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(folder, true);

    private static (GameWorldState World, FamiliarProgressState Familiars) Observed()
    {
        var world = new GameWorldState();
        world.Ingest(new CombatEvent(EntityDiscovered, At(1), 1, ActorName: "Aelys", ClassName: "Gladiateur", IsPlayer: true, IsLocalPlayer: true));
        world.Ingest(new CombatEvent(EntityDiscovered, At(1), 2, ActorName: "Kairon", ClassName: "Templier", IsPlayer: true));
        world.Ingest(new GroupRosterObserved(At(2), 77, GroupKind.Party, [new(1, "Aelys", "Gladiateur", 0, 1), new(2, "Kairon", "Templier", 0, 2)], true));
        var familiars = new FamiliarProgressState();
        familiars.Ingest(new LocalCharacterObserved(At(1), 1, "Aelys", 7));
        familiars.Ingest(new FamiliarCollectionObserved(At(2), [new(1013, 2)], [new(1013, 30)]));
        return (world, familiars);
    }

    [Fact]
    public void A_restart_within_twenty_seconds_of_the_same_session_restores_the_player_group_and_familiars()
    {
        var now = At(3);
        var token = "session-a";
        var cache = new SessionBootstrapCache(folder, () => token, () => now);
        var (world, familiars) = Observed();
        Assert.True(cache.Save(world.GetSnapshot(), PacketProfile.Global, familiars));

        now = At(20);
        var restored = new GameWorldState();
        var progress = new FamiliarProgressState();
        Assert.True(cache.RestoreInto(restored, PacketProfile.Global, progress));
        var snapshot = restored.GetSnapshot();
        Assert.Equal((1, "Aelys"), (snapshot.LocalPlayerId, snapshot.Entities[1].Name));
        Assert.Equal([1, 2], snapshot.Group!.Members.Select(m => m.ActorId));
        Assert.Equal(new FamiliarProgressSnapshot(2, 30, true), progress.GetProgress(1013));

        Assert.False(cache.RestoreInto(new GameWorldState(), PacketProfile.KoreaTaiwan));
        token = "session-b";
        Assert.False(cache.RestoreInto(new GameWorldState(), PacketProfile.Global));
        token = "session-a";
        now = At(24);
        Assert.False(cache.RestoreInto(new GameWorldState(), PacketProfile.Global));
    }

    [Fact]
    public void Without_a_game_session_nothing_is_saved_and_the_old_file_is_removed()
    {
        var cache = new SessionBootstrapCache(folder, () => "session-a", () => At(3));
        Assert.True(cache.Save(Observed().World.GetSnapshot(), PacketProfile.Global));
        Assert.False(new SessionBootstrapCache(folder, () => null, () => At(3)).Save(Observed().World.GetSnapshot(), PacketProfile.Global));
        Assert.False(File.Exists(cache.FilePath));
    }
}
