using System.Text;

namespace DpsMeter.Capture.Protocol;

/// <summary>
/// Writes one frame field by field in the order GameProtocolDecoder reads it: the mirror of
/// FrameHeader and WireReader (varints, booleans packed eight to a byte, counted UTF-8 text).
/// </summary>
public sealed class FrameWriter
{
    private readonly List<byte> body = [];
    private int booleanAt, booleanIndex = 8;

    public FrameWriter(MessageType type) { body.Add((byte)type); body.Add((byte)((ushort)type >> 8)); }

    public FrameWriter Var(long value) { Var(body, (ulong)value); return this; }
    public FrameWriter Byte(byte value) { body.Add(value); return this; }
    public FrameWriter Text(string value) { var bytes = Encoding.UTF8.GetBytes(value); Var(bytes.Length); body.AddRange(bytes); return this; }

    public FrameWriter Bool(bool value)
    {
        // Like WireReader.Bool, a new byte is opened only once all eight bits of the last one are used.
        if (booleanIndex == 8) { booleanAt = body.Count; body.Add(0); booleanIndex = 0; }
        if (value) body[booleanAt] |= (byte)(1 << booleanIndex);
        booleanIndex++;
        return this;
    }

    /// <summary>
    /// The header value is the body length plus 4, so FrameHeader reads back header + body bytes.
    /// </summary>
    public byte[] ToArray()
    {
        var frame = new List<byte>(body.Count + 3);
        Var(frame, (ulong)body.Count + 4);
        frame.AddRange(body);
        return [.. frame];
    }

    private static void Var(List<byte> bytes, ulong value)
    {
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
    }
}
