namespace DpsMeter.Capture;

using DpsMeter.Core.Models;

// Turns map, arrival and instance-event packets into scene changes.
internal sealed class GameSceneTracker
{
    private static readonly TimeSpan ConfirmationWindow = TimeSpan.FromMinutes(2);
    private IProtocolCatalog catalog;
    private readonly HashSet<string> consumedEntries = [];
    private readonly Queue<string> consumedOrder = [];

    private int currentMap;
    private long? instance;
    private string? contentKey;
    private Candidate? candidate;
    public GameSceneTracker(IProtocolCatalog catalog) { this.catalog = catalog; }

    public long Revision { get; private set; }

    private sealed record Candidate(int MapId, DateTimeOffset At, bool PhysicalEntry, bool Initial, string? Fingerprint);

    public SceneChangedObserved? ObserveMap(int map, int opcode, DateTimeOffset at, bool physicalEntry = false, string? fingerprint = null)
    {
        // A fingerprint already consumed or already pending is ignored, so a repeated entry packet
        // cannot produce a second boundary.
        if (catalog.Map(map) is null || fingerprint is not null && (consumedEntries.Contains(fingerprint) || candidate?.Fingerprint == fingerprint)) return null;
        // The first map seen sets the current map without a boundary; a physical entry is kept as
        // the initial candidate so a later arrival can still mark one.
        if (currentMap == 0) { currentMap = map; candidate = physicalEntry ? new Candidate(map, at, true, true, fingerprint) : null; return Observation(at, opcode, false); }
        // Repeats of the current map clear a pending candidate, except opcodes 320 or 576 that
        // confirm a pending physical entry to this same map.
        if (map == currentMap && !physicalEntry) { if (!(opcode is (int)MessageType.MapEnter or (int)MessageType.MapInfo && candidate is { PhysicalEntry: true, MapId: var expected } && expected == map)) candidate = null; return null; }
        candidate = new Candidate(map, at, physicalEntry, false, fingerprint);
        return null;
    }

    public SceneChangedObserved? ObserveArrival(DateTimeOffset at)
    {
        var entry = candidate; candidate = null;
        // The candidate is cleared even when stale, so an arrival confirms at most one entry.
        if (entry is null || !Recent(entry, at)) return null;
        Consume(entry);
        var scene = entry.MapId != currentMap;
        var sameFamily = SameDungeonFamily(currentMap, entry.MapId);
        var challenge = entry.PhysicalEntry && catalog.Map(entry.MapId)?.Dungeon == "BossChallenge";
        // A change to a map outside the current dungeon family is always a boundary; staying on
        // the same map is one only for a physical entry that was initial or into a BossChallenge
        // dungeon.
        var boundary = scene ? !sameFamily : entry.PhysicalEntry && (entry.Initial | challenge);
        if (scene)
        {
            currentMap = entry.MapId;
            if (!sameFamily)
            {
                instance = null;
                contentKey = null;
            }
        }
        return !scene && !boundary ? null : Observation(at, (int)MessageType.Arrival, boundary);
    }

    public SceneChangedObserved? ObserveEvent(uint eventId, string key, DateTimeOffset at)
    {
        var entry = candidate is not null && Recent(candidate, at) ? candidate : null;
        var owner = entry is not null && Matches(entry.MapId, key) ? entry.MapId : currentMap;
        if (eventId == 0 || !Matches(owner, key)) return null;
        // Moving to the event's map is a boundary unless it stays within the dungeon family with
        // the same or no known instance.
        if (owner != currentMap) { var boundary = !SameDungeonFamily(currentMap, owner) || instance is > 0 && instance != eventId; if (entry is not null) Consume(entry); currentMap = owner; instance = eventId; contentKey = key; candidate = null; return Observation(at, (int)MessageType.InstanceEvent, boundary); }
        if (instance == eventId) return null;
        // Once an instance is known, a different event id replaces it only when a recent physical
        // entry to the current map is pending.
        if (instance is > 0 && (entry is not { PhysicalEntry: true } || entry.MapId != currentMap)) return null;
        var physicalFirst = instance is > 0; instance = eventId; contentKey = key; if (physicalFirst) { Consume(entry!); candidate = null; }
        return Observation(at, (int)MessageType.InstanceEvent, physicalFirst);
    }

    private bool Matches(int map, string key) => key.Length > 0 && catalog.Map(map) is { Event: { Length: > 0 } expected } && string.Equals(expected, key, StringComparison.Ordinal);

    private static bool Recent(Candidate entry, DateTimeOffset at) => at >= entry.At && at - entry.At <= ConfirmationWindow;

    /// <summary>
    /// Same family means both ids lie in 600000–699999, share all digits but the last, and are
    /// typed Dungeon; for example 600121 and 600125.
    /// </summary>
    private bool SameDungeonFamily(int first, int second)
        => first is >= 600000 and < 700000 && second is >= 600000 and < 700000 && first / 10 == second / 10 && catalog.Map(first)?.Type == "Dungeon" && catalog.Map(second)?.Type == "Dungeon";

