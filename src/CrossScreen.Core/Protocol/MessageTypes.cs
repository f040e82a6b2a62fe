/*
 * Holds the wire framing constants and the result type that protocol functions return instead of
 * throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CrossScreen.Core.Protocol;

public static partial class ProtocolConstants
{
    public const uint Magic = 0x43534331; // CSC1
    /// <summary>
    /// Four bytes of magic plus four bytes of payload length.
    /// </summary>
    public const int FrameHeaderSize = 8;
    public const int MaxMessagePayload = 65536;
    public const int MinMessagePayload = 2;
}

public sealed record ProtocolResult<T>(bool IsSuccess, T? Value, ProtocolErrorCode ErrorCode, string? ErrorDetail)
{
    /// <summary>
    /// Success carries ProtocolErrorCode.None, so callers should test IsSuccess rather than the code.
    /// </summary>
    public static ProtocolResult<T> Ok(T value) => new(true, value, ProtocolErrorCode.None, null);
    /// <summary>
    /// Value is left at default on failure, so it is null for reference types.
    /// </summary>
    public static ProtocolResult<T> Fail(ProtocolErrorCode errorCode, string? errorDetail = null) => new(false, default, errorCode, errorDetail);
}
