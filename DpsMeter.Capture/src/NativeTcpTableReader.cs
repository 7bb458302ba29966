using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DpsMeter.Capture;

public static class NativeTcpTableReader
{
    /// <summary>
    /// The size is passed by reference, so the callee can report a different buffer size.
    /// </summary>
    public delegate uint TableRead(nint buffer, ref int size);

    /// <summary>
    /// Reads an IPv4 MIB_TCPTABLE_OWNER_PID and keeps the rows of the given processes; a listener
    /// (state 2) is no connection.
    /// </summary>
    public static IReadOnlyList<GameTcpConnection> Read(TableRead read, IReadOnlySet<int> processIds)
    {
        var size = 0;
        // The table may grow between the size query and the read: ERROR_INSUFFICIENT_BUFFER (122)
        // reports the new size, and the read is tried again with it.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            try
            {
                var result = read(buffer, ref size);
                if (result == 122)
                    continue;
                if (result != 0)
                    throw new Win32Exception((int)result);
                var connections = new List<GameTcpConnection>();
                for (int index = 0, count = Marshal.ReadInt32(buffer); index < count; index++)
                {
                    // A row is six DWORDs: state, local address, local port, remote address,
                    // remote port, owning process; addresses and ports in network order.
                    var row = buffer + 4 + index * 24;
                    var processId = Marshal.ReadInt32(row, 20);
                    if (Marshal.ReadInt32(row) == 2 || !processIds.Contains(processId))
                        continue;
                    connections.Add(new GameTcpConnection(processId, new IPAddress((uint)Marshal.ReadInt32(row, 4)),
                        Port(row, 8), new IPAddress((uint)Marshal.ReadInt32(row, 12)), Port(row, 16)));
                }
                return connections;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        throw new InvalidOperationException("La table des connexions TCP change trop vite pour être lue.");
    }

    private static int Port(nint row, int offset) => Marshal.ReadByte(row, offset) << 8 | Marshal.ReadByte(row, offset + 1);
}
