/*
 * Simpler capture contract than IScreenCapture: start and stop without a target, events or
 * metrics.
 */
namespace CrossScreen.Core.Abstractions;

public interface IScreenCaptureSource : IAsyncDisposable
{
    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    bool IsCapturing { get; }
}
