/*
 * Reads the IPv4 addresses, TCP ports and connection-state flags from one captured frame without
 * building a full packet object. TryFindIpv4 picks where the IPv4 header starts for the capture's
 * link type. TryRead then checks the IPv4 and TCP headers and fills the record. Any frame that is
 * not a whole, unfragmented IPv4 TCP packet makes it return false and leaves the default value.
 */
using System.Buffers.Binary;
using System.Net;
using PacketDotNet;

namespace DpsMeter.Capture;

public readonly record struct GamePacketEndpoints(
    IPAddress SourceAddress,
    int SourcePort,
    IPAddress DestinationAddress,
    int DestinationPort,
    bool Synchronize,
    bool FinishedOrReset)
{
    public static bool TryRead(LinkLayers linkType, ReadOnlySpan<byte> packet, out GamePacketEndpoints endpoints)
    {
        endpoints = default;
        if (!TryFindIpv4(linkType, packet, out var offset) || packet.Length - offset < 20)
            return false;

        var ip = packet[offset..];
        // The low nibble gives the header length in 32-bit words, so a first byte of 0x45 gives 5
        // * 4 = 20 bytes.
        var headerLength = (ip[0] & 0x0F) * 4;
        var totalLength = BinaryPrimitives.ReadUInt16BigEndian(ip[2..]);
        // Protocol 6 is TCP. The total length must fit within the captured bytes, so truncated
        // captures are rejected.
        if (ip[0] >> 4 != 4 || headerLength < 20 || totalLength < headerLength + 20 || totalLength > ip.Length || ip[9] != 6)
            return false;
        // The 0x3FFF mask covers the More Fragments flag and the fragment offset. Any fragment is
        // dropped, and only Don't Fragment may be set.
        if ((BinaryPrimitives.ReadUInt16BigEndian(ip[6..]) & 0x3FFF) != 0)
            return false;

        // Bounding the slice by the IP total length cuts off any link-layer padding after the
        // packet.
        var tcp = ip.Slice(headerLength, totalLength - headerLength);
        // The data offset is in 32-bit words, as with the IP header length.
        var tcpLength = (tcp[12] >> 4) * 4;
        if (tcpLength is < 20 || tcpLength > tcp.Length)
            return false;

        endpoints = new GamePacketEndpoints(
            new IPAddress(ip.Slice(12, 4)),
            BinaryPrimitives.ReadUInt16BigEndian(tcp),
            new IPAddress(ip.Slice(16, 4)),
            BinaryPrimitives.ReadUInt16BigEndian(tcp[2..]),
            (tcp[13] & 0x02) != 0,
            (tcp[13] & 0x05) != 0);
        return true;
    }

    private static bool TryFindIpv4(LinkLayers linkType, ReadOnlySpan<byte> packet, out int offset)
    {
        offset = 0;
        switch (linkType)
        {
            case LinkLayers.Ethernet:
                if (packet.Length < 14)
                    return false;
                var type = BinaryPrimitives.ReadUInt16BigEndian(packet[12..]);
                offset = 14;
                // Each 802.1Q or QinQ tag adds 4 bytes, and the next EtherType sits 2 bytes into
                // the tag. At most 4 tags are skipped.
                for (var tags = 0; type is 0x8100 or 0x9100 or 0x88A8 && tags < 4; tags++)
                {
                    if (packet.Length - offset < 4)
                        return false;
                    type = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
                    offset += 4;
                }
                return type == 0x0800;
            case LinkLayers.Null:
                offset = 4;
                // This is a 4-byte loopback header whose family value is read little-endian, and 2
                // means IPv4.
                return packet.Length >= offset && BinaryPrimitives.ReadUInt32LittleEndian(packet) == 2;
            case LinkLayers.LinuxSll2:
                offset = 20;
                // The SLL2 protocol type is the first field, and its header is 20 bytes long.
                return packet.Length >= offset && BinaryPrimitives.ReadUInt16BigEndian(packet) == 0x0800;
            case LinkLayers.LinuxSll:
                offset = 16;
                // The SLL protocol type is at bytes 14-15, and its header is 16 bytes long.
                return packet.Length >= offset && BinaryPrimitives.ReadUInt16BigEndian(packet[14..]) == 0x0800;
            case LinkLayers.Raw:
            case LinkLayers.RawLegacy:
                // Raw captures start directly at the IP header, and TryRead still checks the
                // version nibble.
                return true;
            default:
                return false;
        }
    }
}
