/*
 * Holds the settings an H.264 encoder is built from, plus a record naming an available encoder and
 * whether it is hardware. ClampedBitrateBps bounds the requested bitrate.
 */
using CrossScreen.Core;

namespace CrossScreen.Encoder;

public sealed record H264EncoderConfig(
    int Width,
    int Height,
    int TargetFps,
    int BitrateBps,
    int GopSizeFrames,
    bool LowLatency,
    bool AllowSoftwareFallback)
{
    /// <summary>The bitrate held to the 4..35 Mbps the sender supports.</summary>
    public int ClampedBitrateBps => Math.Clamp(BitrateBps, CrossScreenDefaults.MinBitrateBps, CrossScreenDefaults.MaxBitrateBps);
}

public sealed record AvailableH264Encoder(string FriendlyName, bool IsHardware);
