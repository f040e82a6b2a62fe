/*
 * Contract for a media transport that is started and stopped asynchronously and exposes an
 * authentication flag.
 */
namespace CrossScreen.Core.Abstractions;

public interface IMediaTransport : IAsyncDisposable
{
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);

    bool IsAuthenticated { get; }
}
