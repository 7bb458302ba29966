using System.Buffers.Binary;
using System.Net;
using System.Runtime.InteropServices;
using DpsMeter.Capture;
using DpsMeter.Core.Engine;
using DpsMeter.Core.Models;
using GameServer;
using PacketDotNet;
using Xunit;

namespace DpsMeter.Tests;

public class CaptureServiceTests
{
    private static readonly GameTcpConnection Game = new(42, IPAddress.Parse("192.0.2.10"), 50123, IPAddress.Parse("198.51.100.7"), 7777);

    [Fact]
    public async Task ReplayOfTheStandInsCaptureReachesTheEngineWithTheScriptedTotals()
    {
        var path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pcap");
        SessionEncoder.WritePcap(path, SessionEncoder.Encode(File.ReadLines(Path.Combine(AppContext.BaseDirectory, "session.txt"))));
        List<CombatEvent> events = [];
        List<GameMetadata> metadata = [];
        List<string> losses = [];
        try
        {
            using var service = new NpcapCaptureService(events.Add, _ => { }, losses.Add, metadata.Add);
            await service.ReplayFileAsync(path, new CaptureOptions(ServerPort: SessionEncoder.ServerPort), default);
        }
        finally
        {
            File.Delete(path);
        }

        Assert.Empty(losses);
        Assert.Contains(metadata, m => m is LocalCharacterObserved { ActorId: 1, Name: "Aelys" });
        Assert.Contains(metadata, m => m is SceneChangedObserved { MapId: 20, IsConfirmedBoundary: true });
        Assert.Equal(12300, metadata.OfType<AbyssPointsObserved>().Last().Balance);

        var engine = new CombatEngine(idleTimeout: null, maximumStoredEvents: 200_000, startOnHealing: false);
        List<CombatSnapshot> fights = [];
        engine.CombatCompleted += fights.Add;
        foreach (var observation in events) engine.Ingest(observation);
        engine.Finish();
        var fight = Assert.Single(fights);
        Assert.Equal(("Défi : Veilleur des ronces", new DateTimeOffset(2026, 5, 1, 18, 0, 2, TimeSpan.Zero)), (fight.Title, fight.StartedAt));
        long Damage(int id) => fight.Participants.Single(p => p.Id == id).Damage;
        // Liriel's total holds her summon's 4000; the boss took every hit of the three players, Entité #4 and the summon.
        Assert.Equal((387000, 145000, 116000), (Damage(1), Damage(2), Damage(3)));
        var liriel = fight.Participants.Single(p => p.Id == 3);
        // The class each skill tells is the one she was discovered with.
        Assert.Equal((9500, "Clerc"), (liriel.Healing, liriel.ClassName));
        Assert.Equal(624000, fight.Participants.Single(p => p.Id == 900).DamageTaken);
    }

    [Fact]
    public async Task ReplayOfAMissingOrNonCaptureFileFailsWithItsMessage()
    {
        using var service = new NpcapCaptureService(_ => { }, _ => { }, _ => { }, _ => { });
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            service.ReplayFileAsync(Path.Combine(Path.GetTempPath(), "absent.pcap"), new CaptureOptions(), default));
        Assert.Equal("Fichier de capture introuvable : absent.pcap", missing.Message);

