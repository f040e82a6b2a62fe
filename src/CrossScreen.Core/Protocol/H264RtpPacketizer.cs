namespace CrossScreen.Core.Protocol;

/// <summary>H.264 RTP payload format (RFC 6184): single NAL unit packets and FU-A fragments.</summary>
public static class H264RtpPacketizer
{
    /// <summary>
    /// A NAL that fits in maxPayloadBytes goes in one packet; a larger one is split into FU-A
    /// fragments of at most maxPayloadBytes each. Sequence numbers count up from firstSequence and
    /// wrap past 65535; only the last packet carries the marker, and only when markerOnLast.
    /// </summary>
    public static List<RtpPacket> PacketizeNalUnit(
        byte[] nal,
        int maxPayloadBytes,
        ushort firstSequence,
        uint rtpTimestamp,
        uint ssrc,
        byte payloadType,
        bool markerOnLast)
    {
        var packets = new List<RtpPacket>();
        ushort sequence = firstSequence;
        RtpHeader Header(bool last) => new(ProtocolConstants.RtpVersion, false, false, 0, last && markerOnLast, payloadType, sequence++, rtpTimestamp, ssrc);

        if (nal.Length <= maxPayloadBytes)
        {
            packets.Add(new RtpPacket(Header(true), nal));
            return packets;
        }

        // The FU indicator keeps the NAL header's F and NRI bits with type 28; the FU header
        // carries the start/end bits and the original type. The NAL header byte itself is not sent.
        byte indicator = (byte)((nal[0] & 0xE0) | ProtocolConstants.NalTypeFua);
        byte type = (byte)(nal[0] & 0x1F);
        int chunk = maxPayloadBytes - 2;
        for (int offset = 1; offset < nal.Length; offset += chunk)
        {
            int length = Math.Min(chunk, nal.Length - offset);
            bool first = offset == 1;
            bool last = offset + length == nal.Length;
            var payload = new byte[2 + length];
            payload[0] = indicator;
            payload[1] = (byte)((first ? 0x80 : 0) | (last ? 0x40 : 0) | type);
            Array.Copy(nal, offset, payload, 2, length);
            packets.Add(new RtpPacket(Header(last), payload));
        }
        return packets;
    }
}
