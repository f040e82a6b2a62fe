/*
 * Wire-level constants for TCP control framing, UDP discovery, RTP H.264 media and RTCP feedback,
 * gathered in one static partial class.
 */
namespace CrossScreen.Core.Protocol;

/// <summary>All wire constants from CROSSSCREEN_PROTOCOL_V1.md.</summary>
public static partial class ProtocolConstants
{
    public const int ProtocolVersion = 1;

    // ── TCP control frame
    public const uint ControlFrameMagic = 0x43534331; // "CSC1" big-endian
    public const int ControlFrameHeaderBytes = 8;
    public const int MinControlPayloadBytes = 2;
    /// <summary>
    /// Payload length must lie between 2 and 65,536 bytes, so a control frame with a full payload
    /// occupies 65,544 bytes including the 8-byte header.
    /// </summary>
    public const int MaxControlPayloadBytes = 65_536;

    // ── UDP discovery
    public const int MaxDiscoveryDatagramBytes = 2_048;
    public const string DiscoveryAnnouncementType = "CROSSSCREEN_DISCOVERY";
    public const string DiscoveryQueryType = "CROSSSCREEN_DISCOVERY_QUERY";

    // ── UDP media (RTP)
    public const byte RtpVersion = 2;
    public const int RtpFixedHeaderBytes = 12;
    public const byte DefaultH264PayloadType = 96;
    /// <summary>
    /// At 90 kHz, one frame at the default 60 fps advances the RTP timestamp by 90,000 / 60 = 1,500
    /// ticks.
    /// </summary>
    public const int H264ClockRateHz = 90_000;
    /// <summary>
    /// Adding the 12-byte RTP fixed header gives 1,162 bytes, leaving 38 bytes of the 1,200-byte
    /// MTU for the headers below RTP.
    /// </summary>
    public const int ConservativeMaxRtpPayloadBytes = 1_150; // budget below 1200 MTU

    // ── H.264 NAL types
    public const byte NalTypeIdr = 5;
    public const byte NalTypeSps = 7;
    public const byte NalTypePps = 8;
    /// <summary>
    /// Type 28 marks an FU-A fragment, which carries a NAL unit too large for one RTP payload.
    /// </summary>
    public const byte NalTypeFua = 28;

    // ── RTCP feedback types
    public const byte RtcpReceiverReportPt = 201;
    public const byte RtcpPsfbPt = 206;
    public const byte RtcpPliFmt = 1;
    public const byte RtcpFirFmt = 4;
    /// <summary>
    /// A PLI is 12 bytes: the 4-byte RTCP header plus the sender and media SSRCs.
    /// </summary>
    public const int RtcpPliPacketBytes = 12;
}
