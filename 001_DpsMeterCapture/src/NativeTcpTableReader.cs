using System.Net.Sockets;

namespace DpsMeter.Capture;

public static class NativeTcpTableReader
{
    /// <summary>
    /// The size is passed by reference, so the callee can report a different buffer size.
    /// </summary>
    public delegate uint TableRead(nint buffer, ref int size);
}