        var text = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pcap");
        File.WriteAllText(text, "pas une capture");
        try
        {
            var unreadable = await Assert.ThrowsAsync<InvalidDataException>(() => service.ReplayFileAsync(text, new CaptureOptions(), default));
            Assert.StartsWith("Fichier de capture illisible", unreadable.Message);
        }
        finally
        {
            File.Delete(text);
        }
    }

    [Fact]
    public void FilterKeepsTheServerPortAndTheGamesValidPortsInOrder()
    {
        Assert.Equal("tcp and (dst port 80 or dst port 443)", CaptureFilter.Build(new CaptureOptions(), [443, 0, 80, 80, 70000]));
        Assert.Equal("tcp and src port 7777 and dst port 0", CaptureFilter.Build(new CaptureOptions(ServerPort: 7777), []));
        Assert.Equal("tcp", CaptureFilter.Build(new CaptureOptions(ProcessPortsOnly: false), [50123]));
        Assert.Equal("tcp and not (port 80 or port 443)", CaptureFilter.BuildTransport(new CaptureOptions()));
        Assert.Equal("tcp and src port 7777", CaptureFilter.BuildTransport(new CaptureOptions(ServerPort: 7777)));
        Assert.Throws<ArgumentOutOfRangeException>(() => CaptureFilter.BuildTransport(new CaptureOptions(ServerPort: 65536)));
    }

    [Fact]
    public void TableReaderRetriesWithTheReportedSizeAndKeepsTheGamesConnections()
    {
        uint[] Row(uint state, GameTcpConnection c) =>
        [
            state, BitConverter.ToUInt32(c.LocalAddress.GetAddressBytes()), NetworkPort(c.LocalPort),
            BitConverter.ToUInt32(c.RemoteAddress.GetAddressBytes()), NetworkPort(c.RemotePort), (uint)c.ProcessId
        ];
        uint[] table = [3, .. Row(5, Game), .. Row(2, Game with { RemotePort = 0 }), .. Row(5, Game with { ProcessId = 7 })];
        var calls = 0;
        var connections = NativeTcpTableReader.Read((nint buffer, ref int size) =>
        {
            calls++;
            if (size < table.Length * 4)
            {
                size = table.Length * 4;
                return 122;
            }
            Marshal.Copy((int[])(object)table, 0, buffer, table.Length);
            return 0;
        }, new HashSet<int> { 42 });

        Assert.Equal(2, calls);
        Assert.Equal(new[] { Game }, connections);
    }

    [Fact]
    public void AdmissionKeepsOnlyWhatTheGamesConnectionsReceive()
    {
        var admission = new GameConnectionAdmission(() => [Game]);
        Assert.True(admission.Admit(LinkLayers.Raw, Inbound()));
        Assert.True(admission.Admit(LinkLayers.Raw, Inbound(), serverPort: 7777));
        Assert.False(admission.Admit(LinkLayers.Raw, Inbound(), serverPort: 7778));
        Assert.False(admission.Admit(LinkLayers.Raw, Tcp(Game.LocalAddress, Game.LocalPort, Game.RemoteAddress, Game.RemotePort)));
        Assert.False(admission.Admit(LinkLayers.Raw, Tcp(Game.RemoteAddress, 443, Game.LocalAddress, Game.LocalPort)));
        Assert.False(admission.Admit(LinkLayers.Raw, Tcp(IPAddress.Parse("203.0.113.9"), 7777, Game.LocalAddress, Game.LocalPort)));

        // A FIN ends the connection until the table lists it again; an unreadable table owns nothing.
        Assert.True(admission.Admit(LinkLayers.Raw, Inbound(flags: 0x11)));
        Assert.Equal(0, admission.ConnectionCount);
        Assert.False(new GameConnectionAdmission(() => throw new DllNotFoundException("iphlpapi.dll")).Admit(LinkLayers.Raw, Inbound()));
    }

    [Fact]
    public void AdmissionCachesARejectionButRereadsTheTableOnSyn()
    {
        var now = DateTimeOffset.UnixEpoch;
        var reads = 0;
        IReadOnlyList<GameTcpConnection> table = [];
        var admission = new GameConnectionAdmission(() => { reads++; return table; }, () => now);

        Assert.False(admission.Admit(LinkLayers.Raw, Inbound()));
        table = [Game];
        now += TimeSpan.FromMilliseconds(50);
        Assert.False(admission.Admit(LinkLayers.Raw, Inbound()));
        Assert.Equal(1, reads);
        Assert.True(admission.Admit(LinkLayers.Raw, Inbound(flags: 0x12)));
        Assert.Equal(2, reads);

        // Past the 100 ms rejection, a packet of a connection the snapshot lacks reads the table again.
        var other = Game with { LocalPort = 50124 };
        Assert.False(admission.Admit(LinkLayers.Raw, Inbound(other)));
        table = [Game, other];
        now += TimeSpan.FromMilliseconds(100);
        Assert.True(admission.Admit(LinkLayers.Raw, Inbound(other)));
        Assert.Equal(4, reads);
    }

    [Fact]
    public void EndpointsAreReadBehindEachLinkTypeAndVlanTags()
    {
        var ip = Inbound();
        byte[] Ethernet(params ushort[] tags) =>
            [.. new byte[12], .. tags.SelectMany(tag => new byte[] { (byte)(tag >> 8), (byte)tag, 0, 1 }), 0x08, 0x00, .. ip, 0, 0];
        byte[] linuxSll = [.. new byte[14], 0x08, 0x00, .. ip];
        byte[] linuxSll2 = [0x08, 0x00, .. new byte[18], .. ip];
        byte[] loopback = [2, 0, 0, 0, .. ip];
        var expected = new GamePacketEndpoints(Game.RemoteAddress, 7777, Game.LocalAddress, 50123, false, false);

        foreach (var (link, packet) in new[] { (LinkLayers.Ethernet, Ethernet()), (LinkLayers.Ethernet, Ethernet(0x88A8, 0x8100)),
                     (LinkLayers.LinuxSll, linuxSll), (LinkLayers.LinuxSll2, linuxSll2), (LinkLayers.Null, loopback), (LinkLayers.Raw, ip) })
        {
            Assert.True(GamePacketEndpoints.TryRead(link, packet, out var endpoints), link.ToString());
            Assert.Equal(expected, endpoints);
        }

        var fragment = Inbound();
        fragment[6] = 0x20;
        Assert.False(GamePacketEndpoints.TryRead(LinkLayers.Raw, fragment, out _));
        Assert.False(GamePacketEndpoints.TryRead(LinkLayers.Ethernet, Ethernet(0x8100, 0x8100, 0x8100, 0x8100, 0x8100), out _));
        Assert.False(GamePacketEndpoints.TryRead(LinkLayers.Ieee80211, Ethernet(), out _));
    }

    private static byte[] Inbound(GameTcpConnection? connection = null, byte flags = 0x18)
    {
        var c = connection ?? Game;
        return Tcp(c.RemoteAddress, c.RemotePort, c.LocalAddress, c.LocalPort, flags);
    }

    private static byte[] Tcp(IPAddress source, int sourcePort, IPAddress destination, int destinationPort, byte flags = 0x18)
    {
        var packet = new byte[40];
        packet[0] = 0x45;
        packet[3] = 40;
        packet[9] = 6;
        source.GetAddressBytes().CopyTo(packet, 12);
        destination.GetAddressBytes().CopyTo(packet, 16);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), (ushort)sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), (ushort)destinationPort);
        packet[32] = 0x50;
        packet[33] = flags;
        return packet;
    }

    private static uint NetworkPort(int port) => (uint)((port & 0xFF) << 8 | port >> 8);
}
