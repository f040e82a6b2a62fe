/*
 * Tests for the transport layer: a loopback TLS control server (pairing, resume, heartbeats,
 * remote control and stream commands), the control frame codec, the RTP/RTCP sender, adaptive
 * bitrate, the per-IP auth rate limiter, the paired-device store under concurrent saves, and
 * identity reloading. TestClient opens TCP, completes TLS, records the server certificate's
 * fingerprint and can exchange Hello before returning. Tests then drive the server with
 * SendAsync/ReadAsync. ControlServerTests builds a fresh temp directory, ephemeral identity,
 * coordinator, file-backed store and server for each test. It subscribes to coordinator and server
 * events before acting, so each raised value can be awaited.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using CrossScreen.Core.Abstractions;
using CrossScreen.Core.Protocol;
using CrossScreen.Transport.Control;
using CrossScreen.Transport.Identity;
using CrossScreen.Transport.Media;
using CrossScreen.Transport.Pairing;

namespace CrossScreen.Tests;

/// <summary>A receiver speaking the control protocol over TLS on loopback.</summary>
internal sealed class TestClient : IAsyncDisposable
{
    /// <summary>
    /// Every network step is bounded by this, so a server that never answers fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private readonly TcpClient _tcp;
    private readonly SslStream _ssl;
    private readonly ControlFrameStream _frames;

    private TestClient(TcpClient tcp, SslStream ssl)
    {
        _tcp = tcp;
        _ssl = ssl;
        _frames = new ControlFrameStream(ssl);
    }

    public byte[] ServerFingerprint { get; private set; } = [];
    public string SessionId { get; set; } = "";

    public static async Task<TestClient> ConnectAsync(int port, bool hello = true)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Wait);
        // The validation callback returns true for any server certificate; the pairing tests
        // instead compare the fingerprint of the certificate actually presented with what the
        // server advertises.
        var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("crossscreen").WaitAsync(Wait);
        // The fingerprint comes from the raw certificate bytes seen in the TLS handshake; the SAS
        // check later recomputes the pairing code from it.
        var client = new TestClient(tcp, ssl) { ServerFingerprint = PairingCrypto.CertificateFingerprint(ssl.RemoteCertificate!.GetRawCertData()) };
        // With hello set, the server must answer the receiver's Hello with its own Hello before
        // the client is handed back, so callers start from a completed handshake.
        if (hello)
        {
            await client.SendAsync("Hello", new { role = "receiver" });
            Assert.Equal("Hello", (await client.ReadAsync()).MessageType);
        }
        return client;
    }

    /// <summary>
    /// Every frame carries the current SessionId, which stays empty until PairAsync copies it from
    /// SessionAccepted.
    /// </summary>
    public Task SendAsync(string type, object payload) => _frames.WriteEnvelopeAsync(type, SessionId, payload, CancellationToken.None);

    /// <summary>
    /// ReadEnvelopeAsync returns null at a clean end of stream; the null-forgiving operator lets a
    /// closed connection surface as a NullReferenceException at the caller's first property access.
    /// </summary>
    public async Task<ControlEnvelope> ReadAsync() => (await _frames.ReadEnvelopeAsync(Wait, CancellationToken.None))!;

    public async Task<ControlEnvelope> ReadAsync(string type)
    {
        var env = await ReadAsync();
        // The payload is included in the failure message so an unexpected SessionRejected or Error
        // shows its code.
        Assert.True(env.MessageType == type, $"expected {type}, got {env.MessageType}: {env.Payload}");
        return env;
    }

    public async Task<ControlEnvelope> RequestNewPairingAsync(string deviceId, byte[] nonce)
    {
        // The nonce goes over the wire as hex; deviceName is fixed to "Pixel", which the first
        // pairing test expects to see on the desktop side.
        await SendAsync("PairingRequest", new { mode = "new", deviceId, deviceName = "Pixel", clientNonce = PairingCrypto.ToHex(nonce) });
        return await ReadAsync("PairingChallenge");
    }

    public async ValueTask DisposeAsync()
    {
        // The SslStream was created without leaving the inner stream open, so disposing it also
        // closes the network stream before the TcpClient releases the socket.
        await _ssl.DisposeAsync();
        _tcp.Dispose();
    }
}

public sealed class ControlServerTests : IAsyncLifetime
{
    /// <summary>
    /// A per-instance temp directory keeps each test's paired.json apart; DisposeAsync deletes it
    /// recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("crossscreen-").FullName;
    private readonly DeviceIdentity _identity = DeviceIdentityFactory.CreateEphemeral("Test PC");
    private readonly PairingCoordinator _coordinator = new();
    private IPairedDeviceStore _store = null!;
    private ControlServer _server = null!;

    private string StorePath => Path.Combine(_dir, "paired.json");

    public Task InitializeAsync()
    {
        _store = FilePairedDeviceStore.Open(StorePath);
        // Port 0 lets the OS pick a free loopback port; clients connect through BoundPort.
        _server = new ControlServer(_identity, _store, _coordinator, new ControlServerOptions { BindAddress = IPAddress.Loopback, Port = 0 });
        _server.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _identity.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Returns a task that completes with the first value the subscribed handler receives and times
    /// out after five seconds. RunContinuationsAsynchronously keeps the test's continuation off the
    /// thread raising the event, and TrySetResult makes later raises harmless. Call it before the
    /// action that raises the event so the value cannot be missed.
    /// </summary>
    private static Task<T> Raised<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>Pairs a new device with the desktop accepting; returns the client and its token.</summary>
    private async Task<(TestClient Client, string Token)> PairAsync(string deviceId = "phone-1")
    {
        // The handler stays subscribed, so every later pairing request on this coordinator is
        // accepted from the desktop side too.
        _coordinator.PairingRequested += p => p.Accept();
        var client = await TestClient.ConnectAsync(_server.BoundPort);
        // The pairingId from the challenge has to be echoed in PairingConfirm for the server to
        // match the confirmation to its pending pairing.
        var challenge = await client.RequestNewPairingAsync(deviceId, RandomNumberGenerator.GetBytes(32));
        await client.SendAsync("PairingConfirm", new { pairingId = challenge.Payload.GetProperty("pairingId").GetString(), accepted = true });
        var accepted = await client.ReadAsync("SessionAccepted");
        // Later frames from this client carry the session id from SessionAccepted.
        client.SessionId = accepted.SessionId;
        return (client, accepted.Payload.GetProperty("pairingToken").GetString()!);
    }

    [Fact]
    public async Task New_pairing_shows_the_same_code_on_both_sides_and_stores_the_device()
    {
        // Both events are subscribed before connecting, so neither the request nor the outcome can
        // fire unobserved.
        var requested = Raised<PendingPairing>(h => _coordinator.PairingRequested += h);
        var finished = Raised<PairingOutcome>(h => _coordinator.PairingFinished += (_, o) => h(o));
        await using var client = await TestClient.ConnectAsync(_server.BoundPort);
        var nonce = RandomNumberGenerator.GetBytes(32);

        var challenge = (await client.RequestNewPairingAsync("phone-1", nonce)).Payload;
        var pending = await requested;
        // The challenge advertises the same fingerprint as the certificate the client saw during
        // TLS.
        Assert.Equal(PairingCrypto.ToHex(client.ServerFingerprint), challenge.GetProperty("certFingerprintSha256").GetString());
        PairingCrypto.TryFromHex(challenge.GetProperty("serverNonce").GetString(), 32, out var serverNonce);
        // The client derives the code from the fingerprint, its own nonce and the server nonce.
        // Equality with the desktop's Sas shows both sides display the same code. TryFromHex
        // expects 32 bytes, and its result is not checked here.
        Assert.Equal(PairingCrypto.ShortAuthenticationString(client.ServerFingerprint, nonce, serverNonce), pending.Sas);
        Assert.Equal("Pixel", pending.ClientDeviceName);

        // The desktop accepts first; SessionAccepted arrives only after the phone also confirms.
        Assert.True(pending.Accept());
        await client.SendAsync("PairingConfirm", new { pairingId = pending.PairingId, accepted = true });
        var accepted = await client.ReadAsync("SessionAccepted");

        Assert.Equal(PairingOutcome.Paired, await finished);
        var token = accepted.Payload.GetProperty("pairingToken").GetString()!;
        // Reopening the file rather than querying _store proves the device reached disk.
        var stored = FilePairedDeviceStore.Open(StorePath).Find("phone-1");
        Assert.NotNull(stored);
        // The store holds a hex hash, not the token; VerifyToken checks the plaintext token handed
        // to the phone against that decoded hash.
        PairingCrypto.TryFromHex(stored.TokenSha256Hex, 32, out var hash);
        Assert.True(PairingCrypto.VerifyToken(token, hash));
    }

    [Fact]
    public async Task Pairing_rejected_by_the_desktop_or_overlapping_another_is_refused()
    {
        var requested = Raised<PendingPairing>(h => _coordinator.PairingRequested += h);
        var finished = Raised<PairingOutcome>(h => _coordinator.PairingFinished += (_, o) => h(o));
        await using var first = await TestClient.ConnectAsync(_server.BoundPort);
        await first.RequestNewPairingAsync("phone-1", RandomNumberGenerator.GetBytes(32));
        var pending = await requested;

        await using var second = await TestClient.ConnectAsync(_server.BoundPort);
        // A second new-pairing request arriving while the first is still pending is expected to
        // get SessionRejected with code PAIRING_FAILED.
        await second.SendAsync("PairingRequest", new { mode = "new", deviceId = "phone-2", clientNonce = PairingCrypto.ToHex(new byte[32]) });
        Assert.Equal("PAIRING_FAILED", (await second.ReadAsync("SessionRejected")).Payload.GetProperty("code").GetString());

        // A desktop rejection reaches the phone as SessionRejected, finishes with RejectedBySender
        // and stores nothing.
        pending.Reject();
        await first.ReadAsync("SessionRejected");
        Assert.Equal(PairingOutcome.RejectedBySender, await finished);
        Assert.Null(_store.Find("phone-1"));
    }

    [Fact]
    public async Task Pairing_expires_or_is_declined_by_the_phone()
    {
        var outcomes = new List<PairingOutcome>();
        // Outcomes are collected under a lock because the event is raised from server-side work;
        // the final assertion also checks their order.
        _coordinator.PairingFinished += (_, outcome) => { lock (outcomes) outcomes.Add(outcome); };
        // A second server shares the identity, store and coordinator but has a 300 ms pairing
        // timeout; nothing accepts, so its pairing expires.
        await using var quick = new ControlServer(_identity, _store, _coordinator,
            new ControlServerOptions { BindAddress = IPAddress.Loopback, Port = 0, PairingTimeout = TimeSpan.FromMilliseconds(300) });
        quick.Start();

        await using (var client = await TestClient.ConnectAsync(quick.BoundPort))
        {
            await client.RequestNewPairingAsync("phone-1", RandomNumberGenerator.GetBytes(32));
            Assert.Equal("PAIRING_EXPIRED", (await client.ReadAsync("SessionRejected")).Payload.GetProperty("code").GetString());
        }

        await using (var client = await TestClient.ConnectAsync(_server.BoundPort))
        {
            var challenge = await client.RequestNewPairingAsync("phone-2", RandomNumberGenerator.GetBytes(32));
            // The phone declines with accepted=false, which finishes as RejectedByReceiver even
            // though the desktop never answered.
            await client.SendAsync("PairingConfirm", new { pairingId = challenge.Payload.GetProperty("pairingId").GetString(), accepted = false });
            await client.ReadAsync("SessionRejected");
        }

        Assert.Equal([PairingOutcome.Expired, PairingOutcome.RejectedByReceiver], outcomes);
        // Neither the expired nor the declined pairing leaves a device in the store.
        Assert.Empty(_store.GetAll());
    }

    [Fact]
    public async Task Resume_takes_the_stored_token_and_is_refused_after_three_failures()
    {
        // Only the token survives the dropped connection; resume has to authenticate with it
        // alone.
        var (paired, token) = await PairAsync();
        await paired.DisposeAsync();

        // Each resume attempt uses a fresh connection and returns the type of the first reply.
        async Task<string> ResumeAsync(string pairingToken)
        {
            await using var client = await TestClient.ConnectAsync(_server.BoundPort);
            await client.SendAsync("PairingRequest", new { mode = "resume", deviceId = "phone-1", deviceName = "Pixel", pairingToken });
            return (await client.ReadAsync()).MessageType;
        }

        Assert.Equal("SessionAccepted", await ResumeAsync(token));
        var wrong = PairingCrypto.ToHex(new byte[32]);
        // Three resumes with an all-zero token are each rejected.
        for (int i = 0; i < 3; i++) Assert.Equal("SessionRejected", await ResumeAsync(wrong));
        // After those three failures even the correct token is rejected, so the lockout does not
        // depend on the token being right.
        Assert.Equal("SessionRejected", await ResumeAsync(token));
    }

    [Fact]
    public async Task Heartbeat_is_echoed_and_streaming_before_pairing_is_fatal()
    {
        var (client, _) = await PairAsync();
        await using (client)
        {
            await client.SendAsync("Heartbeat", new { nonce = 1234 });
            // The heartbeat reply echoes the nonce the client sent.
            Assert.Equal(1234, (await client.ReadAsync("Heartbeat")).Payload.GetProperty("nonce").GetInt64());
        }

        await using var stranger = await TestClient.ConnectAsync(_server.BoundPort);
        // StartStream on a connection that never paired draws a fatal Error with PAIRING_FAILED.
        await stranger.SendAsync("StartStream", new { });
        var error = (await stranger.ReadAsync("Error")).Payload;
        Assert.True(error.GetProperty("fatal").GetBoolean());
        Assert.Equal("PAIRING_FAILED", error.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Remote_control_is_granted_used_and_revoked()
    {
        var requested = Raised<AuthenticatedSessionInfo>(h => _server.RemoteControlRequested += h);
        var received = Raised<RemoteControlEvent>(h => _server.RemoteControlEventReceived += (_, e) => h(e));
        var revoked = Raised<string>(h => _server.RemoteControlRevoked += h);
        // The older session is paired first so that closing it later can be checked against the
        // newer session's grant.
        var (older, _) = await PairAsync("phone-0");
        var (client, _) = await PairAsync();
        await using var _c = client;
        object move = new { eventType = "MOUSE_MOVE", x = 0.5, y = 0.25 };

        await client.SendAsync("RemoteControl", move);
        // Input sent before control is requested draws an Error that is not fatal, and the session
        // stays open.
        Assert.False((await client.ReadAsync("Error")).Payload.GetProperty("fatal").GetBoolean());

        await client.SendAsync("RemoteControl", new { eventType = "REQUEST_CONTROL" });
        Assert.Equal("PENDING_APPROVAL", (await client.ReadAsync("RemoteControlStatus")).Payload.GetProperty("state").GetString());
        Assert.Equal(client.SessionId, (await requested).SessionId);

        // The grant goes to the pending requester; the third argument comes back as monitorWidth
        // in the GRANTED status.
        Assert.True(await _server.GrantRemoteControlAsync(0, 0, 2560, 1440));
        var granted = (await client.ReadAsync("RemoteControlStatus")).Payload;
        Assert.Equal(("GRANTED", 2560), (granted.GetProperty("state").GetString(), granted.GetProperty("monitorWidth").GetInt32()));
        await client.SendAsync("RemoteControl", move);
        // Both reads await the same completed task, so they see one event whose X and Y are 0.5
        // and 0.25.
        Assert.Equal((0.5, 0.25), ((await received).X, (await received).Y));

        // The superseded connection closing leaves the newer session's grant alone.
        var olderClosed = Raised<AuthenticatedSessionInfo>(h => _server.SessionDisconnected += (s, _) => h(s));
        await older.DisposeAsync();
        Assert.Equal(older.SessionId, (await olderClosed).SessionId);
        Assert.True(_server.IsRemoteControlGranted);

        // The state string is sent to the phone as-is, and the reason is what RemoteControlRevoked
        // raises.
        await _server.DenyOrRevokeRemoteControlAsync("REVOKED", "by user");
        Assert.Equal("REVOKED", (await client.ReadAsync("RemoteControlStatus")).Payload.GetProperty("state").GetString());
        Assert.Equal("by user", await revoked);

        // PING is answered with PONG even after revocation, echoing the client timestamp as
        // originalClientTimestampMs.
        await client.SendAsync("RemoteControl", new { eventType = "PING", clientTimestampMs = 77 });
        var pong = (await client.ReadAsync("RemoteControl")).Payload;
        Assert.Equal(("PONG", 77), (pong.GetProperty("eventType").GetString(), pong.GetProperty("originalClientTimestampMs").GetInt32()));
    }

    [Fact]
    public async Task Stream_config_comes_before_start_and_stop_is_sent()
    {
        var (client, _) = await PairAsync();
        await using var _c = client;
        await client.SendAsync("Heartbeat", new { nonce = 1 });
        await client.ReadAsync("Heartbeat");

        // StreamConfig must arrive before StartStream; the last argument comes back as the ssrc
        // field.
        Assert.True(await _server.SendStreamConfigAndStartAsync(1280, 720, 30, 8_000_000, 0xBEEF));
        var config = (await client.ReadAsync("StreamConfig")).Payload;
        Assert.Equal((1280, 0xBEEF), (config.GetProperty("width").GetInt32(), config.GetProperty("ssrc").GetInt32()));
        await client.ReadAsync("StartStream");

        // Stopping sends StopStream to the connected session.
        await _server.SendStopStreamAsync();
        await client.ReadAsync("StopStream");
    }
}

public class ControlFrameStreamTests
{
    [Fact]
    public async Task Frames_are_read_back_and_bad_or_cut_frames_refused()
    {
        var buffer = new MemoryStream();
        var writer = new ControlFrameStream(buffer);
        // Both envelopes are written into one buffer, so the reader must find the frame boundary
        // between them.
        await writer.WriteEnvelopeAsync("Heartbeat", "s1", new { nonce = 5 }, CancellationToken.None);
        await writer.WriteEnvelopeAsync("StopStream", "s1", new { }, CancellationToken.None);
        buffer.Position = 0;
        var reader = new ControlFrameStream(buffer);
        var first = (await reader.ReadEnvelopeAsync(TimeSpan.FromSeconds(5), CancellationToken.None))!;
        var second = (await reader.ReadEnvelopeAsync(TimeSpan.FromSeconds(5), CancellationToken.None))!;
        Assert.Equal(("Heartbeat", 5), (first.MessageType, first.Payload.GetProperty("nonce").GetInt32()));
        // Sequence numbers from one writer rise by exactly one per envelope.
        Assert.Equal(1, second.Sequence - first.Sequence);
        // Reading at a clean frame boundary at end of stream yields null rather than throwing.
        Assert.Null(await reader.ReadEnvelopeAsync(TimeSpan.FromSeconds(5), CancellationToken.None));

        // An 8-byte header made of the magic value and a length of uint.MaxValue, with no body.
        var huge = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(huge, ProtocolConstants.Magic);
        BinaryPrimitives.WriteUInt32BigEndian(huge.AsSpan(4), uint.MaxValue);
        // The error is MESSAGE_TOO_LARGE rather than end of stream, so the length is checked
        // before any body read.
        var refused = await Assert.ThrowsAsync<CrossScreen.Transport.ControlProtocolException>(() =>
            new ControlFrameStream(new MemoryStream(huge)).ReadEnvelopeAsync(TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(ProtocolErrorCode.MESSAGE_TOO_LARGE, refused.Code);

        // Cutting the header after 5 bytes throws EndOfStreamException, unlike the null returned
        // at a clean boundary.
        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            new ControlFrameStream(new MemoryStream(huge[..5])).ReadEnvelopeAsync(TimeSpan.FromSeconds(5), CancellationToken.None));
    }
}

public class MediaAndSecurityTests
{
    [Fact]
    public async Task Rtp_sender_sends_access_units_and_hears_rtcp_feedback()
    {
        // The test plays the RTP receiver on an OS-chosen loopback port.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await using var sender = new RtpH264UdpSender();
        var pli = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var report = new TaskCompletionSource<RtcpReceiverReport>(TaskCreationOptions.RunContinuationsAsynchronously);
        sender.KeyframeRequested += () => pli.TrySetResult();
        sender.ReceiverReportReceived += r => report.TrySetResult(r);
        // localRtcpPort 0 binds an ephemeral RTCP port, read back through BoundRtcpPort.
        sender.Start(IPAddress.Loopback, ((IPEndPoint)receiver.Client.LocalEndPoint!).Port, localRtcpPort: 0, ssrc: 0x1234);

        // 0x65 is an H.264 NAL header with type 5 (IDR slice), and 0x67 below is type 7 (SPS).
        var big = new byte[2000];
        big[0] = 0x65;
        byte[] sps = [0x67, 1, 2];
        for (int frame = 0; frame < 2; frame++)
        {
            // Each access unit carries an SPS and the 2000-byte IDR NAL, and the second argument
            // grows by 1,000,000 per frame.
            sender.SendAccessUnit(new EncodedAccessUnit(frame, frame * 1_000_000L, 166_666, true, [], [new(7, sps), new(5, big)], 1));
        }

        var headers = new List<RtpHeader>();
        // Two access units are expected to produce six datagrams, three per access unit.
        for (int i = 0; i < 6; i++)
        {
            var datagram = await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(RtpHeader.TryParse(datagram.Buffer, out var header, out _));
            headers.Add(header);
        }
        // Adjacent packets differ by one sequence number, including across the access unit
        // boundary.
        Assert.All(headers.Zip(headers.Skip(1)), p => Assert.Equal(1, RtpSequenceMath.SequenceDelta(p.First.SequenceNumber, p.Second.SequenceNumber)));
        // The marker bit is set only on the last packet of each access unit.
        Assert.Equal([false, false, true, false, false, true], headers.Select(h => h.Marker));
        // headers[3] is the first packet of frame 1. Its timestamp of 9000 maps 1,000,000 units of
        // the second argument to 9000 ticks of the 90 kHz RTP video clock.
        Assert.Equal(9_000u, headers[3].Timestamp);
        Assert.Equal(6, sender.GetStats().PacketsSent);

        using var feedback = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var rtcp = new IPEndPoint(IPAddress.Loopback, sender.BoundRtcpPort);
        // RTCP payload-specific feedback (type 206, format 1, picture loss indication) from sender
        // SSRC 9 naming media SSRC 0x1234, the ssrc given to Start.
        await feedback.SendAsync(new byte[] { 0x81, 206, 0, 2, 0, 0, 0, 9, 0, 0, 0x12, 0x34 }, rtcp);
        await pli.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // Receiver report (type 201, one block): reporter SSRC 9 at offset 4, the block's source
        // SSRC at offset 8, fraction lost at byte 12, 24-bit cumulative loss at 13-15 and jitter
        // at 20.
        var rr = new byte[32];
        rr[0] = 0x81; rr[1] = 201;
        BinaryPrimitives.WriteUInt32BigEndian(rr.AsSpan(4), 9);
        BinaryPrimitives.WriteUInt32BigEndian(rr.AsSpan(8), 0x1234);
        rr[12] = 13; rr[13] = 0xFF; rr[14] = 0xFF; rr[15] = 0xFF;
        BinaryPrimitives.WriteUInt32BigEndian(rr.AsSpan(20), 42);
        await feedback.SendAsync(rr, rtcp);
        var got = await report.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // The all-ones 24-bit cumulative field is read as signed, giving -1.
        Assert.Equal((9u, (byte)13, -1, 42u), (got.ReporterSsrc, got.FractionLost, got.CumulativeLost, got.Jitter));
    }

    [Fact]
    public void Adaptive_bitrate_cuts_on_loss_and_climbs_after_three_clean_reports()
    {
        var abr = new AdaptiveBitrateController(10_000_000, 4_000_000, 20_000_000);
        // Loss 13 cuts 10,000,000 by a quarter to 7,500,000; the next report with loss 4 cuts it
        // by a tenth to 6,750,000.
        Assert.Equal(7_500_000, abr.OnReceiverReport(13));
        Assert.Equal(6_750_000, abr.OnReceiverReport(4));
        // Reports with loss 0 and 3 change nothing yet, so 3 counts as clean. The third clean
        // report adds 1,000,000, giving 7,750,000.
        Assert.Null(abr.OnReceiverReport(0));
        Assert.Null(abr.OnReceiverReport(3));
        Assert.Equal(7_750_000, abr.OnReceiverReport(0));
    }

    [Fact]
    public void Rate_limiter_blocks_after_the_limit_and_frees_after_the_backoff()
    {
        var limiter = new IpAuthRateLimiter(3, TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(30));
        var ip = IPAddress.Parse("127.0.0.1");
        var t0 = DateTimeOffset.UtcNow;
        // Two failures stay under the limit of 3.
        Assert.False(limiter.RecordFailure(ip, t0));
        Assert.False(limiter.RecordFailure(ip, t0));
        // The IPv4-mapped IPv6 form counts toward the same address, so this third failure triggers
        // the block.
        Assert.True(limiter.RecordFailure(IPAddress.Parse("::ffff:127.0.0.1"), t0));
        // The block lasts 30 seconds from the failure: still blocked at 29, free at exactly 30.
        Assert.True(limiter.IsBlocked(ip, t0.AddSeconds(29)));
        Assert.False(limiter.IsBlocked(ip, t0.AddSeconds(30)));
    }

    [Fact]
    public async Task A_device_paired_while_another_is_being_saved_stays_saved()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("crossscreen-store-").FullName, "paired.json");
        var store = (InMemoryPairedDeviceStore)FilePairedDeviceStore.Open(path);
        // The store's own save is kept and wrapped, so the hook can pause it and still persist.
        var save = store.Persist!;
        var firstSaving = new ManualResetEventSlim();
        var releaseFirst = new ManualResetEventSlim();
        store.Persist = snapshot =>
        {
            // Only a one-device snapshot blocks, which holds the first Upsert inside its save.
            if (snapshot.Count == 1) { firstSaving.Set(); releaseFirst.Wait(); }
            save(snapshot);
        };
        PairedDevice Device(string id) => new(id, "Pixel", new string('0', 64), DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);

        var first = Task.Run(() => store.Upsert(Device("phone-1")));
        firstSaving.Wait(TimeSpan.FromSeconds(5));
        var second = Task.Run(() => store.Upsert(Device("phone-2")));
        // The second Upsert gets up to 200 ms while the first save is held, whether it waits or
        // finishes.
        await Task.WhenAny(second, Task.Delay(200));
        releaseFirst.Set();
        await Task.WhenAll(first, second);

        // Reopening from disk shows both devices, so the held, older one-device snapshot did not
        // overwrite the later save.
        Assert.Equal(2, FilePairedDeviceStore.Open(path).GetAll().Count);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    private sealed class XorProtector : ISecretProtector
    {
        /// <summary>
        /// XOR with one constant is its own inverse, so Unprotect restores what Protect produced.
        /// </summary>
        public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(byte[] protectedData) => Protect(protectedData);
    }

    [Fact]
    public void Identity_is_loaded_back_through_the_protector()
    {
        var dir = Directory.CreateTempSubdirectory("crossscreen-id-").FullName;
        try
        {
            // The second call reads back what the first wrote, through a new protector instance.
            using var first = DeviceIdentityFactory.LoadOrCreate(dir, "PC", new XorProtector());
            using var second = DeviceIdentityFactory.LoadOrCreate(dir, "PC", new XorProtector());
            Assert.Equal(first.DeviceId, second.DeviceId);
            Assert.Equal(first.FingerprintHex, second.FingerprintHex);
            // The private key comes back through Unprotect along with the same device id and
            // fingerprint.
            Assert.True(second.Certificate.HasPrivateKey);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
