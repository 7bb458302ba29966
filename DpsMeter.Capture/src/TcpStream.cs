/*
 * Rebuilds one direction of a TCP byte stream from segments that may be out of order, duplicated
 * or overlapping, and passes the in-order bytes to onBytes. Feed stores each segment under its
 * sequence number, then keeps delivering whichever buffered segment covers the expected sequence,
 * trimming bytes already sent. Prune then drops segments that are fully behind. If a gap lasts
 * past the count, size or time limits, it reports loss, calls onReset and jumps to the nearest
 * buffered segment.
 */
namespace DpsMeter.Capture;

internal sealed class TcpStream
{
    private readonly Action<byte[], DateTimeOffset> onBytes;
    private readonly Action onReset;
    private readonly Action<string>? onLoss;
    private readonly Dictionary<uint, (byte[] Bytes, DateTimeOffset At)> waiting = new();
    /// <summary>
    /// This stays null until the first non-empty segment, whose sequence becomes the stream start.
    /// </summary>
    private uint? next;
    private DateTimeOffset progressedAt;
    private long waitingBytes;

    public TcpStream(Action<byte[], DateTimeOffset> onBytes, Action onReset, Action<string>? onLoss = null)
    {
        this.onBytes = onBytes;
        this.onReset = onReset;
        this.onLoss = onLoss;
    }

    public bool HasPendingBytes => waitingBytes > 0;

    public void Feed(uint sequence, byte[] bytes, DateTimeOffset at)
    {
        if (bytes.Length == 0)
            return;
        if (next is null)
        {
            next = sequence;
            progressedAt = at;
        }
        // For a repeated sequence number, only the longer payload is kept.
        if (!waiting.TryGetValue(sequence, out var current) || current.Bytes.Length < bytes.Length)
        {
            if (current.Bytes is not null)
                waitingBytes -= current.Bytes.Length;
            waiting[sequence] = (bytes, at);
            waitingBytes += bytes.Length;
        }

        while (waiting.Count > 0)
        {
            var expected = next!.Value;
            uint? covering = null;
            var overlap = int.MaxValue;
            foreach (var item in waiting)
            {
                // The unchecked cast handles sequence wraparound: a key of 0xFFFFFFF0 against an
                // expected value of 0x10 gives a delta of -32.
                var delta = unchecked((int)(item.Key - expected));
                // The chosen segment starts at or before the expected sequence, still reaches past
                // it, and has the smallest overlap. For example, key 100 with length 50 and
                // expected 120 gives delta -20 and overlap 20.
                if (delta <= 0 && delta + item.Value.Bytes.Length > 0 && -delta < overlap)
                {
                    covering = item.Key;
                    overlap = -delta;
                }
            }

            if (covering is not null)
            {
                var item = waiting[covering.Value];
                waiting.Remove(covering.Value);
                waitingBytes -= item.Bytes.Length;
                var chosen = item.Bytes[overlap..];
                next = expected + (uint)chosen.Length;
                progressedAt = at;
                onBytes(chosen, item.At);
                Prune();
                continue;
            }

            Prune();
            // Timing uses packet timestamps, not wall-clock time.
            if (waiting.Count > 0 && (waiting.Count >= 4096 || waitingBytes > 8L * 1024 * 1024 ||
                                      at - progressedAt >= TimeSpan.FromSeconds(3)))
            {
                // The wrapped distance picks the buffered segment nearest ahead of the gap.
                var earliest = waiting.Keys.MinBy(key => unchecked(key - expected));
                onLoss?.Invoke($"Perte TCP : {unchecked(earliest - expected)} octets manquants ; resynchronisation.");
                onReset();
                next = earliest;
                progressedAt = at;
                continue;
            }

            break;
        }
    }

    private void Prune()
    {
        foreach (var key in waiting.Keys.ToArray())
        {
            var item = waiting[key];
            var delta = unchecked((int)(key - next!.Value));
            // This removes segments that end at or before the next expected sequence.
            if (delta <= 0 && delta + item.Bytes.Length <= 0)
            {
                waiting.Remove(key);
                waitingBytes -= item.Bytes.Length;
            }
        }
    }
}
