using System.Threading.Channels;
using DpsMeter.Core;
using DpsMeter.Core.Models;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using Status = DpsMeter.Core.CaptureStatus;

namespace DpsMeter.Capture;

/// <summary>
/// Selects the packet layout for a game region.
/// </summary>
public enum PacketProfile
{
    KoreaTaiwan,
    Global
}

/// <summary>
/// Passive capture of the game's traffic through Npcap, and replay of capture files; both go
/// through CapturedPacketDispatcher into a new GamePacketPipeline for each run.
/// </summary>
public sealed class NpcapCaptureService : IDisposable
{
    // Packets wait here between the capture threads and the one decoding thread; past this count
    // the newest are dropped and reported as data loss.
    private const int QueueCapacity = 65_536;
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(1);
    private static readonly Lazy<ProtocolCatalog> catalog = new(ProtocolCatalog.LoadDefaultGlobal);
    private readonly Action<CombatEvent> onEvent;
    private readonly Action<string> onStatus;
    private readonly Action<string> onDataLoss;
    private readonly Action<GameMetadata> onMetadata;
    private readonly object gate = new();
    private CancellationTokenSource? run;
    private Status status;
    private int connectionCount;

    public NpcapCaptureService(Action<CombatEvent> onEvent, Action<string> onStatus, Action<string> onDataLoss,
        Action<GameMetadata> onMetadata)
    {
        this.onEvent = onEvent;
        this.onStatus = onStatus;
        this.onDataLoss = onDataLoss;
        this.onMetadata = onMetadata;
    }

    public static IReadOnlyList<CaptureAdapter> ListAdapters() => CaptureDeviceList.New().Where(Usable)
        .Select(device => new CaptureAdapter(device.Name, string.IsNullOrWhiteSpace(device.Description) ? device.Name : device.Description))
        .ToArray();

    /// <summary>
    /// Returns once the adapters capture; the run lasts until Stop or the token is cancelled.
    /// </summary>
    public async Task StartAsync(CaptureOptions options, CancellationToken cancellationToken)
    {
        options.Validate();
        var token = Begin(cancellationToken);
        IReadOnlyList<GameTcpConnection> connections = [];
        var admission = new GameConnectionAdmission(() => connections = GameSessionFingerprint.ReadConnections());
        var packets = Channel.CreateBounded<RawCapture>(new BoundedChannelOptions(QueueCapacity) { SingleReader = true });
        var pipeline = NewPipeline(options);
        long dropped = 0;
        var ports = Array.Empty<int>();
        var devices = await Task.Run(() =>
        {
            admission.Refresh();
            ports = Ports(connections);
            return Open(options.AdapterName, Filter(options, ports), (_, capture) =>
            {
                if (!packets.Writer.TryWrite(capture.GetPacket()))
                    Interlocked.Increment(ref dropped);
            });
        }, token);
        // Closing stops the capture threads; a Stop during the opening closes them here at once.
        token.Register(() => devices.ForEach(device => device.Close()));
        foreach (var device in devices)
            device.OnCaptureStopped += (_, stopped) =>
            {
                if (stopped == CaptureStoppedEventStatus.ErrorWhileCapturing && !token.IsCancellationRequested)
                    onStatus($"Capture interrompue sur {device.Description ?? device.Name} : {device.LastError}");
            };
        Report(admission.ConnectionCount, token);
        _ = Task.Run(() => Guard(async () =>
        {
            await foreach (var raw in packets.Reader.ReadAllAsync(token))
                // With process ports only, admission keeps what the game's own connections receive.
                if (!options.ProcessPortsOnly || admission.Admit(raw.LinkLayerType, raw.Data, options.ServerPort))
                    CapturedPacketDispatcher.Dispatch(raw, options, pipeline, onDataLoss);
        }, token));
        _ = Task.Run(() => Guard(async () =>
        {
            using var timer = new PeriodicTimer(MonitorInterval);
            long reported = 0;
            while (await timer.WaitForNextTickAsync(token))
            {
                admission.Refresh();
                // The filter follows the game's ports, so a new connection of the game is seen.
                if (Ports(connections) is var current && !current.SequenceEqual(ports))
                {
                    ports = current;
                    var filter = Filter(options, ports);
                    devices.ForEach(device => device.Filter = filter);
                }
                Report(admission.ConnectionCount, token);
                var lost = Interlocked.Read(ref dropped) + devices.Sum(device => device.Statistics is { } counts
                    ? (long)counts.DroppedPackets + counts.InterfaceDroppedPackets : 0);
                if (lost > reported)
                    onDataLoss($"{lost - reported} paquets perdus par la capture ; données incomplètes.");
                reported = lost;
            }
        }, token));
    }

