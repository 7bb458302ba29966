using System.Net;
using System.Net.Sockets;

namespace DpsMeter.Capture;

public sealed class GameConnectionAdmission
{
    private readonly record struct EndpointKey(IPAddress Local, int LocalPort, IPAddress Remote,
        int RemotePort);

    private static readonly TimeSpan OwnershipLifetime = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RejectionLifetime = TimeSpan.FromMilliseconds(100);
    private readonly Func<IReadOnlyList<GameTcpConnection>> readConnections;
    private readonly object gate = new();
    private readonly Func<DateTimeOffset> clock;
    private readonly HashSet<EndpointKey> owned = [];
    private readonly Dictionary<EndpointKey, DateTimeOffset> rejected = [];
    private DateTimeOffset refreshedAt;
    private bool hasSnapshot;

    public GameConnectionAdmission(Func<IReadOnlyList<GameTcpConnection>> readConnections,
        Func<DateTimeOffset>? clock = null)
    {
        this.readConnections = readConnections;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public int ConnectionCount
    {
        get
        {
            lock (gate)
            {
                return owned.Count;
            }
        }
    }

    public void Refresh()
    {
        lock (gate)
        {
            RefreshCore(clock());
        }
    }

    public bool Admit(PacketDotNet.LinkLayers linkType, ReadOnlySpan<byte> packet, int serverPort = 0)
    {
        if (!GamePacketEndpoints.TryRead(linkType, packet, out var endpoints) || endpoints.SourcePort is 80 or 443 ||
            endpoints.DestinationPort is 80 or 443 || (serverPort > 0 && endpoints.SourcePort != serverPort))
        {
            return false;
        }

        // The key is built from the receiver's side: a packet arriving at the game has the game's
        // local endpoint as its destination, matching how owned connections are stored.
        var key = new EndpointKey(endpoints.DestinationAddress, endpoints.DestinationPort, endpoints.SourceAddress,
            endpoints.SourcePort);
        lock (gate)
        {
            var now = clock();
            var refreshed = false;
            // Refreshes when there is no snapshot yet, when the clock went backwards, when the
            // snapshot is two seconds old, or on a SYN, since a new connection will not be in an
            // older snapshot.
            if (!hasSnapshot || now < refreshedAt || now - refreshedAt >= OwnershipLifetime || endpoints.Synchronize)
            {
                RefreshCore(now);
                refreshed = true;
            }

            if (!owned.Contains(key))
            {
                var opposite = new EndpointKey(endpoints.SourceAddress, endpoints.SourcePort,
                    endpoints.DestinationAddress, endpoints.DestinationPort);
                // Packets the game sends match the opposite key; they are refused so only inbound
                // traffic is admitted.
                if (owned.Contains(opposite))
                {
                    return false;
                }

                // A recent rejection suppresses a further refresh for 100 ms, so a burst of
                // foreign packets costs at most one table read per key in that window.
                if (!endpoints.Synchronize && rejected.TryGetValue(key, out var rejectedUntil) &&
                    now < rejectedUntil)
                {
                    return false;
                }

                // Avoids reading the table twice in one call when the snapshot was just rebuilt
                // above.
                if (!refreshed)
                {
                    RefreshCore(now);
                }

                if (!owned.Contains(key))
                {
                    // SYN packets are never cached as rejected, because the connection they open
                    // may appear in the next snapshot.
                    if (!endpoints.Synchronize)
                    {
                        // Bounds the rejection cache at 512 entries by dropping all of it rather
                        // than evicting by age.
                        if (rejected.Count >= 512)
                        {
                            rejected.Clear();
                        }

                        rejected[key] = now + RejectionLifetime;
                    }

                    return false;
                }
            }

            rejected.Remove(key);
            // A FIN or RST ends the connection, so its key is dropped until the next refresh lists
            // it again.
            if (endpoints.FinishedOrReset)
            {
                owned.Remove(key);
            }

            return true;
        }
    }

    /// <summary>
    /// Always replaces the snapshot, even on failure, so a failed read leaves no connections owned
    /// and refreshedAt still advances.
    /// </summary>
    private void RefreshCore(DateTimeOffset now)
    {
        owned.Clear();
        refreshedAt = now;
        hasSnapshot = true;
        try
        {
            // Caps the snapshot at 4096 connections.
            foreach (var connection in readConnections().Take(4096))
            {
                if (connection.ProcessId <= 0 || connection.LocalPort is <= 0 or > 65535 ||
                    connection.RemotePort is <= 0 or > 65535 or 80 or 443)
                {
                    continue;
                }

                owned.Add(new EndpointKey(connection.LocalAddress, connection.LocalPort, connection.RemoteAddress,
                    connection.RemotePort));
            }
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                              or InvalidOperationException or UnauthorizedAccessException
                                              or DllNotFoundException or EntryPointNotFoundException)
        {
            owned.Clear();
        }
    }
}
