/*
 * Wraps UTF-8 JSON control messages in an 8-byte header (magic, then payload length, both
 * big-endian) and unwraps and validates them again. Sending goes through EncodeFrame. Receiving
 * goes through DecodeAndParseFrame, which first runs DecodeFrameToUtf8Json to check the header and
 * strict UTF-8, then ParseEnvelope to check the JSON envelope fields. Receive-side failures come
 * back as a ProtocolResult with an error code rather than being thrown, while EncodeFrame throws
 * on out-of-range sizes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CrossScreen.Core.Protocol;

/// <summary>Length-prefixed TCP control framing (CSC1).</summary>
public static class ControlProtocol
{
    /// <summary>
    /// Invalid byte sequences throw DecoderFallbackException here instead of becoming replacement
    /// characters, and DecodeFrameToUtf8Json turns that exception into INVALID_UTF8.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>
    /// Ordinal comparison makes message type matching case-sensitive, so "hello" is rejected as
    /// unknown.
    /// </summary>
    private static readonly HashSet<string> ValidMessageTypes = new(StringComparer.Ordinal)
    {
        "Hello", "DeviceInfo", "PairingRequest", "PairingChallenge", "PairingResponse",
        "SessionAccepted", "SessionRejected", "Capabilities", "StreamConfig", "StartStream",
        "StopStream", "KeyframeRequest", "Error", "Heartbeat",
        "PairingConfirm", "RemoteControl", "RemoteControlStatus",
    };

    /// <summary>
    /// The 2-byte floor matches MinMessagePayload and the upper bound matches the decoder's limit,
    /// so any frame built here passes the header checks on the receiving side. Example: a 10-byte
    /// payload yields an 18-byte frame whose bytes 4 to 7 are 00 00 00 0A.
    /// </summary>
    public static byte[] EncodeFrame(ReadOnlySpan<byte> utf8JsonPayload)
    {
        if (utf8JsonPayload.Length < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(utf8JsonPayload), "Payload too small.");
        }

        if (utf8JsonPayload.Length > ProtocolConstants.MaxMessagePayload)
        {
            throw new ArgumentOutOfRangeException(nameof(utf8JsonPayload), "Payload exceeds maximum frame size.");
        }

        var frame = new byte[ProtocolConstants.FrameHeaderSize + utf8JsonPayload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), ProtocolConstants.Magic);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(4, 4), (uint)utf8JsonPayload.Length);
        utf8JsonPayload.CopyTo(frame.AsSpan(ProtocolConstants.FrameHeaderSize));
        return frame;
    }

    public static ProtocolResult<string> DecodeFrameToUtf8Json(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < ProtocolConstants.FrameHeaderSize)
        {
            return ProtocolResult<string>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Frame header truncated.");
        }

        var magic = BinaryPrimitives.ReadUInt32BigEndian(frame.Slice(0, 4));
        if (magic != ProtocolConstants.Magic)
        {
            return ProtocolResult<string>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, $"Invalid magic 0x{magic:X8}.");
        }

        var declaredLength = BinaryPrimitives.ReadUInt32BigEndian(frame.Slice(4, 4));
        // This check runs before the truncation test so the (int) casts below cannot overflow,
        // since lengths up to 65536 fit in an int.
        if (declaredLength > ProtocolConstants.MaxMessagePayload)
        {
            return ProtocolResult<string>.Fail(ProtocolErrorCode.MESSAGE_TOO_LARGE, $"Payload length {declaredLength} exceeds max {ProtocolConstants.MaxMessagePayload}.");
        }

        if (declaredLength < ProtocolConstants.MinMessagePayload)
        {
            return ProtocolResult<string>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, $"Payload length {declaredLength} below minimum.");
        }

        // Bytes past the declared payload are not an error; they are left out of the returned
        // string.
        if (frame.Length < ProtocolConstants.FrameHeaderSize + (int)declaredLength)
        {
            return ProtocolResult<string>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Frame payload truncated.");
        }

        var payloadBytes = frame.Slice(ProtocolConstants.FrameHeaderSize, (int)declaredLength);
        try
        {
            return ProtocolResult<string>.Ok(StrictUtf8.GetString(payloadBytes));
        }
        catch (System.Text.DecoderFallbackException)
        {
            return ProtocolResult<string>.Fail(ProtocolErrorCode.INVALID_UTF8, "Frame payload is not valid UTF-8.");
        }
    }

    public static ProtocolResult<ControlEnvelope> ParseEnvelope(string json)
    {
        ControlEnvelope? envelope;
        try
        {
            // With default serializer options, property names must match the JsonPropertyName
            // values exactly. Absent fields get default values (null strings, zero numbers, an
            // Undefined payload), and the checks below catch them.
            envelope = JsonSerializer.Deserialize<ControlEnvelope>(json);
        }
        catch (JsonException ex)
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Invalid control JSON: " + ex.Message);
        }

        // The JSON literal null deserializes to a null envelope rather than throwing.
        if (envelope is null)
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Null control envelope.");
        }

        if (envelope.ProtocolVersion != ProtocolConstants.ProtocolVersion)
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.UNSUPPORTED_PROTOCOL_VERSION, $"Unsupported protocolVersion {envelope.ProtocolVersion}.");
        }

        if (string.IsNullOrEmpty(envelope.MessageType) || !ValidMessageTypes.Contains(envelope.MessageType))
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Unknown messageType '" + envelope.MessageType + "'.");
        }

        // An empty sessionId passes; only a missing or null value, or one longer than 64
        // characters, is rejected.
        if (envelope.SessionId is null || envelope.SessionId.Length > 64)
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Invalid sessionId.");
        }

        if (envelope.Sequence < 0 || envelope.TimestampMs < 0)
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Negative sequence or timestampMs.");
        }

        // Rejects arrays, primitives, null, and a missing payload, which leaves the element
        // Undefined.
        if (envelope.Payload.ValueKind != JsonValueKind.Object)
        {
            return ProtocolResult<ControlEnvelope>.Fail(ProtocolErrorCode.MALFORMED_MESSAGE, "Payload must be a JSON object.");
        }

        return ProtocolResult<ControlEnvelope>.Ok(envelope);
    }

    public static ProtocolResult<ControlEnvelope> DecodeAndParseFrame(ReadOnlySpan<byte> frame)
    {
        var json = DecodeFrameToUtf8Json(frame);
        // The decoder's error code is passed through unchanged, so callers can tell INVALID_UTF8
        // and MESSAGE_TOO_LARGE apart from malformed JSON.
        if (!json.IsSuccess || json.Value is null)
        {
            return ProtocolResult<ControlEnvelope>.Fail(json.ErrorCode, json.ErrorDetail ?? "Frame decode failed.");
        }

        return ParseEnvelope(json.Value);
    }
}

public sealed record ControlEnvelope(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("messageType")] string MessageType,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("sequence")] long Sequence,
    [property: JsonPropertyName("timestampMs")] long TimestampMs,
    [property: JsonPropertyName("payload")] JsonElement Payload);
