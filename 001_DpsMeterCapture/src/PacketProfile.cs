using System.Threading.Channels;
using DpsMeter.Core;
using PacketDotNet;
using SharpPcap;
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
