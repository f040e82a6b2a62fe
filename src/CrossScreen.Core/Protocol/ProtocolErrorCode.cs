/*
 * Error codes for protocol failures; None is 0 and the rest count up from 1 in declaration order.
 */
namespace CrossScreen.Core.Protocol;

public enum ProtocolErrorCode
{
    None = 0,
    UNSUPPORTED_PROTOCOL_VERSION,
    MALFORMED_MESSAGE,
    MESSAGE_TOO_LARGE,
    INVALID_UTF8,
    AUTH_REQUIRED,
    PAIRING_FAILED,
    PAIRING_EXPIRED,
    UNSUPPORTED_CAPABILITY,
    INVALID_STATE,
    SESSION_NOT_FOUND,
    PORT_CONFLICT,
    INTERNAL_ERROR
}
