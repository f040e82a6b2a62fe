/*
 * Exception for a failed transport start, carrying a ProtocolErrorCode and an optional inner
 * exception.
 */
using CrossScreen.Core.Protocol;

namespace CrossScreen.Transport;

public sealed class TransportStartException : Exception
{
    public TransportStartException(ProtocolErrorCode code, string message, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
    }

    public ProtocolErrorCode Code { get; }
}
