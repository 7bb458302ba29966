using System.Text;
using DpsMeter.Capture;
using DpsMeter.Capture.Protocol;
using DpsMeter.Core.Models;
using GameServer;
using Xunit;

namespace DpsMeter.Tests;

public class CaptureProtocolTests
{
    private static readonly DateTimeOffset Start = new(2026, 5, 1, 18, 0, 0, TimeSpan.Zero);

    private sealed record Capture(List<CombatEvent> Events, List<GameMetadata> Metadata, List<string> Losses, GamePacketPipeline Pipeline);

    private static Capture Pipeline()
    {
        var capture = new Capture([], [], [], null!);
        return capture with { Pipeline = new(capture.Events.Add, ProtocolCatalog.LoadDefaultGlobal(), PacketProfile.Global, capture.Losses.Add, capture.Metadata.Add) };
    }

    /// <summary>Feeds the stand-in's packets to the dispatcher as the capture service does.</summary>
    private static Capture Replay(params string[] session)
    {
        var capture = Pipeline();
        foreach (var packet in SessionEncoder.Encode(session))
            CapturedPacketDispatcher.Dispatch(packet, new CaptureOptions(), capture.Pipeline, capture.Losses.Add);
        return capture;
    }

    private static byte[] Select(int target) => new FrameWriter(MessageType.SelectedTarget).Var(target).ToArray();

    private static int[] Selected(Capture capture) => capture.Metadata.OfType<SelectedTargetObserved>().Select(m => m.TargetId).ToArray();

