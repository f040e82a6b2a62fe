using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CrossScreen.Core;
using CrossScreen.Core.Abstractions;
using CrossScreen.Core.Protocol;

namespace CrossScreen.Transport.Media;

/// <summary>
/// Sender-side RTP/H.264 transport: fragments access units into RFC 6184 packets, sends them with the
/// sender's UDP socket, and listens for RTCP feedback (PLI → request a keyframe) on a local RTCP port.
/// Sequence numbers are continued across access units within one streaming session.
/// </summary>
public sealed class RtpH264UdpSender : IAsyncDisposable
{
    private readonly IMediaPacketProtector _protector;
    private readonly int _maxRtpPayloadBytes;
    private readonly byte _payloadType;
    private readonly ITransportLog _log;
    private UdpClient? _rtpSocket;
    private UdpClient? _rtcpSocket;
    private IPEndPoint? _remoteRtpEndPoint;
    private CancellationTokenSource? _cts;
    private Task? _rtcpLoop;
    private ushort _sequenceNumber;
    private uint _ssrc;
    private long _packetsSent;
    private long _bytesSent;
    private long _accessUnitsSent;
    private long _pliReceived;
    private long _rrReceived;

    public RtpH264UdpSender(
        IMediaPacketProtector? protector = null,
        int maxRtpPayloadBytes = ProtocolConstants.ConservativeMaxRtpPayloadBytes,
        byte payloadType = ProtocolConstants.DefaultH264PayloadType,
        ITransportLog? log = null)
    {
        _protector = protector ?? new DevUnencryptedMediaProtector();
        // Payload size is held to 256..1150 bytes, so a value like 1400 becomes 1150 and 100
        // becomes 256; every RTP datagram is this payload plus the 12-byte header and whatever the
        // protector adds.
        _maxRtpPayloadBytes = Math.Clamp(maxRtpPayloadBytes, 256, ProtocolConstants.ConservativeMaxRtpPayloadBytes);
        _payloadType = payloadType;
        _log = log ?? NullTransportLog.Instance;
    }

    public bool IsRunning => _cts is { IsCancellationRequested: false };
    public uint Ssrc => _ssrc;
    public int BoundRtcpPort { get; private set; }

    /// <summary>Fires (on a background thread) when the receiver asks for a keyframe via RTCP PLI.</summary>
    public event Action? KeyframeRequested;

    /// <summary>Fires (on a background thread) when the receiver reports stats (RTCP RR).</summary>
    public event Action<RtcpReceiverReport>? ReceiverReportReceived;

    /// <summary>Snapshot of the sender transport counters.</summary>
    public RtpSenderStats GetStats() => new(
        Interlocked.Read(ref _packetsSent),
        Interlocked.Read(ref _bytesSent),
        Interlocked.Read(ref _accessUnitsSent),
        Interlocked.Read(ref _pliReceived),
        Interlocked.Read(ref _rrReceived),
        _ssrc);

