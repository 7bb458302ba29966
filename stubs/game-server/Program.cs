// Stand-in for the game server, which cannot be had here. It reads a scripted session (see
// session.txt), encodes every line as frames of the decoder's own wire format, carries them server →
// client in one Ethernet/IPv4/TCP stream between loopback addresses, and writes a pcap file that
// `VaeMeter.exe --replay file.pcap` reads. Usage: game-server [session.txt] [out.pcap]
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using DpsMeter.Capture;
using DpsMeter.Capture.Protocol;
using PacketDotNet;
using SharpPcap;

var session = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "session.txt");
var output = args.Length > 1 ? args[1] : "session.pcap";
var packets = GameServer.SessionEncoder.Encode(File.ReadLines(session));
GameServer.SessionEncoder.WritePcap(output, packets);
Console.WriteLine($"{packets.Count} paquets écrits dans {Path.GetFullPath(output)}");

namespace GameServer
{
    public static class SessionEncoder
    {
        public static readonly IPAddress Server = IPAddress.Parse("127.0.0.2"), Client = IPAddress.Parse("127.0.0.1");
        public const ushort ServerPort = 7777, ClientPort = 50123;
        private const int SegmentBytes = 1400;

        /// <summary>
        /// One packet per segment: a SYN-ACK opens the stream, frames sent at the same second share
        /// segments of at most 1400 bytes (a frame may straddle two), and a FIN closes it.
        /// </summary>
        public static IReadOnlyList<RawCapture> Encode(IEnumerable<string> lines)
        {
            var start = new DateTimeOffset(2026, 5, 1, 18, 0, 0, TimeSpan.Zero);
            var frames = new List<(DateTimeOffset At, byte[] Frame)>();
            foreach (var line in lines)
            {
                var fields = line.Split('#')[0].Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                if (fields[0] == "start") { start = DateTimeOffset.Parse(fields[1], CultureInfo.InvariantCulture); continue; }
                var at = start.AddSeconds(double.Parse(fields[0], CultureInfo.InvariantCulture));
                frames.AddRange(Frames(fields[1], fields[2..], start).Select(frame => (at, frame)));
            }
            var ordered = frames.OrderBy(frame => frame.At).ToArray();
            var sequence = 0x10000000u;
            var first = ordered.Length > 0 ? ordered[0].At : start;
            List<RawCapture> packets = [Segment(first, sequence++, [], synchronize: true)];
            foreach (var burst in ordered.GroupBy(frame => frame.At))
            {
                var bytes = burst.SelectMany(frame => frame.Frame).ToArray();
                for (var offset = 0; offset < bytes.Length; offset += SegmentBytes)
                {
                    var payload = bytes[offset..Math.Min(bytes.Length, offset + SegmentBytes)];
                    packets.Add(Segment(burst.Key, sequence, payload));
                    sequence += (uint)payload.Length;
                }
            }
            packets.Add(Segment(ordered.Length > 0 ? ordered[^1].At : start, sequence, [], finished: true));
            return packets;
        }

        /// <summary>Classic pcap: magic, version 2.4, UTC, 65535-byte snapshots, Ethernet links.</summary>
        public static void WritePcap(string path, IEnumerable<RawCapture> packets)
        {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write(0xa1b2c3d4u); writer.Write((ushort)2); writer.Write((ushort)4);
            writer.Write(0); writer.Write(0); writer.Write(65535); writer.Write(1);
            foreach (var packet in packets)
            {
                writer.Write((uint)packet.Timeval.Seconds); writer.Write((uint)packet.Timeval.MicroSeconds);
                writer.Write(packet.Data.Length); writer.Write(packet.Data.Length); writer.Write(packet.Data);
            }
        }

