using System.Net;
using CrossScreen.Core;

namespace CrossScreen.Transport.Control;

public sealed class ControlServerOptions
{
    public IPAddress BindAddress { get; init; } = IPAddress.Any;
    /// <summary>0 lets the OS choose; ControlServer.BoundPort tells which.</summary>
    public int Port { get; init; } = CrossScreenDefaults.ControlTcpPort;
    /// <summary>Limit for the TLS handshake and for each frame before authentication.</summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>A session that sends nothing, not even a Heartbeat, for this long is closed.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>How long a new pairing waits for both the desktop user and the client.</summary>
    public TimeSpan PairingTimeout { get; init; } = TimeSpan.FromSeconds(60);
}
