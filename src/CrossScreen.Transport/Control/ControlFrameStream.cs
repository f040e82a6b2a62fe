using System.Buffers.Binary;
using System.Text.Json;
using CrossScreen.Core.Protocol;

namespace CrossScreen.Transport.Control;

/// <summary>Reads and writes CSC1 control frames on one stream; writes from several threads do not interleave.</summary>
public sealed class ControlFrameStream(Stream stream)
{
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private long _sequence;

    /// <summary>
    /// Returns null when the peer closed between frames; a close inside a frame is an
    /// EndOfStreamException, and the timeout ends in OperationCanceledException.
    /// </summary>
    public async Task<ControlEnvelope?> ReadEnvelopeAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var header = new byte[ProtocolConstants.FrameHeaderSize];
        int read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cts.Token);
        if (read == 0) return null;
        if (read < header.Length) throw new EndOfStreamException("Peer closed inside a frame header.");

        // The declared length is refused before any payload is read or allocated.
        uint declared = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
        if (declared > ProtocolConstants.MaxMessagePayload)
        {
            throw new ControlProtocolException(ProtocolErrorCode.MESSAGE_TOO_LARGE, $"Payload length {declared} exceeds max {ProtocolConstants.MaxMessagePayload}.");
        }

        var frame = new byte[header.Length + declared];
        header.CopyTo(frame, 0);
        await stream.ReadExactlyAsync(frame.AsMemory(header.Length), cts.Token);
        var result = ControlProtocol.DecodeAndParseFrame(frame);
        if (!result.IsSuccess || result.Value is null)
        {
            throw new ControlProtocolException(result.ErrorCode, result.ErrorDetail ?? "Invalid control frame.");
        }
        return result.Value;
    }

    public async Task WriteEnvelopeAsync(string messageType, string sessionId, object payload, CancellationToken ct)
    {
        await _writeGate.WaitAsync(ct);
        try
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(new
            {
                protocolVersion = ProtocolConstants.ProtocolVersion,
                messageType,
                sessionId,
                sequence = ++_sequence,
                timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                payload
            });
            await stream.WriteAsync(ControlProtocol.EncodeFrame(json), ct);
            await stream.FlushAsync(ct);
        }
        finally
        {
            _writeGate.Release();
        }
    }
}