    private SceneChangedObserved Observation(DateTimeOffset at, int opcode, bool boundary)
    {
        // Revision changes on every boundary and on Reset.
        if (boundary) Revision++;
        return new SceneChangedObserved(at, currentMap, instance, opcode, boundary, contentKey);
    }

    private void Consume(Candidate entry)
    {
        var fingerprint = entry.Fingerprint;
        if (fingerprint is null || !consumedEntries.Add(fingerprint)) return;
        consumedOrder.Enqueue(fingerprint);
        // Only the latest 64 fingerprints are remembered; the oldest is forgotten first.
        if (consumedOrder.Count > 64) consumedEntries.Remove(consumedOrder.Dequeue());
    }

    public void Reset() { currentMap = 0; instance = null; contentKey = null; candidate = null; consumedEntries.Clear(); consumedOrder.Clear(); Revision++; }
}

internal ref struct WireReader
{
    private readonly ReadOnlySpan<byte> data;
    private int offset;
    private int booleanIndex;
    private byte booleanBits;
    public WireReader(ReadOnlySpan<byte> data) { this.data = data; booleanIndex = 8; }
    public bool Invalid { readonly get; private set; }
    public int Remaining => data.Length - offset;
    public int Position => offset;
    public bool Complete => !Invalid && Remaining == 0;
    public void Reject() => Invalid = true;
    public ReadOnlySpan<byte> Take(int size) { if (Invalid || size < 0 || size > Remaining) { Invalid = true; return default; } var slice = data.Slice(offset, size); offset += size; return slice; }
    public void Skip(int size) => Take(size);
    public byte Byte() { var b = Take(1); return b.IsEmpty ? (byte)0 : b[0]; }
    public ushort U16() { var b = Take(2); return b.IsEmpty ? (ushort)0 : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(b); }
    public uint U32() { var b = Take(4); return b.IsEmpty ? 0 : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(b); }
    public long I64() { var b = Take(8); return b.IsEmpty ? 0 : System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(b); }
    public ulong Var(int bits = 32)
    {
        ulong value = 0;
        for (var shift = 0; shift < bits; shift += 7)
        {
            var b = Byte(); if (Invalid) return 0;
            // On the last group, payload bits that do not fit in the requested width end the loop,
            // and the value is rejected as out of range.
            if (bits - shift < 7 && (ulong)(b & 0x7f) >= (1UL << (bits - shift))) break;
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) return value;
        }
        // Reached on overflow or when no terminating byte appears within the width.
        Reject(); return 0;
    }
    public uint V32() => (uint)Var(32);
    public long V64() { var value = Var(64); if (value > long.MaxValue) Reject(); return Invalid ? 0 : (long)value; }
    public int Id() { var value = V32(); if (value > int.MaxValue) Reject(); return Invalid ? 0 : (int)value; }
    /// <summary>
    /// Each counted element needs at least minimumBytes, so a count larger than the remaining data
    /// can fit is rejected before any allocation.
    /// </summary>
    public int Count(int minimumBytes = 1) { var value = Id(); if (value > Remaining / minimumBytes) Reject(); return Invalid ? 0 : value; }
    public string Text(int maximum = 512)
    {
        var length = Count(); if (length > maximum) { Reject(); return ""; }
        try { return new System.Text.UTF8Encoding(false, true).GetString(Take(length)).TrimEnd('\0'); }
        catch (System.Text.DecoderFallbackException) { Reject(); return ""; }
    }
    public bool Bool()
    {
        // Booleans are packed eight to a byte, low bit first; a new byte is read only after all
        // eight bits are used.
        if (booleanIndex == 8) { booleanBits = Byte(); booleanIndex = 0; }
        return (booleanBits & (1 << booleanIndex++)) != 0;
    }
}

internal static class FrameHeader
{
    public static bool Read(ReadOnlySpan<byte> bytes, out int length, out int headerBytes)
    {
        length = headerBytes = 0;
        var reader = new WireReader(bytes); var value = reader.V32();
        if (reader.Invalid || value > int.MaxValue) return false;
        headerBytes = reader.Position;
        // Example: a prefix value of 100 read from a 1-byte header gives 100 + 1 - 4 = 97 total
        // bytes, header included.
        var total = value + headerBytes - 4;
        // A frame must hold at least two bytes past its header and never exceed 65535 bytes in
        // all; anything else is treated as misaligned.
        if (total < headerBytes + 2 || total > 65535) return false;
        length = (int)total; return true;
    }
}