    /// <summary>
    /// Opens the send + RTCP-listen sockets and starts the RTCP feedback loop.
    /// </summary>
    /// <param name="remoteAddress">Receiver IP.</param>
    /// <param name="remoteRtpPort">Receiver RTP port.</param>
    /// <param name="localRtcpPort">Local port to bind for incoming RTCP/PLI.</param>
    /// <param name="ssrc">SSRC for this stream; a random non-zero value when omitted.</param>
    public void Start(IPAddress remoteAddress, int remoteRtpPort = CrossScreenDefaults.MediaRtpUdpPort, int localRtcpPort = CrossScreenDefaults.FeedbackRtcpUdpPort, uint? ssrc = null)
    {
        if (IsRunning)
        {
            return;
        }

        // Next(1, int.MaxValue) yields 1..2^31-2, so a generated SSRC is never zero and never has
        // its top bit set; a caller-supplied SSRC is used as given.
        _ssrc = ssrc ?? (uint)Random.Shared.Next(1, int.MaxValue);
        // A random starting sequence number; Next excludes its upper bound, so 65535 is never the
        // first value.
        _sequenceNumber = (ushort)Random.Shared.Next(0, 65535);
        _remoteRtpEndPoint = new IPEndPoint(remoteAddress, remoteRtpPort);
        // Counters restart on every Start, so stats describe only the current session.
        Interlocked.Exchange(ref _packetsSent, 0);
        Interlocked.Exchange(ref _bytesSent, 0);
        Interlocked.Exchange(ref _accessUnitsSent, 0);
        Interlocked.Exchange(ref _pliReceived, 0);
        Interlocked.Exchange(ref _rrReceived, 0);

        // Fire-and-forget UDP: a single frame's burst routinely produces more datagrams than the kernel's
        // default ~64 KB send buffer, and excess sends throw SocketException. A 2 MB buffer absorbs frame
        // bursts.
        _rtpSocket = new UdpClient(AddressFamily.InterNetwork);
        _rtpSocket.Client.SendBufferSize = 2 * 1024 * 1024;
        var rtcp = new UdpClient(AddressFamily.InterNetwork);
        // ReuseAddress lets the RTCP port be bound again right after a previous session closed it.
        rtcp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try
        {
            rtcp.Client.Bind(new IPEndPoint(IPAddress.Any, localRtcpPort));
        }
        catch
        {
            // A port that cannot be bound leaves no socket of this session open.
            rtcp.Dispose();
            _rtpSocket.Dispose();
            _rtpSocket = null;
            throw;
        }
        _rtcpSocket = rtcp;
        // Read back from the socket so that passing port 0 reports the port the OS actually
        // assigned.
        BoundRtcpPort = ((IPEndPoint)rtcp.Client.LocalEndPoint!).Port;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // The loop reads _rtcpSocket on each pass, so StopAsync nulling and closing it ends the
        // loop even if the token check is missed.
        _rtcpLoop = Task.Run(() => RtcpReceiveLoopAsync(remoteAddress, token), token);
        _log.Info($"RTP/H.264 sender started -> {remoteAddress}:{remoteRtpPort} (SSRC=0x{_ssrc:X8}, RTCP listen={BoundRtcpPort}).");
    }

    /// <summary>
    /// Packetizes the access unit and sends its RTP packets synchronously from the caller. Call this from
    /// the single encoder/sender thread in arrival order so every RTP packet reaches the socket in send
    /// order (RFC 3550 §5 / RFC 6184 §5.1 — FU-A reassembly assumes reliable, in-order delivery). A spawned
    /// task here would race a subsequent frame's task onto the wire.
    /// </summary>
    public void SendAccessUnit(EncodedAccessUnit accessUnit)
    {
        // The socket and endpoint are read once, since StopAsync may null them from another thread.
        var socket = _rtpSocket;
        var remote = _remoteRtpEndPoint;
        if (!IsRunning || socket is null || remote is null)
        {
            return;
        }
        // An access unit with no NAL units sends nothing and is not counted.
        if (accessUnit.NalUnits.Count == 0)
        {
            return;
        }

        // 90 kHz video clock derived from the 100 ns capture timestamp; sample timestamps mod 2^32.
        var rtpTimestamp = (uint)(accessUnit.Timestamp100Ns * ProtocolConstants.H264ClockRateHz / TimeSpan.TicksPerSecond);
        for (var i = 0; i < accessUnit.NalUnits.Count; i++)
        {
            var nal = accessUnit.NalUnits[i];
            if (nal.Data.Length == 0)
            {
                // Empty NAL units are skipped without consuming sequence numbers.
                continue;
            }
            // Only the final NAL unit of the access unit may carry the RTP marker bit; if the last
            // entry is empty, no packet gets it.
            var isLast = i == accessUnit.NalUnits.Count - 1;
            var packets = H264RtpPacketizer.PacketizeNalUnit(
                nal.Data,
                _maxRtpPayloadBytes,
                _sequenceNumber,
                rtpTimestamp,
                _ssrc,
                _payloadType,
                isLast);
            // Advance by the packets produced so the next NAL continues the sequence; the ushort
            // cast wraps 65535 to 0 as RTP expects. Numbers are consumed even for packets whose
            // send later fails, so the receiver sees that as loss.
            _sequenceNumber = (ushort)(_sequenceNumber + packets.Count);
            foreach (var packet in packets)
            {
                // Fixed 12-byte RTP header (no CSRCs or extensions) followed by the payload.
                var raw = new byte[ProtocolConstants.RtpFixedHeaderBytes + packet.Payload.Length];
                packet.Header.WriteTo(raw);
                packet.Payload.CopyTo(raw, ProtocolConstants.RtpFixedHeaderBytes);
                var protectedDatagram = _protector.ProtectRtp(raw);
                try
                {
                    socket.Send(protectedDatagram, protectedDatagram.Length, remote);
                    Interlocked.Increment(ref _packetsSent);
                    // Byte count is the protected datagram length, including any protection
                    // overhead.
                    Interlocked.Add(ref _bytesSent, protectedDatagram.Length);
                }
                catch (SocketException)
                {
                    // Likely transient (send buffer momentarily full under bursts). Dropping one datagram is
                    // tolerated by the RTP/FU reassembly + the receiver's keyframe-request recovery.
                }
                catch (ObjectDisposedException)
                {
                    // StopAsync closed the socket while this access unit was being sent.
                    return;
                }
            }
        }
        // Counted once per access unit even when some of its datagrams were dropped.
        Interlocked.Increment(ref _accessUnitsSent);
    }