    /// <summary>
    /// Reads a pcap, pcapng or cap file to its end through the live capture's dispatcher.
    /// </summary>
    public async Task ReplayFileAsync(string path, CaptureOptions options, CancellationToken cancellationToken)
    {
        options.Validate();
        if (!File.Exists(path))
            throw new FileNotFoundException($"Fichier de capture introuvable : {Path.GetFileName(path)}", path);
        var token = Begin(cancellationToken);
        await Task.Run(() =>
        {
            using var device = new CaptureFileReaderDevice(path);
            try
            {
                device.Open();
            }
            catch (PcapException exception)
            {
                throw new InvalidDataException($"Fichier de capture illisible (pcap, pcapng ou cap attendu) : {Path.GetFileName(path)}", exception);
            }
            device.Filter = CaptureFilter.BuildTransport(options);
            var pipeline = NewPipeline(options);
            GetPacketStatus read;
            while ((read = device.GetNextPacket(out var packet)) == GetPacketStatus.PacketRead)
            {
                token.ThrowIfCancellationRequested();
                CapturedPacketDispatcher.Dispatch(packet.GetPacket(), options, pipeline, onDataLoss);
            }
            // A file cut while it was written ends in an error; what came before it is kept.
            if (read == GetPacketStatus.Error)
                onDataLoss("Fin du fichier de capture illisible ; suite ignorée.");
        }, token);
    }

    public void Stop()
    {
        CancellationTokenSource? current;
        lock (gate)
        {
            (current, run, status) = (run, null, Status.Stopped);
        }
        current?.Cancel();
        current?.Dispose();
    }

    public void Dispose() => Stop();

    private CancellationToken Begin(CancellationToken cancellationToken)
    {
        Stop();
        var current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (gate)
        {
            run = current;
        }
        return current.Token;
    }

    private GamePacketPipeline NewPipeline(CaptureOptions options) =>
        new(onEvent, catalog.Value, options.Profile, onDataLoss, onMetadata);

    /// <summary>
    /// Each change of state or of the game's connection count is reported once.
    /// </summary>
    private void Report(int connections, CancellationToken token)
    {
        var next = connections == 0 ? Status.WaitingForGame : Status.Capturing;
        lock (gate)
        {
            if (token.IsCancellationRequested || (status, connectionCount) == (next, connections))
                return;
            (status, connectionCount) = (next, connections);
        }
        onStatus(next == Status.WaitingForGame
            ? "Capture active · en attente du processus du jeu"
            : $"Capture active · {connections} connexion{(connections > 1 ? "s" : "")} du jeu");
    }

    /// <summary>
    /// A failure of the decoding or monitoring loop is shown; after a stop it is expected.
    /// </summary>
    private async Task Guard(Func<Task> loop, CancellationToken token)
    {
        try
        {
            await loop();
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            onStatus("Capture interrompue : " + CaptureStartupError.Describe(exception));
        }
    }

    private static int[] Ports(IReadOnlyList<GameTcpConnection> connections) =>
        connections.Select(connection => connection.LocalPort).Distinct().Order().ToArray();

    // Until the game holds a connection only web traffic is left out; admission then picks the
    // game's packets.
    private static string Filter(CaptureOptions options, int[] ports) =>
        ports.Length == 0 ? CaptureFilter.BuildTransport(options) : CaptureFilter.Build(options, ports);

    // The game's traffic is IPv4 (GamePacketEndpoints), or on the loopback.
    private static bool Usable(ILiveDevice device) => device is LibPcapLiveDevice live &&
        (live.Loopback || live.Addresses.Any(address => address.Addr?.ipAddress?.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));

    /// <summary>
    /// Opens the named adapter, or each usable one; in automatic choice one that fails is skipped.
    /// </summary>
    private static List<ILiveDevice> Open(string? adapterName, string filter, PacketArrivalEventHandler arrival)
    {
        var opened = new List<ILiveDevice>();
        Exception? failure = null;
        foreach (var device in CaptureDeviceList.New().Where(device => adapterName is null ? Usable(device) : device.Name == adapterName))
        {
            try
            {
                // Not promiscuous: the game's traffic is this machine's own.
                device.Open(DeviceModes.None, 250);
                device.Filter = filter;
                device.OnPacketArrival += arrival;
                device.StartCapture();
                opened.Add(device);
            }
            catch (PcapException exception)
            {
                device.Close();
                if (adapterName is not null)
                    throw;
                failure = exception;
            }
        }
        return opened.Count > 0
            ? opened
            : throw failure ?? new InvalidOperationException(adapterName is null
                ? "Aucune carte réseau utilisable pour la capture."
                : $"Carte réseau introuvable : {adapterName}");
    }
}
