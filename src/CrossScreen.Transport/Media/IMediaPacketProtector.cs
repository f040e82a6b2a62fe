namespace CrossScreen.Transport.Media;

/// <summary>
/// Optional RTP/RTCP packet protection hook.
/// </summary>
public interface IMediaPacketProtector
{
    /// <summary>
    /// Tells callers whether packets are actually transformed.
    /// </summary>
    bool IsEncrypted { get; }
    byte[] ProtectRtp(byte[] rtpPacket);
    byte[] UnprotectRtcp(byte[] rtcpPacket);
}
