/*
 * Contract for a capture engine started against a CaptureTarget. While running it raises
 * FrameCaptured with per-frame metadata and CaptureStopped with a string, and GetMetrics returns a
 * snapshot on demand.
 */
namespace CrossScreen.Core.Abstractions;

public interface IScreenCapture : IAsyncDisposable
{
    Task StartAsync(CaptureTarget target, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);

    bool IsCapturing { get; }
    CaptureTarget? CurrentTarget { get; }

    event Action<CaptureFrameMetadata>? FrameCaptured;
    event Action<string>? CaptureStopped;

    CaptureMetricsSnapshot GetMetrics();
}
