/*
 * Runs scripted session lines through SessionEncoder and a real GamePacketPipeline, then feeds the
 * GameMetadata it emits to the states behind the overlays. Decode is the shared path: each encoded
 * packet goes through CapturedPacketDispatcher with default CaptureOptions, and the pipeline hands
 * each metadata item to metadata.Add.
 */
using DpsMeter.Capture;
using DpsMeter.Core.Models;
using DpsMeter.Core.State;
using DpsMeter.Desktop.Presentation;
using GameServer;
using Xunit;

namespace DpsMeter.Tests;

/// <summary>The logic under the next-boss, familiar and abyss overlays, fed by the decoded stand-in session.</summary>
public sealed class OverlayTests
{
    private static readonly DateTimeOffset Start = new(2026, 5, 1, 18, 0, 0, TimeSpan.Zero);

    private static List<GameMetadata> Decode(params string[] session)
    {
        List<GameMetadata> metadata = [];
        // The first callback ignores what it receives; only the metadata callback collects output.
        var pipeline = new GamePacketPipeline(_ => { }, ProtocolCatalog.LoadDefaultGlobal(), PacketProfile.Global, null, metadata.Add);
        foreach (var packet in SessionEncoder.Encode(session))
            CapturedPacketDispatcher.Dispatch(packet, new CaptureOptions(), pipeline);
        return metadata;
    }

    [Fact]
    public void Next_boss_shows_the_decoded_timers_of_the_decoded_zone()
    {
        var world = new GameWorldState();
        // Keeps only the map lines containing 1010, so the decoded zone is 1010 and the projection
        // shows that zone's boss alone.
        Decode(File.ReadLines(Path.Combine(AppContext.BaseDirectory, "session.txt")).Where(line => !line.Contains(" map ") || line.Contains(" 1010 ")).ToArray()).ForEach(world.Ingest);
        var snapshot = world.GetSnapshot();
        var travel = WorldBossTravelCatalog.LoadDefaultGlobal();
        var loot = WorldBossLootCatalog.LoadDefaultGlobal();
        // Now is 18:30 UTC against the 19:00 UTC start, which gives the 30:00 countdown asserted
        // below.
        var next = NextBossProjection.Create(snapshot.Timers, Start.AddMinutes(30), new AppSettings(), snapshot.CurrentMapId,
            id => travel.Lookup(id)!, id => loot.Lookup(id)!, TimeZoneInfo.Utc);

        var row = Assert.Single(next.Bosses);
        Assert.Equal(("Veilleur des ronces", "TP n°12 · Gué des ronces", "19:00", "30:00"), (row.Name, row.TravelText, next.StartsText, next.CountdownText));
    }

    [Fact]
    public void The_selected_familiar_and_the_abyss_points_follow_the_decoded_records()
    {
        var familiars = new FamiliarProgressState();
        var farm = new AbyssPointFarmState();
        foreach (var metadata in Decode("0 map 20", "1 abyss 12000 initial", "1 me 1 Aelys 7", "2 familiars 1013:2:30 1020:0:4",
            "3 npc 501 2600021", "3 select 501", "4 souls n-1 1013:5", "5 abyss 12300 gain=1"))
        {
            familiars.Ingest(metadata);
            farm.Ingest(metadata);
        }
        // The select line names target 501, whose npc line carries template 2600021; the catalog
        // maps that code to familiar 1013.
        var familiar = FamiliarCatalog.LoadDefaultGlobal().LookupByNpcCode(familiars.SelectedTemplateId!.Value)!;
        Assert.Equal((1013, 501), (familiar.Id, familiars.SelectedTargetId));
        // Level 2 comes from the collection line, and its 30 souls plus the 5 from notification
        // n-1 make 35.
        Assert.Equal(new FamiliarProgressSnapshot(2, 35, false), familiars.GetProgress(familiar.Id));
        Assert.Equal(25, familiar.RequiredSouls[2]);
        // The rise from 12000 to 12300 with gain=1 counts as 300 gained; the 300-per-hour
        // assertion implies 3600 s elapsed by this time.
        var points = farm.GetSnapshot(Start.AddSeconds(3601));
        Assert.Equal((12300L, 300L, true, false), (points.Balance, points.Gained, points.IsSynchronized, points.HasUnclassifiedChanges));
        Assert.Equal(300, points.PointsPerHour);
    }
}