    private async Task RtcpReceiveLoopAsync(IPAddress expectedPeer, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var client = _rtcpSocket;
            if (client is null)
            {
                break;
            }
            try
            {
                var result = await client.ReceiveAsync(ct);
                // Feedback from any address other than the receiver is ignored; when the receiver
                // is a loopback address, every source is accepted.
                if (!result.RemoteEndPoint.Address.Equals(expectedPeer)
                    && !IPAddress.IsLoopback(expectedPeer))
                {
                    continue;
                }
                var raw = _protector.UnprotectRtcp(result.Buffer);
                // 8 bytes is the smallest RTCP feedback packet (header plus sender SSRC); shorter
                // or unprotectable input is dropped.
                if (raw is null || raw.Length < 8)
                {
                    continue;
                }
                // Feedback for a different SSRC, such as from an earlier session, is ignored.
                if (RtcpPliPacket.TryParse(raw, out var pli) && pli.MediaSsrc == _ssrc)
                {
                    Interlocked.Increment(ref _pliReceived);
                    // Handlers run on this loop's thread; an exception thrown by one is not caught
                    // here and ends the loop.
                    KeyframeRequested?.Invoke();
                    continue;
                }
                if (TryParseReceiverReport(raw, out var rr) && rr.MediaSsrc == _ssrc)
                {
                    Interlocked.Increment(ref _rrReceived);
                    ReceiverReportReceived?.Invoke(rr);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (SocketException)
            {
                // Transient (e.g. ICMP port-unreachable surfaced as a socket error). Keep listening.
            }
        }
    }

    public static bool TryParseReceiverReport(ReadOnlySpan<byte> data, out RtcpReceiverReport report)
    {
        report = null!;
        // 32 bytes = 8-byte RR header plus one 24-byte report block; only the first block is read
        // even when rc is larger.
        if (data.Length < 32)
        {
            return false;
        }
        var version = (data[0] >> 6) & 0x3;
        var rc = data[0] & 0x1F;
        var packetType = data[1];
        // Version 2, packet type 201 (Receiver Report) and at least one report block are required.
        if (version != ProtocolConstants.RtpVersion || packetType != ProtocolConstants.RtcpReceiverReportPt || rc < 1)
        {
            return false;
        }
        var reporterSsrc = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(4, 4));
        var mediaSsrc = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(8, 4));
        var fractionLost = data[12];
        var cumulativeLost = (data[13] << 16) | (data[14] << 8) | data[15];
        // Cumulative lost is a signed 24-bit value; sign-extend it, so 0xFFFFFF reads as -1.
        if ((cumulativeLost & 0x800000) != 0)
        {
            cumulativeLost |= unchecked((int)0xFF000000);
        }
        var highestSeq = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4));
        var jitter = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
        var lsr = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(24, 4));
        var dlsr = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(28, 4));
        report = new RtcpReceiverReport(reporterSsrc, mediaSsrc, fractionLost, cumulativeLost, highestSeq, jitter, lsr, dlsr);
        return true;
    }

    public async Task StopAsync()
    {
        if (_cts is null)
        {
            return;
        }
        // Cancel before closing sockets so the loop treats the resulting exceptions as shutdown,
        // not transient errors.
        await _cts.CancelAsync();
        try { _rtcpSocket?.Close(); } catch { }
        try { _rtcpSocket?.Dispose(); } catch { }
        try { _rtpSocket?.Close(); } catch { }
        try { _rtpSocket?.Dispose(); } catch { }
        _rtcpSocket = null;
        _rtpSocket = null;
        if (_rtcpLoop is not null)
        {
            // Awaited after the sockets close so a pending ReceiveAsync has already been released.
            try { await _rtcpLoop; } catch { }
        }
        _rtcpLoop = null;
        _cts.Dispose();
        _cts = null;
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
