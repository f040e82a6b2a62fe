/*
 * Immutable record describing one captured frame: its index, pixel size, timestamps and age in
 * milliseconds.
 */
namespace CrossScreen.Core.Abstractions;

public sealed record CaptureFrameMetadata(
    long FrameIndex,
    int Width,
    int Height,
    long CaptureTimestampTicks,
    TimeSpan SystemRelativeTime,
    double FrameAgeMs);
