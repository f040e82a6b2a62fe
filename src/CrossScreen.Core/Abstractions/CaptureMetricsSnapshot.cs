/*
 * Immutable point-in-time capture statistics returned by IScreenCapture.GetMetrics: frame and drop
 * counts, rate, average age, size and adapter details.
 */
namespace CrossScreen.Core.Abstractions;

public sealed record CaptureMetricsSnapshot(
    long TotalFrames,
    long DroppedFrames,
    double CaptureFps,
    double AverageFrameAgeMs,
    int CurrentWidth,
    int CurrentHeight,
    string AdapterName,
    bool IsHardwareDevice);