        private static RawCapture Segment(DateTimeOffset at, uint sequence, byte[] payload, bool synchronize = false, bool finished = false)
        {
            var tcp = new TcpPacket(ServerPort, ClientPort)
            {
                SequenceNumber = sequence, AcknowledgmentNumber = 1, Acknowledgment = true, Synchronize = synchronize,
                Finished = finished, Push = payload.Length > 0, WindowSize = 65535, PayloadData = payload
            };
            var ip = new IPv4Packet(Server, Client) { PayloadPacket = tcp, TimeToLive = 64 };
            var ethernet = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-02"), PhysicalAddress.Parse("02-00-00-00-00-01"), EthernetType.IPv4) { PayloadPacket = ip };
            ip.UpdateCalculatedValues(); tcp.UpdateTcpChecksum(); ip.UpdateIPChecksum();
            return new RawCapture(LinkLayers.Ethernet, new PosixTimeval(at.UtcDateTime), ethernet.Bytes);
        }

        /// <summary>
        /// One session line after its time: a keyword, fixed fields, then optional flags
        /// (crit, back, …) and options (hp=current/maximum, x=hits, …); '_' in a name is a space.
        /// </summary>
        private static byte[][] Frames(string keyword, string[] a, DateTimeOffset start)
        {
            long N(int i) => long.Parse(a[i], CultureInfo.InvariantCulture);
            string Name(int i) => a[i].Replace('_', ' ');
            bool Has(string flag) => a.Contains(flag);
            string? Option(string key) => a.FirstOrDefault(field => field.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..];
            long Number(string key) => Option(key) is { } value ? long.Parse(value, CultureInfo.InvariantCulture) : 0;
            DateTimeOffset Time(string value) => value.StartsWith('+')
                ? start.AddSeconds(double.Parse(value, CultureInfo.InvariantCulture)) : DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
            FrameWriter Health(FrameWriter frame) => Option("hp")?.Split('/') is [var current, var maximum]
                ? frame.Bool(true).Var(long.Parse(current, CultureInfo.InvariantCulture)).Var(long.Parse(maximum, CultureInfo.InvariantCulture))
                : frame.Bool(false);
            FrameWriter Counted(FrameWriter frame, int skip, Func<FrameWriter, string[], FrameWriter> entry)
            {
                frame.Var(a.Length - skip);
                foreach (var field in a[skip..]) entry(frame, field.Split(':'));
                return frame;
            }
            FrameWriter Frame(MessageType type, params long[] values)
            {
                var frame = new FrameWriter(type);
                foreach (var value in values) frame.Var(value);
                return frame;
            }

            switch (keyword)
            {
                case "map": return [Frame(MessageType.MapEnter, N(0)).Bool(Has("entry")).Text(Option("fp") ?? "").ToArray()];
                case "mapinfo": return [Frame(MessageType.MapInfo, N(0)).Bool(false).Text("").ToArray()];
                case "arrive": return [Frame(MessageType.Arrival).ToArray()];
                case "instance": return [Frame(MessageType.InstanceEvent, N(0)).Text(a[1]).ToArray()];
                case "clock": return [Frame(MessageType.ServerClock, Time(a[0]).ToUnixTimeMilliseconds()).ToArray()];
                case "me": return [Frame(MessageType.LocalCharacter, N(0)).Text(Name(1)).Var(N(2)).ToArray()];
                case "player": return [Health(Frame(MessageType.EntityDiscovered, N(0), 0).Text(Name(1)).Text(Name(2)).Bool(true).Bool(Has("local"))).ToArray()];
                case "npc":
                    return [Health(Frame(MessageType.EntityDiscovered, N(0), N(1)).Text("").Text("").Bool(false).Bool(false)).ToArray(),
                        Frame(MessageType.NpcTemplate, N(0), N(1)).ToArray()];
                case "summon": return [Frame(MessageType.SummonMapped, N(0), N(1), N(2)).ToArray()];
                case "roster":
                    return [Counted(Frame(MessageType.GroupRoster, N(0)).Bool(a[1] == "raid").Bool(a[2] == "complete"), 3, (frame, m) =>
                        frame.Var(long.Parse(m[0])).Text(m[1].Replace('_', ' ')).Text(m[2]).Var(long.Parse(m[3])).Var(long.Parse(m[4]))).ToArray()];
                case "party": return [Counted(Frame(MessageType.PartySummary), 0, (frame, m) => frame.Text(m[0].Replace('_', ' ')).Text(m[1])).ToArray()];
                case "focus": return [Frame(MessageType.EntityFocus, N(0), N(1)).ToArray()];
                case "fight": return [Frame(MessageType.CombatStarted, N(0)).ToArray()];
                case "fightend": return [Frame(MessageType.CombatEnded, N(0)).ToArray()];
                case "hit":
                    return [Health(Frame(MessageType.Damage, N(0), N(1), N(2), N(3), Option("x") is null ? 1 : Number("x"))
                        .Bool(Has("crit")).Bool(Has("back")).Bool(Has("perfect")).Bool(Has("dot"))).ToArray()];
                case "heal": return [Frame(MessageType.Heal, N(0), N(1), N(2), N(3)).Bool(Has("crit")).Bool(Has("hot")).ToArray()];
                case "tick": return [Frame(MessageType.EffectTick, N(0), N(1), N(2), N(3)).Bool(!Has("direct")).ToArray()];
                case "absorb": return [Frame(MessageType.Absorb, N(0), N(1), N(2), N(3)).ToArray()];
                case "interrupt": return [Frame(MessageType.Interrupt, N(0), N(1), N(2)).ToArray()];
                case "cast": return [Frame(MessageType.SkillCast, N(0), N(1), N(2), a.Length > 3 ? N(3) : 0).ToArray()];
                case "buff": return [Frame(MessageType.BuffApplied, N(0), N(1), N(2), N(3), N(4)).ToArray()];
                case "unbuff": return [Frame(MessageType.BuffRemoved, N(0), N(1), N(2), N(3)).ToArray()];
                case "death": return [Frame(MessageType.Death, N(0), N(1)).ToArray()];
                case "hp": return [Frame(MessageType.HealthUpdated, N(0), N(1), N(2)).ToArray()];
                case "cooldown": return [Frame(MessageType.CooldownStarted, N(0), N(1), N(2)).ToArray()];
                case "battle": return [Frame(MessageType.BattleStateUpdated, N(0)).Bool(a[1] == "on").ToArray()];
                case "timer":
                    return [Frame(MessageType.ChildEventTimeNotify, N(0), N(1), Time(a[2]).ToUnixTimeSeconds())
                        .Bool(Has("spawned")).Bool(!Has("unscheduled")).Var(Number("slot")).ToArray()];
                case "abyss":
                    return [Frame(MessageType.AbyssPoints, N(0)).Bool(Has("initial"))
                        .Byte((byte)Number("gain")).Byte((byte)Number("loss")).Byte((byte)Number("other")).ToArray()];
                case "familiars":
                    // fam:level:souls per familiar; level 0 has no level row, as the game sends it.
                    var rows = a.Select(field => field.Split(':').Select(long.Parse).ToArray()).ToArray();
                    var collection = Frame(MessageType.FamiliarCollection, rows.Count(row => row[1] > 0));
                    foreach (var row in rows.Where(row => row[1] > 0)) collection.Var(row[0]).Var(row[1]);
                    collection.Var(rows.Length);
                    foreach (var row in rows) collection.Var(row[0]).Var(row[2]);
                    return [collection.ToArray()];
                case "souls" or "consume":
                    return [Counted(Frame(keyword == "souls" ? MessageType.FamiliarSoulNotification : MessageType.FamiliarSoulConsumption).Text(a[0] == "-" ? "" : a[0]),
                        1, (frame, s) => frame.Var(long.Parse(s[0])).Var(long.Parse(s[1]))).ToArray()];
                case "famlevel": return [Frame(MessageType.FamiliarLevel, N(0), N(1), N(2)).Text(a.Length > 3 ? a[3] : "").ToArray()];
                case "select": return [Frame(MessageType.SelectedTarget, N(0)).ToArray()];
                case "despawn": return [Frame(MessageType.ActorDespawn, N(0)).ToArray()];
                default: throw new FormatException($"Message inconnu dans la session : {keyword}");
            }
        }
    }
}
