/*
 * Encodes and decodes the fixed RTP header and measures sequence and timestamp distances across
 * counter wraparound. RtpHeader packs two flag bytes and three big-endian fields; TryParse also
 * reports where the payload starts after any CSRC list.
 */
using System;
using System.Buffers.Binary;

namespace CrossScreen.Core.Protocol;

/// <summary>
/// RTP fixed header decoder/encoder (RFC 3550).
/// </summary>
public readonly record struct RtpHeader(
    byte Version,
    bool Padding,
    bool Extension,
    byte CsrcCount,
    bool Marker,
    byte PayloadType,
    ushort SequenceNumber,
    uint Timestamp,
    uint Ssrc)
{
    public byte[] Serialize()
    {
        var buf = new byte[ProtocolConstants.RtpFixedHeaderBytes];
        WriteTo(buf);
        return buf;
    }

    public void WriteTo(Span<byte> destination)
    {
        if (destination.Length < ProtocolConstants.RtpFixedHeaderBytes)
            throw new ArgumentException("Destination too small for RTP header.", nameof(destination));

        // Each field is masked to its bit width before packing, so out-of-range values lose their
        // high bits: PayloadType 200 is written as 72, and Version 5 as 1.
        destination[0] = (byte)(((Version & 0x03) << 6) | ((Padding ? 1 : 0) << 5) | ((Extension ? 1 : 0) << 4) | (CsrcCount & 0x0F));
        destination[1] = (byte)(((Marker ? 1 : 0) << 7) | (PayloadType & 0x7F));
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(2, 2), SequenceNumber);
        BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(4, 4), Timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(destination.Slice(8, 4), Ssrc);
    }

    public static bool TryParse(ReadOnlySpan<byte> packet, out RtpHeader header, out int payloadOffset)
    {
        header = default;
        payloadOffset = 0;
        if (packet.Length < ProtocolConstants.RtpFixedHeaderBytes) return false;
        byte b0 = packet[0];
        byte version = (byte)((b0 >> 6) & 0x03);
        if (version != ProtocolConstants.RtpVersion) return false;
        bool padding = (b0 & 0x20) != 0;
        bool extension = (b0 & 0x10) != 0;
        byte csrcCount = (byte)(b0 & 0x0F);
        byte b1 = packet[1];
        bool marker = (b1 & 0x80) != 0;
        byte pt = (byte)(b1 & 0x7F);
        ushort seq = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(2, 2));
        uint ts = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4, 4));
        uint ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(8, 4));
        // The payload starts after the fixed header plus four bytes per CSRC entry; with csrcCount
        // 2 that is eight bytes further, and a packet too short for the list is rejected.
        int hdrLen = ProtocolConstants.RtpFixedHeaderBytes + csrcCount * 4;
        if (packet.Length < hdrLen) return false;
        header = new RtpHeader(version, padding, extension, csrcCount, marker, pt, seq, ts, ssrc);
        payloadOffset = hdrLen;
        return true;
    }
}

public sealed record RtpPacket(RtpHeader Header, byte[] Payload);

/// <summary>RFC 3550 16-bit sequence / 32-bit timestamp wraparound-aware deltas.</summary>
public static class RtpSequenceMath
{
    /// <summary>
    /// Casting the 16-bit difference to short gives a signed distance in -32768..32767: from 65535
    /// to 2 is 3, and from 2 to 65535 is -3.
    /// </summary>
    public static int SequenceDelta(ushort from, ushort to) => unchecked((short)(ushort)(to - from));

    /// <summary>
    /// The same on 32 bits: from 4294967280 to 16 is 32.
    /// </summary>
    public static long TimestampDelta(uint from, uint to) => unchecked((int)(to - from));
}