// Keeps sole ownership of TCP decoding. A truncated or non-IP capture must not terminate the process.
public static class CapturedPacketDispatcher
{
    public static void Dispatch(SharpPcap.RawCapture raw, CaptureOptions options, GamePacketPipeline pipeline, Action<string>? onDataLoss = null)
    {
        PacketDotNet.TcpPacket? tcp;
        PacketDotNet.IPPacket? ip;
        try
        {
            var packet = PacketDotNet.Packet.ParsePacket(raw.LinkLayerType, raw.Data);
            tcp = packet.Extract<PacketDotNet.TcpPacket>();
            ip = packet.Extract<PacketDotNet.IPPacket>();
            _ = tcp?.PayloadData; // PayloadData slices the buffer; a short frame throws here, not at Extract.
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
        {
            onDataLoss?.Invoke("Paquet réseau tronqué ou lien non pris en charge ; paquet ignoré.");
            return;
        }
        if (tcp is null || ip is null || options.ServerPort > 0 && tcp.SourcePort != options.ServerPort) return;
        var id = $"{ip.SourceAddress}:{tcp.SourcePort}>{ip.DestinationAddress}:{tcp.DestinationPort}";
        // A new connection discards any partial stream buffered under the same endpoint pair.
        if (tcp.Synchronize) pipeline.Reset(id);
        // After a SYN the payload begins one past the sequence number, since SYN uses one sequence
        // number.
        if (tcp.PayloadData.Length > 0) pipeline.Feed(id, tcp.SequenceNumber + (ushort)(tcp.Synchronize ? 1 : 0), tcp.PayloadData, new DateTimeOffset(raw.Timeval.Date.ToUniversalTime()));
        if (tcp.Finished || tcp.Reset) pipeline.Reset(id);
    }
}

internal sealed class GameFrameBuffer
{
    private Action<byte[], DateTimeOffset> onFrame;
    private Action<string>? onLoss;
    private readonly System.Collections.Generic.List<byte> bytes = [];
    private readonly System.Collections.Generic.Queue<(int End, DateTimeOffset At)> times = [];
    private int consumed;
    private DateTimeOffset? stalledAt;
    public GameFrameBuffer(Action<byte[], DateTimeOffset> onFrame, Action<string>? onLoss) { this.onFrame = onFrame; this.onLoss = onLoss; }

    public bool HasPendingBytes => bytes.Count > consumed;
    public void Reset() { bytes.Clear(); times.Clear(); consumed = 0; stalledAt = null; }

    public void Feed(byte[] chunk, DateTimeOffset timestamp)
    {
        const int maximumBufferedBytes = 2097152;
        // The limit covers only unconsumed bytes; going over it drops all buffered data rather
        // than growing without bound.
        if ((bytes.Count - consumed) + chunk.Length > maximumBufferedBytes) { Reset(); onLoss?.Invoke($"Tampon réseau dépassé ({maximumBufferedBytes / 1048576} Mio) ; données ignorées."); return; }
        bytes.AddRange(chunk);
        times.Enqueue((bytes.Count, timestamp));
        var lost = false;
        while (consumed < bytes.Count)
        {
            var remaining = bytes.Count - consumed;
            var headerBytes = bytes.GetRange(consumed, Math.Min(5, remaining)).ToArray();
            if (!FrameHeader.Read(headerBytes, out var length, out var headerLength))
            {
                // Up to four bytes that all carry the continuation bit may be the start of a
                // header still being received, so wait for more data instead of discarding them.
                if (remaining < 5 && headerBytes.All(b => (b & 0x80) != 0)) break;
                // Skipping one byte at a time resynchronises on the next offset that decodes as a
                // valid header.
                consumed++; lost = true; continue;
            }
            if (length > remaining)
            {
                stalledAt ??= timestamp;
                // A partial frame is held for up to 500 ms of capture time; after that it is
                // assumed misaligned and one byte is dropped.
                if (timestamp - stalledAt < TimeSpan.FromMilliseconds(500)) break;
                consumed++; lost = true; stalledAt = null; continue;
            }
            while (times.Count > 0 && times.Peek().End <= consumed) times.Dequeue();
            var frameTime = times.Count > 0 ? times.Peek().At : timestamp;
            onFrame(bytes.GetRange(consumed, length).ToArray(), frameTime);
            consumed += length;
            stalledAt = null;
        }
        if (lost) onLoss?.Invoke("Alignement des trames perdu ; octets ignorés.");
        // Compaction runs only past 64 KiB consumed, so the buffer is not shifted after every
        // frame; chunk end offsets are rebased by the removed count to keep frame timestamps
        // right.
        if (consumed == bytes.Count) Reset(); else if (consumed > 65536) { var removed = consumed; bytes.RemoveRange(0, removed); consumed = 0; var retained = times.Where(t => t.End > removed).Select(t => (t.End - removed, t.At)).ToArray(); times.Clear(); foreach (var time in retained) times.Enqueue(time); }
    }
}
