/*
 * Application-wide defaults: four consecutive ports for discovery, control, RTP media and RTCP
 * feedback, plus the target video mode and bitrate limits.
 */
namespace CrossScreen.Core;

public static class CrossScreenDefaults
{
    public const int ProtocolVersion = 1;

    public const int DiscoveryUdpPort = 39001;
    public const int ControlTcpPort = 39002;
    public const int MediaRtpUdpPort = 39003;
    public const int FeedbackRtcpUdpPort = 39004;

    public const int TargetWidth = 1920;
    public const int TargetHeight = 1080;
    public const int TargetFps = 60;
    /// <summary>
    /// The 12 Mbps starting bitrate lies inside the 4 to 35 Mbps range set by the two bounds below.
    /// </summary>
    public const int InitialBitrateBps = 12_000_000;
    public const int MinBitrateBps = 4_000_000;
    public const int MaxBitrateBps = 35_000_000;
    public const int ConservativeMtuBytes = 1200;
}
