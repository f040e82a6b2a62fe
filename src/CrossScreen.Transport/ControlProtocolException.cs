/*
 * Exception that carries a ProtocolErrorCode with its message, so a handler can tell which
 * protocol error occurred.
 */
using CrossScreen.Core.Protocol;

namespace CrossScreen.Transport;

public sealed class ControlProtocolException : Exception
{
    public ControlProtocolException(ProtocolErrorCode code, string message) : base(message) => Code = code;
    public ProtocolErrorCode Code { get; }
}
