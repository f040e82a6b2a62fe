/*
 * Encoder contract: apply a StreamConfiguration, request a keyframe on demand, and report whether
 * hardware acceleration is in use.
 */
namespace CrossScreen.Core.Abstractions;

public interface IVideoEncoder : IAsyncDisposable
{
    Task ConfigureAsync(StreamConfiguration configuration, CancellationToken cancellationToken = default);

    Task RequestKeyframeAsync(CancellationToken cancellationToken = default);

    bool IsHardwareAccelerated { get; }
}
