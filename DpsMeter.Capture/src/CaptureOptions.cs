/*
 * Holds capture settings and turns them into pcap filter expressions. BuildTransport and Build
 * each call Validate first, so an out-of-range port or an undefined profile throws before any
 * filter text is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DpsMeter.Capture;

public sealed record CaptureOptions(string? AdapterName = null, int ServerPort = 0, bool ProcessPortsOnly = true, PacketProfile Profile = PacketProfile.Global)
{
    public void Validate()
    {
        if (ServerPort is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(ServerPort));
        if (!Enum.IsDefined(Profile)) throw new ArgumentOutOfRangeException(nameof(Profile));
    }
}
public sealed record CaptureAdapter(string Name, string Description);

public static class CaptureFilter
{
    public static string BuildTransport(CaptureOptions options)
    {
        options.Validate();
        // With ProcessPortsOnly set and no server port, web ports 80 and 443 are excluded. A
        // positive ServerPort takes precedence here, so 7000 gives "tcp and src port 7000".
        return options.ProcessPortsOnly && options.ServerPort <= 0
            ? "tcp and not (port 80 or port 443)"
            : options.ServerPort > 0
                ? $"tcp and src port {options.ServerPort}"
                : "tcp";
    }

    public static string Build(CaptureOptions options, IEnumerable<int> processPorts)
    {
        options.Validate();
        var source = options.ServerPort > 0 ? $"tcp and src port {options.ServerPort}" : "tcp";
        if (!options.ProcessPortsOnly) return source;
        // Ports outside 1..65535 are dropped, and the rest are deduplicated and sorted, so {443,
        // 0, 443, 80} gives "(dst port 80 or dst port 443)". An empty list adds "dst port 0"
        // rather than falling back to all TCP.
        var ports = processPorts.Where(p => p is > 0 and <= 65535).Distinct().Order().ToArray();
        return ports.Length == 0
            ? source + " and dst port 0"
            : source + " and (" + string.Join(" or ", ports.Select(p => $"dst port {p}")) + ")";
    }
}
