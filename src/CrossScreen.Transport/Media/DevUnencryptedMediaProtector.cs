/*
 * Packet protector that returns the same RTP and RTCP arrays it is given and reports no
 * encryption.
 */
namespace CrossScreen.Transport.Media;

public sealed class DevUnencryptedMediaProtector : IMediaPacketProtector
{
    public bool IsEncrypted => false;
    public byte[] ProtectRtp(byte[] rtpPacket) => rtpPacket;
    public byte[] UnprotectRtcp(byte[] rtcpPacket) => rtcpPacket;
}
