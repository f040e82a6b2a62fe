/*
 * Holds the session id, client device, remote endpoint and time of a session that passed
 * authentication.
 */
using System.Net;

namespace CrossScreen.Transport.Control;

public sealed record AuthenticatedSessionInfo(
    string SessionId,
    string ClientDeviceId,
    string ClientDeviceName,
    IPEndPoint RemoteEndPoint,
    DateTimeOffset AuthenticatedUtc);
