/*
 * Media transport that reports itself unauthenticated and throws NotImplementedException from both
 * StartAsync and StopAsync. Disposing completes at once and does nothing, so disposal succeeds
 * even though start never can.
 */
using CrossScreen.Core.Abstractions;

namespace CrossScreen.Transport;

/// <summary>
/// Stand-in transport for the project skeleton.
/// </summary>
public sealed class RtpTransportPlaceholder : IMediaTransport
{
    public bool IsAuthenticated => false;

    public Task StartAsync(CancellationToken cancellationToken = default)
        => throw new NotImplementedException("RTP/SRTP transport is not implemented.");

    public Task StopAsync(CancellationToken cancellationToken = default)
        => throw new NotImplementedException("RTP/SRTP transport is not implemented.");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
