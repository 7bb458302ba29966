/*
 * Builds a SHA-256 hex fingerprint of the current game session from the single IPv4 TCP connection
 * owned by the game client processes. GameProcesses maps each client process id to its start time.
 * ReadConnections takes the system TCP table, passing the native reader those ids. Create hashes
 * that connection's endpoints together with its process id and start time. Null is returned when
 * there is not exactly one suitable connection.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DpsMeter.Capture;

public static class GameSessionFingerprint
{
    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass,
        uint reserved);

    // The game's client process: only its connections are the game's.
    private const string GameProcessName = "aion.bin";
    /// <summary>
    /// Table class for every TCP row together with its owning process id.
    /// </summary>
    private const int TcpTableOwnerPidAll = 5;

    /// <summary>
    /// Null as well when the table cannot be read, as where iphlpapi is absent.
    /// </summary>
    public static string? Read()
    {
        // The one process map both selects connections and supplies start times, so the two steps
        // agree on which processes exist.
        var processes = GameProcesses();
        try
        {
            return Create(ReadConnections(processes), processes);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException
                                              or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    public static IReadOnlyList<GameTcpConnection> ReadConnections() => ReadConnections(GameProcesses());

    /// <summary>
    /// With no game process, iphlpapi is never called; otherwise the native call asks for the
    /// unsorted IPv4 table.
    /// </summary>
    private static IReadOnlyList<GameTcpConnection> ReadConnections(IReadOnlyDictionary<int, DateTimeOffset> processes) =>
        processes.Count == 0
            ? []
            : NativeTcpTableReader.Read((nint table, ref int size) => GetExtendedTcpTable(table, ref size, false,
                (int)AddressFamily.InterNetwork, TcpTableOwnerPidAll, 0), processes.Keys.ToHashSet());

    /// <summary>
    /// A start time the system refuses stays default: the process's connections still count, its
    /// fingerprint does not.
    /// </summary>
    private static Dictionary<int, DateTimeOffset> GameProcesses()
    {
        var starts = new Dictionary<int, DateTimeOffset>();
        foreach (var process in Process.GetProcessesByName(GameProcessName))
        {
            using (process)
            {
                try
                {
                    starts[process.Id] = process.StartTime;
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    // A default start time makes Create reject this process.
                    starts[process.Id] = default;
                }
            }
        }

        return starts;
    }

    public static string? Create(IReadOnlyList<GameTcpConnection> connections,
        IReadOnlyDictionary<int, DateTimeOffset> processStarts)
    {
        // With no connection, or several, the session is ambiguous, so no fingerprint is made.
        if (connections.Count != 1)
        {
            return null;
        }

        var connection = connections[0];
        // Requires a known start time, ports in 1..65535, a remote port other than 80 or 443, and
        // IPv4 endpoints that are neither loopback nor unspecified.
        if (connection.ProcessId <= 0 || !processStarts.TryGetValue(connection.ProcessId, out var processStart) ||
            processStart == default || connection.LocalPort is < 1 or > 65535 ||
            connection.RemotePort is < 1 or > 65535 or 80 or 443 ||
            connection.LocalAddress.AddressFamily != AddressFamily.InterNetwork ||
            connection.RemoteAddress.AddressFamily != AddressFamily.InterNetwork ||
            IPAddress.IsLoopback(connection.LocalAddress) || IPAddress.IsLoopback(connection.RemoteAddress) ||
            connection.LocalAddress.Equals(IPAddress.Any) || connection.RemoteAddress.Equals(IPAddress.Any))
        {
            return null;
        }

        var value = FormattableString.Invariant(
            $"game-session-v1|{connection.ProcessId}|{processStart.UtcTicks}|{connection.LocalAddress}|{connection.LocalPort}|{connection.RemoteAddress}|{connection.RemotePort}");
        // The 32-byte digest becomes 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
