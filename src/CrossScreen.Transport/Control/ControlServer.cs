/*
 * Runs the control-plane TCP listener that authenticates remote receivers over TLS and keeps at
 * most one active session for the host app. Start binds the listener and launches an accept loop.
 * Each accepted client goes through a per-IP block check, the TLS handshake, a Hello exchange, and
 * a resume or new pairing step, then enters a read loop that answers heartbeats and raises events
 * for remote-control and stream requests. The most recently authenticated connection becomes the
 * active session, and the public send methods write to that session's frame stream. Input events
 * are forwarded only after GrantRemoteControlAsync sets the grant flag for the current session.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using CrossScreen.Core;
using CrossScreen.Core.Protocol;
using CrossScreen.Transport.Identity;
using CrossScreen.Transport.Pairing;

namespace CrossScreen.Transport.Control;

/// <summary>
/// Control-plane server: accepts TCP+TLS connections, performs Hello + pairing, then
/// keeps the authenticated session alive while handling Heartbeat frames and optional
/// <c>StartStream</c> capability negotiation (no real capture/encode in this layer).
/// </summary>
public sealed partial class ControlServer : IAsyncDisposable
{
    private readonly DeviceIdentity _identity;
    private readonly IPairedDeviceStore _pairedStore;
    private readonly PairingCoordinator _coordinator;
    private readonly ControlServerOptions _options;
    private readonly ITransportLog _log;
    /// <summary>
    /// Per-IP failure counter shared by all connections. It is checked before the TLS handshake and
    /// updated after TLS or pairing outcomes.
    /// </summary>
    private readonly IpAuthRateLimiter _authRateLimiter = new();

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <summary>
    /// Guards _activeSession, _activeFrames and _remoteControlGranted together, so readers always
    /// see a matching session, stream and grant.
    /// </summary>
    private readonly Lock _sessionLock = new();
    private AuthenticatedSessionInfo? _activeSession;
    private ControlFrameStream? _activeFrames;
    /// <summary>
    /// Set to true only by GrantRemoteControlAsync. It is cleared when a new session authenticates,
    /// on deny or revoke, and when the owning session ends.
    /// </summary>
    private bool _remoteControlGranted;

    /// <summary>
    /// These events are invoked on the connection's handler task, outside _sessionLock.
    /// </summary>
    public event Action<AuthenticatedSessionInfo>? SessionConnected;
    public event Action<AuthenticatedSessionInfo, string>? SessionDisconnected;
    /// <summary>The client asked the sender to send a keyframe.</summary>
    public event Action? KeyframeRequestedByControl;
    /// <summary>
    /// The bool is true when the client's StartStream payload carries requestControl set to JSON
    /// true.
    /// </summary>
    public event Action<AuthenticatedSessionInfo, bool>? StartStreamRequestedByClient;
    public event Action<AuthenticatedSessionInfo>? RemoteControlRequested;
    public event Action<AuthenticatedSessionInfo, RemoteControlEvent>? RemoteControlEventReceived;
    public event Action<string>? RemoteControlRevoked;

    public ControlServer(
        DeviceIdentity identity,
        IPairedDeviceStore pairedStore,
        PairingCoordinator coordinator,
        ControlServerOptions? options = null,
        ITransportLog? log = null)
    {
        _identity = identity;
        _pairedStore = pairedStore;
        _coordinator = coordinator;
        // A null options or log argument is replaced by defaults, so the rest of the class never
        // null-checks them.
        _options = options ?? new ControlServerOptions();
        _log = log ?? NullTransportLog.Instance;
    }

    /// <summary>TCP port the listener is bound to (useful when <see cref="ControlServerOptions.Port"/> is 0).</summary>
    public int BoundPort { get; private set; }

    /// <summary>
    /// False both before Start and after StopAsync, because StopAsync nulls _cts. This lets Start
    /// be called again after a stop.
    /// </summary>
    public bool IsRunning => _cts is not null && !_cts.IsCancellationRequested;

    /// <summary>Last authenticated session (if the app wants to pass it into media).</summary>
    public AuthenticatedSessionInfo? ActiveSession
    {
        // The lock gives a consistent read against the handler task that swaps the session.
        get { using (_sessionLock.EnterScope()) return _activeSession; }
    }

    public bool IsRemoteControlGranted
    {
        get { using (_sessionLock.EnterScope()) return _remoteControlGranted; }
    }

    /// <summary>
    /// Returns false without writing anything when no session is active. The monitor rectangle
    /// defaults to 0,0 with a size of 1920x1080 and is sent to the client as given.
    /// </summary>
    public async Task<bool> GrantRemoteControlAsync(
        int monitorLeft = 0,
        int monitorTop = 0,
        int monitorWidth = 1920,
        int monitorHeight = 1080,
        CancellationToken ct = default)
    {
        AuthenticatedSessionInfo? session;
        ControlFrameStream? frames;
        using (_sessionLock.EnterScope())
        {
            session = _activeSession;
            frames = _activeFrames;
            if (session is null || frames is null) return false;
            // The flag is set under the lock before the network write, so input events that arrive
            // right after the status frame already pass the permission check.
            _remoteControlGranted = true;
        }

        // Write exceptions from this call propagate to the caller.
        await frames.WriteEnvelopeAsync(
            "RemoteControlStatus",
            session.SessionId,
            new
            {
                granted = true,
                state = "GRANTED",
                reason = "Approved by Windows user",
                monitorLeft,
                monitorTop,
                monitorWidth,
                monitorHeight
            },
            ct);
        return true;
    }

    /// <summary>
    /// Clears the grant first, then notifies locally, then tells the client. The state string is
    /// passed through to the client unchanged, for example "VIEW_ONLY" or "REVOKED".
    /// </summary>
    public async Task DenyOrRevokeRemoteControlAsync(string state, string reason, CancellationToken ct = default)
    {
        AuthenticatedSessionInfo? session;
        ControlFrameStream? frames;
        bool wasGranted;
        using (_sessionLock.EnterScope())
        {
            session = _activeSession;
            frames = _activeFrames;
            wasGranted = _remoteControlGranted;
            _remoteControlGranted = false;
        }

        // A plain denial of a control that was never granted raises no revocation event. A
        // "REVOKED" state always raises it, even when nothing was granted.
        if (wasGranted || state == "REVOKED") RemoteControlRevoked?.Invoke(reason);
        // With no active session, the local event above is the only effect.
        if (session is not null && frames is not null)
        {
            try
            {
                await frames.WriteEnvelopeAsync(
                    "RemoteControlStatus",
                    session.SessionId,
                    new { granted = false, state, reason },
                    ct);
            }
            catch
            {
                // The Android client may have already closed its socket. The local revocation event
                // still covers injector shutdown/local feedback.
            }
        }
    }

    /// <summary>
    /// Asks the Android receiver to open its media UDP ports and prepare for H.264 RTP on those ports.
    /// </summary>
    public async Task<bool> SendStreamConfigAndStartAsync(int width, int height, int fps, int bitrateBps, uint ssrc, int mediaRtpPort = CrossScreenDefaults.MediaRtpUdpPort, int feedbackRtcpPort = CrossScreenDefaults.FeedbackRtcpUdpPort, CancellationToken ct = default)
    {
        ControlFrameStream? frames;
        AuthenticatedSessionInfo? session;
        using (_sessionLock.EnterScope())
        {
            session = _activeSession;
            frames = _activeFrames;
        }

        // Returns false when no client is authenticated. Unlike SendStopStreamAsync, write
        // failures here are not caught and reach the caller.
        if (session is null || frames is null) return false;

        // StreamConfig MUST be sent before StartStream. The client binds the UDP media port (39003)
        // when it receives StartStream, so any application-level frames must arrive before that.
        await frames.WriteEnvelopeAsync(
            "StreamConfig",
            session.SessionId,
            new
            {
                codec = "H264",
                width,
                height,
                fps,
                bitrateBps,
                mtu = CrossScreenDefaults.ConservativeMtuBytes,
                payloadType = ProtocolConstants.DefaultH264PayloadType,
                timestampClockHz = ProtocolConstants.H264ClockRateHz,
                ssrc,
                mediaRtpPort,
                feedbackRtcpPort
            },
            ct);
        // StartStream carries an empty payload. All stream parameters travel in the StreamConfig
        // frame just before it.
        await frames.WriteEnvelopeAsync("StartStream", session.SessionId, new { }, ct);
        return true;
    }

    public async Task SendStopStreamAsync(CancellationToken ct = default)
    {
        AuthenticatedSessionInfo? session;
        ControlFrameStream? frames;
        using (_sessionLock.EnterScope())
        {
            session = _activeSession;
            frames = _activeFrames;
        }

        // Without an active session there is nothing to notify, so the call is a no-op.
        if (session is null || frames is null) return;

        try
        {
            await frames.WriteEnvelopeAsync("StopStream", session.SessionId, new { }, ct);
        }
        catch
        {
            // Best effort: if the app is closing, the TCP socket may already be gone. The local
            // transport stop path will still clean up our sockets.
        }
    }

    public void Start()
    {
        // A second Start while running is ignored rather than rebinding.
        if (IsRunning)
        {
            return;
        }

        try
        {
            // With Port 0 the operating system picks a free port, and BoundPort below reads back
            // the real one from LocalEndpoint.
            var listener = new TcpListener(_options.BindAddress, _options.Port);
            listener.Start();
            _listener = listener;
            BoundPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            // Both bind failures are reported with the same PORT_CONFLICT code. Other socket
            // errors propagate as plain SocketException, and no accept loop is started.
            throw new TransportStartException(
                ProtocolErrorCode.PORT_CONFLICT,
                $"TCP control port {_options.Port} is already in use. Choose another port or close the conflicting app.",
                ex);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AccessDenied)
        {
            throw new TransportStartException(
                ProtocolErrorCode.PORT_CONFLICT,
                $"Access denied binding TCP control port {_options.Port}. Check Windows Firewall permissions.",
                ex);
        }

        // The token is created only after a successful bind. A failed Start therefore leaves
        // IsRunning false.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The accept loop runs on the thread pool. StopAsync later awaits this task.
        _acceptLoop = Task.Run(() => AcceptLoopAsync(token), token);

        _log.Info($"TLS control server listening on {_options.BindAddress}:{BoundPort}.");
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }

        // Cancelling first makes the accept loop and every client handler see a cancelled server
        // token.
        await _cts.CancelAsync();

        try
        {
            // Stopping the listener unblocks a pending AcceptTcpClientAsync, so the awaited loop
            // below can finish.
            _listener?.Stop();
        }
        catch
        {
            // Listener may already be closed or disposed during shutdown.
        }

        _listener = null;

        if (_acceptLoop is not null)
        {
            try
            {
                // Waits for the accept loop to exit, so no new client task starts after StopAsync
                // returns.
                await _acceptLoop;
            }
            catch
            {
                // Expected after cancellation.
            }
        }

        _acceptLoop = null;

        // Disposing and nulling the source is what turns IsRunning false and lets Start run again.
        _cts?.Dispose();
        _cts = null;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The listener is re-read on each pass. Once StopAsync nulls it, the loop exits even
            // if the token check raced.
            var listener = _listener;
            if (listener is null)
            {
                break;
            }

            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // A socket error that is not due to shutdown drops only that accept attempt, and
                // the loop keeps listening.
                continue;
            }

            // Each client is handled on its own task and is not awaited, so one slow handshake
            // never stalls accept. StopAsync waits only for the accept loop, not for these tasks.
            // The task takes no token, so it always runs and its using block disposes the client.
            _ = Task.Run(() => HandleClientAsync(client, ct));
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken serverCt)
    {
        // Falls back to IPAddress.None with port 0 when the endpoint is not an IP endpoint, so the
        // rate limiter and logs still receive an address.
        var remote = client.Client.RemoteEndPoint as System.Net.IPEndPoint
                     ?? new System.Net.IPEndPoint(System.Net.IPAddress.None, 0);
        AuthenticatedSessionInfo? authedSession = null;
        string disconnectReason = "Disconnected";

        using (client)
        {
            // Blocked addresses are closed before TLS, with no message sent to the client.
            if (_authRateLimiter.IsBlocked(remote.Address))
            {
                _log.Warn($"Rate-limited connection rejected from {remote.Address} (temporary backoff after repeated auth failures).");
                return;
            }

            // Disables Nagle buffering so small control frames such as heartbeat replies go out at
            // once.
            client.NoDelay = true;
            SslStream? ssl = null;
            try
            {
                // leaveInnerStreamOpen is false, so disposing ssl in the outer finally also closes
                // the network stream.
                ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
                try
                {
                    // The linked source ends the handshake on either the handshake timeout or
                    // server shutdown.
                    using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(serverCt);
                    tlsCts.CancelAfter(_options.HandshakeTimeout);
                    // The client presents no certificate, so the client is authenticated later by
                    // the pairing step, not by TLS.
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _identity.Certificate,
                        ClientCertificateRequired = false,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck
                    }, tlsCts.Token);
                }
                catch (Exception ex) when (ex is AuthenticationException or IOException or OperationCanceledException)
                {
                    // A failed or timed-out handshake counts toward the same per-IP block as a
                    // failed pairing.
                    _authRateLimiter.RecordFailure(remote.Address);
                    _log.Warn($"TLS handshake failed from {remote}: {ex.Message}");
                    return;
                }

                // This one frame stream serves the handshake, the read loop and, once stored, the
                // public send methods.
                var frames = new ControlFrameStream(ssl);
                try
                {
                    // ── Phase 1: mandatory Hello from Android client ──
                    var clientHello = (await frames.ReadEnvelopeAsync(_options.HandshakeTimeout, serverCt))
                        ?? throw new ControlProtocolException(ProtocolErrorCode.MALFORMED_MESSAGE, "Client closed before Hello.");

                    // A closed connection before Hello is thrown as MALFORMED_MESSAGE, and the
                    // catch below tries to send a fatal Error frame.
                    if (clientHello.MessageType != "Hello")
                    {
                        throw new ControlProtocolException(
                            ProtocolErrorCode.INVALID_STATE,
                            $"Expected Hello, got {clientHello.MessageType}.");
                    }

                    // The Hello reply has an empty session id because no session exists yet.
                    await frames.WriteEnvelopeAsync(
                        "Hello",
                        "",
                        new
                        {
                            role = "sender",
                            deviceId = _identity.DeviceId,
                            deviceName = _identity.DeviceName,
                            protocolVersion = "0.2.0-task02"
                        },
                        serverCt);

                    // ── Phase 2: Pairing request (new or resume) ──
                    var pairReq = (await frames.ReadEnvelopeAsync(_options.HandshakeTimeout, serverCt))
                        ?? throw new ControlProtocolException(ProtocolErrorCode.MALFORMED_MESSAGE, "Client closed before PairingRequest.");

                    // Clients that skip pairing and ask to stream get a fatal PAIRING_FAILED error
                    // and are closed.
                    if (pairReq.MessageType == "StartStream")
                    {
                        await SendErrorAsync(frames, "", ProtocolErrorCode.PAIRING_FAILED,
                            "Pairing is required before streaming.", fatal: true, serverCt);
                        return;
                    }

                    // These early rejections return without recording a rate-limit failure. Only
                    // the null result after the pairing handlers below counts.
                    if (pairReq.MessageType != "PairingRequest")
                    {
                        await SendErrorAsync(frames, "", ProtocolErrorCode.PAIRING_FAILED,
                            $"Expected PairingRequest, got {pairReq.MessageType}.", fatal: true, serverCt);
                        return;
                    }

                    // GetString yields null for missing or non-string fields. A numeric deviceId,
                    // for example, fails the check below.
                    var mode = GetString(pairReq.Payload, "mode");
                    var clientDeviceId = GetString(pairReq.Payload, "deviceId");
                    var clientDeviceName = GetString(pairReq.Payload, "deviceName") ?? "Android Receiver";

                    // Accepts any non-blank id of up to 64 characters. A 65-character id is
                    // rejected as MALFORMED_MESSAGE.
                    if (string.IsNullOrWhiteSpace(clientDeviceId) || clientDeviceId.Length > 64)
                    {
                        await SendRejectedAsync(frames, ProtocolErrorCode.MALFORMED_MESSAGE, "Invalid client deviceId.", serverCt);
                        return;
                    }

                    // Only the exact strings "resume" and "new" are accepted. A missing mode is
                    // null and falls through to the rejection.
                    if (mode == "resume")
                    {
                        authedSession = await HandleResumeAsync(
                            frames, pairReq.Payload, clientDeviceId, clientDeviceName, remote, serverCt);
                    }
                    else if (mode == "new")
                    {
                        authedSession = await HandleNewPairingAsync(
                            frames, pairReq.Payload, clientDeviceId, clientDeviceName, remote, serverCt);
                    }
                    else
                    {
                        await SendRejectedAsync(frames, ProtocolErrorCode.MALFORMED_MESSAGE,
                            "Unsupported pairing mode.", serverCt);
                        return;
                    }

                    // A null result from either pairing handler means the client was already
                    // rejected, and it counts as one auth failure for this address.
                    if (authedSession is null)
                    {
                        if (_authRateLimiter.RecordFailure(remote.Address))
                        {
                            _log.Warn($"IP {remote.Address} temporarily rate-limited for 30s after repeated failed auth attempts.");
                        }
                        return; // Rejected — already sent error to client.
                    }

                    // A successful authentication resets or relaxes the per-IP failure count.
                    _authRateLimiter.RecordSuccess(remote.Address);

                    // The new session replaces any earlier one without closing its connection, and
                    // it always starts without control.
                    using (_sessionLock.EnterScope())
                    {
                        _activeSession = authedSession;
                        _activeFrames = frames;
                        _remoteControlGranted = false;
                    }
                    // Raised after the lock is released, so handlers may call back into this
                    // class.
                    SessionConnected?.Invoke(authedSession);
                    _log.Info($"Authenticated session {authedSession.SessionId} from {authedSession.ClientDeviceName} ({remote}).");

                    // ── Phase 3: Post-auth loop ──
                    await RunAuthenticatedLoopAsync(frames, authedSession, serverCt);
                    // Reached when the read loop returns: on end of stream, on cancellation
                    // between reads, or after a fatal pairing-message error.
                    disconnectReason = "Closed cleanly";
                }
                catch (ControlProtocolException cpe)
                {
                    // The error code and message become both the disconnect reason and the Error
                    // frame sent back.
                    disconnectReason = $"{cpe.Code}: {cpe.Message}";
                    try
                    {
                        // CancellationToken.None is used so this reply is attempted even when the
                        // server token is already cancelled.
                        await SendErrorAsync(frames, authedSession?.SessionId ?? "", cpe.Code, cpe.Message, fatal: true,
                            CancellationToken.None);
                    }
                    catch
                    {
                        // Best effort.
                    }
                }
                catch (OperationCanceledException)
                {
                    // This reason covers both an expired read timeout and a server stop.
                    disconnectReason = "Timeout or server stopped";
                }
                catch (IOException ex)
                {
                    disconnectReason = $"I/O closed: {ex.Message}";
                }
                finally
                {
                    // Shared state is cleared only if this connection still owns the active
                    // session, so a closing old connection cannot wipe out a newer one or revoke
                    // the newer one's grant.
                    if (authedSession is not null)
                    {
                        // Runs for every exit after authentication. Unauthenticated exits skip
                        // this block, so no disconnect event is raised for them.
                        bool wasGranted = false;
                        using (_sessionLock.EnterScope())
                        {
                            // A newer session may have replaced this one. In that case the shared
                            // state is left untouched.
                            if (_activeSession?.SessionId == authedSession.SessionId)
                            {
                                wasGranted = _remoteControlGranted;
                                _activeSession = null;
                                _activeFrames = null;
                                _remoteControlGranted = false;
                            }
                        }
                        // Events are raised after the lock is released. RemoteControlRevoked fires
                        // only if this session held control at that moment, and SessionDisconnected
                        // always fires for an authenticated session.
                        if (wasGranted) RemoteControlRevoked?.Invoke(disconnectReason);
                        SessionDisconnected?.Invoke(authedSession, disconnectReason);
                    }
                }
            }
            finally
            {
                // ssl is null only if creating the SslStream failed. Otherwise it is disposed on
                // every path, including early returns and exceptions of types not caught above.
                if (ssl is not null)
                {
                    await ssl.DisposeAsync();
                }
            }
        }
    }

    /// <summary>
    /// Resume path: device already paired. Verify token, skip PIN, go straight to authenticated.
    /// </summary>
    private async Task<AuthenticatedSessionInfo?> HandleResumeAsync(
        ControlFrameStream frames,
        JsonElement payload,
        string clientDeviceId,
        string clientDeviceName,
        System.Net.IPEndPoint remote,
        CancellationToken ct)
    {
        // This is a resume-specific limit kept by the coordinator, separate from the per-IP
        // limiter used in HandleClientAsync.
        if (!_coordinator.IsResumeAllowed(remote.Address))
        {
            await SendRejectedAsync(frames, ProtocolErrorCode.PAIRING_FAILED,
                "Too many failed pairing attempts. Try again later.", ct);
            return null;
        }

        // The token arrives as hex and is checked against the stored SHA-256 hash. The raw token
        // itself is never stored here.
        var providedTokenHex = GetString(payload, "pairingToken");
        var stored = _pairedStore.Find(clientDeviceId);

        // The rejection text is identical to the hash-mismatch case below, so the reply does not
        // distinguish an unknown device from a wrong token.
        if (stored is null || string.IsNullOrEmpty(providedTokenHex))
        {
            _coordinator.RecordResumeFailure(remote.Address);
            await SendRejectedAsync(frames, ProtocolErrorCode.PAIRING_FAILED,
                "Unknown device or invalid pairing token.", ct);
            return null;
        }

        // The stored hash must decode from hex to exactly 32 bytes. A corrupt stored value is
        // treated like a wrong token.
        if (!PairingCrypto.TryFromHex(stored.TokenSha256Hex, 32, out var storedHash)
            || !PairingCrypto.VerifyToken(providedTokenHex, storedHash))
        {
            _coordinator.RecordResumeFailure(remote.Address);
            await SendRejectedAsync(frames, ProtocolErrorCode.PAIRING_FAILED,
                "Unknown device or invalid pairing token.", ct);
            return null;
        }

        // On success, the record is copied with a fresh name, last-seen time and IP, and all other
        // stored fields are kept.
        _pairedStore.Upsert(stored with
        {
            DeviceName = clientDeviceName,
            LastSeenUtc = DateTimeOffset.UtcNow,
            LastIpAddress = remote.Address.ToString()
        });

        // A new GUID per resume gives every connection a distinct session id, even for the same
        // device.
        var sessionId = Guid.NewGuid().ToString();
        await frames.WriteEnvelopeAsync("SessionAccepted", sessionId, new
        {
            sessionId,
            senderDeviceId = _identity.DeviceId,
            certFingerprintSha256 = _identity.FingerprintHex
        }, ct);

        // The returned session is what HandleClientAsync stores as active, and its id is what the
        // read loop checks RemoteControl frames against.
        return new AuthenticatedSessionInfo(sessionId, clientDeviceId, clientDeviceName, remote, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Reads one frame and returns whether the client accepted the pairing. End of stream returns
    /// false, while a wrong frame type or pairing id throws.
    /// </summary>
    private static async Task<bool> WaitClientConfirmAsync(
        ControlFrameStream frames,
        string expectedPairingId,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var env = await frames.ReadEnvelopeAsync(timeout, ct);
        if (env is null) return false;
        // Any other frame type is a protocol error and ends the connection through the caller's
        // ControlProtocolException handler.
        if (env.MessageType != "PairingConfirm")
        {
            throw new ControlProtocolException(ProtocolErrorCode.INVALID_STATE,
                $"Expected PairingConfirm, got {env.MessageType}.");
        }

        // The echoed id must match exactly with ordinal comparison. A missing pairingId is null
        // and also mismatches.
        var echoedId = GetString(env.Payload, "pairingId");
        if (echoedId != expectedPairingId)
        {
            throw new ControlProtocolException(ProtocolErrorCode.PAIRING_FAILED, "Mismatched pairingId in PairingConfirm.");
        }

        // Only a JSON true counts as acceptance. A missing field, false, or a string "true" all
        // return false.
        return env.Payload.TryGetProperty("accepted", out var accepted) && accepted.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// Post-auth loop: handles Heartbeat, RemoteControl, StartStream, KeyframeRequest.
    /// </summary>
    private async Task RunAuthenticatedLoopAsync(ControlFrameStream frames, AuthenticatedSessionInfo session, CancellationToken ct)
    {
        // Runs until end of stream, cancellation, a timeout or a fatal protocol error. Each frame
        // is handled fully before the next read.
        while (!ct.IsCancellationRequested)
        {
            // IdleTimeout bounds the wait for each frame, so a silent client is dropped even if it
            // never sends anything.
            var env = await frames.ReadEnvelopeAsync(_options.IdleTimeout, ct);
            // A null envelope means the client closed the stream, and the caller reports this as a
            // clean close.
            if (env is null) return;

            if (env.MessageType == "Heartbeat")
            {
                long nonce = 0;
                // The nonce is echoed back. For example, nonce 42 returns 42, while a missing or
                // non-integer nonce returns 0.
                if (env.Payload.TryGetProperty("nonce", out var n) && n.TryGetInt64(out var v)) nonce = v;
                await frames.WriteEnvelopeAsync("Heartbeat", session.SessionId, new { nonce }, ct);
            }
            else if (env.MessageType == "KeyframeRequest")
            {
                // The event carries no session, so it fires the same for any authenticated
                // connection.
                KeyframeRequestedByControl?.Invoke();
            }
            else if (env.MessageType == "RemoteControl")
            {
                // The envelope's own session id must match this connection's, ordinal. A mismatch
                // is answered with a non-fatal error and the loop continues.
                if (!string.Equals(env.SessionId, session.SessionId, StringComparison.Ordinal))
                {
                    await SendErrorAsync(frames, session.SessionId, ProtocolErrorCode.PAIRING_FAILED,
                        "Mismatched sessionId for RemoteControl.", fatal: false, ct);
                    continue;
                }

                // Malformed payloads are reported back non-fatally, using the validator's detail
                // when it has one.
                var parsed = RemoteControlProtocol.ParseAndValidate(env.Payload);
                if (!parsed.IsSuccess || parsed.Value is null)
                {
                    await SendErrorAsync(frames, session.SessionId, ProtocolErrorCode.MALFORMED_MESSAGE,
                        parsed.ErrorDetail ?? "Invalid RemoteControl payload.", fatal: false, ct);
                    continue;
                }

                var rcEvent = parsed.Value;
                if (rcEvent.EventType == RemoteControlEventType.PING)
                {
                    // Application-level liveness check. Reply immediately so the Android client can
                    // confirm the live encrypted socket (beyond Heartbeat) without injecting input.
                    await frames.WriteEnvelopeAsync(
                        "RemoteControl",
                        session.SessionId,
                        new
                        {
                            eventType = "PONG",
                            originalClientTimestampMs = rcEvent.ClientTimestampMs ?? 0,
                            serverTimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        },
                        ct);
                }
                else if (rcEvent.EventType == RemoteControlEventType.REQUEST_CONTROL)
                {
                    // The client is told right away that the request is pending. The grant itself
                    // changes only through GrantRemoteControlAsync or
                    // DenyOrRevokeRemoteControlAsync.
                    await frames.WriteEnvelopeAsync(
                        "RemoteControlStatus",
                        session.SessionId,
                        new
                        {
                            granted = false,
                            state = "PENDING_APPROVAL",
                            reason = "Waiting for Windows user confirmation"
                        },
                        ct);
                    RemoteControlRequested?.Invoke(session);
                }
                else if (rcEvent.EventType == RemoteControlEventType.DISABLE_REMOTE_CONTROL)
                {
                    // Clears the grant of the current active session and notifies the client. The
                    // revocation event fires only if control was granted.
                    await DenyOrRevokeRemoteControlAsync("VIEW_ONLY", "Stopped by Android client", ct);
                }
                else if (rcEvent.EventType == RemoteControlEventType.KEEP_ALIVE)
                {
                    // Keep-alive events reach listeners without the permission check applied to
                    // input events.
                    RemoteControlEventReceived?.Invoke(session, rcEvent);
                }
                else if (rcEvent.RequiresControlPermission)
                {
                    // Permission needs both the grant flag and this connection still being the
                    // active session, so a replaced connection cannot inject input.
                    bool granted;
                    using (_sessionLock.EnterScope())
                    {
                        granted = _remoteControlGranted && _activeSession?.SessionId == session.SessionId;
                    }

                    if (!granted)
                    {
                        await SendErrorAsync(frames, session.SessionId, ProtocolErrorCode.PAIRING_FAILED,
                            "Remote control is not authorized.", fatal: false, ct);
                        continue;
                    }

                    // Parsed events that neither need permission nor match an earlier branch are
                    // dropped without a reply. The same happens to unknown message types.
                    RemoteControlEventReceived?.Invoke(session, rcEvent);
                }
            }
            else if (env.MessageType == "StartStream")
            {
                // Client requests the sender to begin capture; here we only raise the event,
                // optionally asking for control elevation.
                var requestControl = env.Payload.TryGetProperty("requestControl", out var rc)
                                     && rc.ValueKind == JsonValueKind.True;
                // Only a JSON true sets requestControl. Any other value, or none, raises the event
                // with false.
                StartStreamRequestedByClient?.Invoke(session, requestControl);
            }
            else if (env.MessageType is "PairingRequest" or "PairingResponse" or "PairingConfirm")
            {
                // Any repeat of a pairing message after authentication ends the session with a
                // fatal INVALID_STATE error.
                await SendErrorAsync(frames, session.SessionId, ProtocolErrorCode.INVALID_STATE,
                    "Session is already authenticated.", fatal: true, ct);
                return;
            }
        }
    }

    // ── Control-plane message helpers ──

    private static Task SendRejectedAsync(ControlFrameStream frames, ProtocolErrorCode code, string message, CancellationToken ct)
    {
        // Rejections carry an empty session id, because they are sent before any session exists.
        return frames.WriteEnvelopeAsync("SessionRejected", "", new { code = code.ToString(), message }, ct);
    }

    private static Task SendErrorAsync(
        ControlFrameStream frames,
        string sessionId,
        ProtocolErrorCode code,
        string message,
        bool fatal,
        CancellationToken ct)
    {
        // The code is sent as its enum name, for example "PAIRING_FAILED". The fatal flag tells
        // the client whether the connection is about to end.
        return frames.WriteEnvelopeAsync("Error", sessionId, new { code = code.ToString(), message, fatal }, ct);
    }

    private static string? GetString(JsonElement obj, string name)
    {
        // Returns null both for a missing property and for one of any non-string kind, so callers
        // handle a single case.
        return obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal only stops the listener and accept loop, the same as StopAsync.
        await StopAsync();
    }
}
