using System.Text.Json;
using System.Text.Json.Serialization;

namespace CrossScreen.Core.Protocol;

public static class ProtocolConstants
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// The four ASCII bytes "CSC1" read as a big-endian integer.
    /// </summary>
    public const uint Magic = 0x43534331; // CSC1
    public const int FrameHeaderSize = 8;
    /// <summary>
    /// Upper bound on payload bytes, excluding the 8-byte header.
    /// </summary>
    public const int MaxMessagePayload = 65536;
    public const int MinMessagePayload = 2;
}

public sealed record ProtocolResult<T>(bool IsSuccess, T? Value, string ErrorCode, string? ErrorDetail)
{
    /// <summary>
    /// Success carries an empty error code, so callers should test IsSuccess rather than the code.
    /// </summary>
    public static ProtocolResult<T> Ok(T value) => new(true, value, string.Empty, null);
    public static ProtocolResult<T> Fail(string errorCode, string? errorDetail = null) => new(false, default, errorCode, errorDetail);
}
