/*
 * Parses RTCP Picture Loss Indication packets from raw bytes and holds the fields of a receiver
 * report block. TryParse checks only the fixed header before it reads the two SSRCs.
 */
using System.Buffers.Binary;

namespace CrossScreen.Core.Protocol;

/// <summary>RTCP Picture Loss Indication (RFC 4585 payload-specific feedback, FMT 1).</summary>
public readonly record struct RtcpPliPacket(uint SenderSsrc, uint MediaSsrc)
{
    public static bool TryParse(ReadOnlySpan<byte> raw, out RtcpPliPacket pli)
    {
        pli = default;
        // Byte 0 holds the version in its top two bits and the FMT in its low five bits, and byte
        // 1 holds the packet type. The length field in bytes 2 and 3 is not checked, and bytes
        // past the minimum are ignored.
        if (raw.Length < ProtocolConstants.RtcpPliPacketBytes
            || (raw[0] >> 6) != ProtocolConstants.RtpVersion
            || (raw[0] & 0x1F) != ProtocolConstants.RtcpPliFmt
            || raw[1] != ProtocolConstants.RtcpPsfbPt)
        {
            return false;
        }

        // The sender SSRC is at offset 4 and the media SSRC at offset 8, both big-endian.
        pli = new RtcpPliPacket(BinaryPrimitives.ReadUInt32BigEndian(raw.Slice(4, 4)), BinaryPrimitives.ReadUInt32BigEndian(raw.Slice(8, 4)));
        return true;
    }
}

/// <summary>The first report block of an RTCP Receiver Report (RFC 3550 §6.4.2).</summary>
public sealed record RtcpReceiverReport(
    uint ReporterSsrc,
    uint MediaSsrc,
    byte FractionLost,
    int CumulativeLost,
    uint HighestSequence,
    uint Jitter,
    uint LastSr,
    uint DelaySinceLastSr);
