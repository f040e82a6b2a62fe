/*
 * Immutable records carrying stream settings (size, frame rate, bitrate, MTU) and a point-in-time
 * metrics reading.
 */
namespace CrossScreen.Core;

public sealed record StreamConfiguration(int Width, int Height, int TargetFps, int BitrateBps, int MtuBytes);

public sealed record StreamMetricsSnapshot(
    double CaptureFps,
    double EncodeTimeMs,
    long BitrateBps,
    double PacketLossRatio,
    double JitterMs,
    long DroppedFrames);
