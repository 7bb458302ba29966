/*
 * Immutable record pairing a process id with both endpoints of its TCP connection.
 */
using System.Net;

namespace DpsMeter.Capture;

public sealed record GameTcpConnection(
    int ProcessId,
    IPAddress LocalAddress,
    int LocalPort,
    IPAddress RemoteAddress,
    int RemotePort);