    [Fact]
    public void ScriptedSessionYieldsEventsAndMetadata()
    {
        var capture = Replay(
            "0 clock +2", "0 map 1010", "0.2 me 1 Aelys 7",
            "0.2 player 1 Aelys Gladiateur local hp=52000/52000", "0.2 player 2 Kairon Templier",
            "0.3 roster 77 party complete 1:Aelys:Gladiateur:0:1 2:Kairon:Templier:0:2",
            "0.4 timer 5140 1010 +3600 slot=2", "0.4 timer 9999 1010 +3600", "0.5 familiars 1013:2:30 1020:0:4",
            "0.6 npc 900 2400140 hp=600000/600000", "0.6 summon 950 2 2100600",
            "1 cast 1 900 10010", "1 hit 1 900 10010 42000 crit hp=558000/600000", "2 hit 2 900 11010 25000 back x=2",
            "2 hit 950 900 90020 4000", "3 buff 2 1 71010 31 15000", "3 tick 1 900 83020 6000", "3 tick 2 1 85020 2500",
            "3 tick 2 1 71010 100", "4 hit 1 900 10021 55000 crit back", "5 death 1 900");

        Assert.Empty(capture.Losses);
        var metadata = capture.Metadata;
        Assert.Contains(new SceneChangedObserved(Start, 1010, null, 320, false), metadata);
        Assert.Contains(new ServerClockObserved(Start, Start.AddSeconds(2)), metadata);
        Assert.Contains(new LocalCharacterObserved(Start.AddSeconds(0.2), 1, "Aelys", 7), metadata);
        Assert.Equal(["Aelys", "Kairon"], metadata.OfType<GroupRosterObserved>().Single(r => r.IsComplete && r.GroupId == 77).Members.Select(m => m.Name));
        var timer = Assert.Single(metadata.OfType<WorldTimerObserved>());
        Assert.Equal(("field-boss:2400140:slot:2", "Veilleur des ronces", Start.AddHours(1), 401), (timer.EventId, timer.Name, timer.StartsAt, timer.SourceOpcode));
        var familiars = Assert.Single(metadata.OfType<FamiliarCollectionObserved>());
        Assert.Equal([new FamiliarLevel(1013, 2)], familiars.Levels);
        Assert.Equal([new FamiliarSoulCount(1013, 30), new FamiliarSoulCount(1020, 4)], familiars.Souls);
        Assert.Contains(new NpcTemplateObserved(Start.AddSeconds(0.6), 900, 2400140), metadata);

        var events = capture.Events;
        Assert.Contains(events, e => e is { Kind: CombatEventKind.EntityDiscovered, ActorId: 900, ActorName: "Veilleur des ronces", IsBoss: true, IsPlayer: false, CurrentHp: 600000 });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.EntityDiscovered, ActorId: 1, IsLocalPlayer: true, ClassName: "Gladiateur" });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.Damage, SkillId: 10010, SkillName: "Frappe brisante", ClassName: "Gladiateur", IsCritical: true, IsBackAttack: false });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.HealthUpdated, ActorId: 900, CurrentHp: 558000, MaxHp: 600000 });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.Damage, ActorId: 2, HitCount: 2, IsBackAttack: true });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.Damage, Amount: 55000, SkillId: 10020 });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.Damage, SkillId: 13020, IsPeriodic: true, IsCritical: null });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.Heal, SkillId: 15020, Amount: 2500, IsPeriodic: true });
        Assert.Contains(events, e => e is { Kind: CombatEventKind.BuffApplied, EffectId: 71010, EffectInstanceId: 31, SkillName: "Chant de protection", IsDebuff: false }
            && e.Duration == TimeSpan.FromSeconds(15));
        Assert.Contains(events, e => e is { Kind: CombatEventKind.SummonMapped, ActorId: 950, OwnerId: 2 });
        Assert.DoesNotContain(events, e => e.Amount == 100);
    }

    [Fact]
    public void GarbledFramesReportDataLossAndDecodingResumes()
    {
        var capture = Pipeline();
        byte[] stream =
        [
            .. Select(5),
            .. new FrameWriter(MessageType.Damage).Var(1).Var(2).ToArray(),       // fields missing
            .. new FrameWriter((MessageType)7).Var(1).ToArray(),                  // unknown opcode
            .. new FrameWriter(MessageType.ActorDespawn).Var(5).Var(6).ToArray(), // trailing bytes
            .. new FrameWriter(MessageType.LocalCharacter).Var(1).Var(1).Byte(0xFF).Var(7).ToArray(), // not UTF-8
            0x00,                                                                 // no frame starts here
            .. Select(6)
        ];
        capture.Pipeline.Feed("c", 100, stream, Start);

        Assert.Equal([5, 6], Selected(capture));
        Assert.Equal(5, capture.Losses.Count);
        Assert.DoesNotContain(capture.Metadata, m => m is ActorDespawnObserved or LocalCharacterObserved);
    }

    [Fact]
    public void TcpStreamReordersSegmentsAndRecoversFromAGap()
    {
        var capture = Pipeline();
        var size = (uint)Select(0).Length;
        var cut = new FrameWriter(MessageType.LocalCharacter).Var(1).Text("Aelys").Var(7).ToArray();
        capture.Pipeline.Feed("c", 1000, Select(1), Start);
        capture.Pipeline.Feed("c", 1000 + 2 * size, Select(3), Start);
        capture.Pipeline.Feed("c", 1000 + size, Select(2), Start);
        Assert.Equal([1, 2, 3], Selected(capture));
        Assert.Empty(capture.Losses);

        // The segment holding the end of a frame never arrives: after 3 s the stream gives the gap
        // up, drops the half frame and resumes at the next segment.
        var next = 1000 + 3 * size + (uint)cut.Length;
        capture.Pipeline.Feed("c", 1000 + 3 * size, cut[..4], Start.AddSeconds(1));
        capture.Pipeline.Feed("c", next, Select(4), Start.AddSeconds(1));
        Assert.Equal([1, 2, 3], Selected(capture));
        capture.Pipeline.Feed("c", next + size, Select(5), Start.AddSeconds(4.5));
        Assert.Equal([1, 2, 3, 4, 5], Selected(capture));
        Assert.Contains(capture.Losses, loss => loss.StartsWith("Perte TCP", StringComparison.Ordinal));
        Assert.DoesNotContain(capture.Metadata, m => m is LocalCharacterObserved);
    }

    [Fact]
    public void SceneTrackerMarksBoundariesOnlyForConfirmedEntries()
    {
        var capture = Replay(
            "0 map 1010",                               // first map: no boundary
            "1 map 1110 entry fp=a", "1.1 arrive",      // another map, confirmed by arrival
            "2 map 1110 entry fp=a", "2.1 arrive",      // the same entry packet again: ignored
            "3 map 600121 entry fp=b", "3.1 arrive",    // into a dungeon family
            "4 map 600125 entry fp=c", "4.1 arrive",    // within the family: scene without boundary
            "5 instance 42 crypt-thorns",               // first instance of the scene
            "6 map 600125 entry fp=d", "6.1 instance 43 crypt-thorns", // re-entry, new instance
            "7 map 1010 entry fp=e", "200 arrive");     // arrival too late to confirm

        Assert.Equal(
            [(1010, 320, false), (1110, 9014, true), (600121, 9014, true), (600125, 9014, false), (600125, 11922, false), (600125, 11922, true)],
            capture.Metadata.OfType<SceneChangedObserved>().Select(s => (s.MapId, s.SourceOpcode, s.IsConfirmedBoundary)));
    }

    [Fact]
    public void CatalogueLoadersRefuseBadFiles()
    {
        static MemoryStream Json(string text) => new(Encoding.UTF8.GetBytes(text));
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "null");
        try { Assert.Throws<InvalidDataException>(() => ProtocolCatalog.Load(path)); }
        finally { File.Delete(path); }
        // A soul threshold at the maximum level, a boss with two routes, a grade in the wrong case.
        Assert.Throws<InvalidDataException>(() => FamiliarCatalog.Load(Json(
            """{"SchemaVersion":1,"Region":"Global","Pets":[{"Id":1,"Name":"A","RequiredSouls":{"3":5},"MaxLevel":3,"NpcCodes":[]}]}""")));
        Assert.Throws<InvalidDataException>(() => WorldBossTravelCatalog.Load(Json(
            """{"SchemaVersion":1,"Region":"Global","Bosses":[{"BossId":1,"TeleportNumber":2,"TeleportName":"A","RegionName":"B"},{"BossId":1,"TeleportNumber":3,"TeleportName":"A","RegionName":"B"}]}""")));
        Assert.Throws<InvalidDataException>(() => WorldBossLootCatalog.Load(Json(
            """{"SchemaVersion":1,"Region":"Global","Bosses":[{"BossId":1,"RegionId":20,"Grade":"green"}]}""")));
        Assert.Throws<InvalidDataException>(() => FamiliarCatalog.Load(Json("{")));
    }
}
