/*
 * Routes TCP segments, keyed by connection, into a chain of TcpStream, GameFrameBuffer and
 * GameProtocolDecoder that is built on the first segment seen for that connection. Each connection
 * gets its own stream, buffer and decoder, while all decoders share one GameSceneTracker and the
 * same callbacks. Every Feed refreshes the connection's last-seen timestamp, which drives
 * eviction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DpsMeter.Core.Models;

namespace DpsMeter.Capture;

public sealed class GamePacketPipeline
{
    private const int MaxConnections = 128;
    private Action<CombatEvent> onEvent;
    private readonly Dictionary<string, (TcpStream Stream, GameFrameBuffer Buffer, DateTimeOffset Seen)> connections = [];
    private readonly GameSceneTracker sceneTracker;
    private IProtocolCatalog? catalog;
    private Action<string>? onDataLoss;
    private Action<GameMetadata>? onMetadata;
    private PacketProfile profile;

    public GamePacketPipeline(Action<CombatEvent> onEvent, IProtocolCatalog? catalog = null, PacketProfile profile = PacketProfile.Global, Action<string>? onDataLoss = null, Action<GameMetadata>? onMetadata = null)
    {
        this.onEvent = onEvent;
        this.catalog = catalog;
        this.profile = profile;
        this.onDataLoss = onDataLoss;
        this.onMetadata = onMetadata;
        sceneTracker = new GameSceneTracker(this.catalog ?? new ProtocolCatalog());
    }

    public void Feed(string connection, uint sequence, byte[] data, System.DateTimeOffset timestamp)
    {
        if (!connections.TryGetValue(connection, out var state))
        {
            // Once 128 connections are tracked, the least recently fed one is evicted before a new
            // one is added. Loss is reported only if the evicted connection still held buffered
            // bytes.
            while (connections.Count >= MaxConnections)
            {
                var oldest = connections.MinBy(pair => pair.Value.Seen);
                connections.Remove(oldest.Key);
                if (oldest.Value.Stream.HasPendingBytes || oldest.Value.Buffer.HasPendingBytes)
                    onDataLoss?.Invoke("Limite de connexions atteinte ; connexion ancienne supprimée.");
            }
            var decoder = new GameProtocolDecoder(onEvent, catalog, profile, onDataLoss, onMetadata, sceneTracker);
            var buffer = new GameFrameBuffer((bytes, at) => decoder.Decode(bytes, at), onDataLoss);
            state = (new TcpStream(buffer.Feed, buffer.Reset, onDataLoss), buffer, timestamp);
        }
        connections[connection] = (state.Stream, state.Buffer, timestamp);
        state.Stream.Feed(sequence, data, timestamp);
    }

    public void Reset(string? connection = null)
    {
        // A full reset also clears the shared scene tracker. Removing a single connection leaves
        // the tracker alone, because the other connections' decoders still use it.
        if (connection is null) { connections.Clear(); sceneTracker.Reset(); }
        else connections.Remove(connection);
    }
}
