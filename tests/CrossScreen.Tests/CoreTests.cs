/*
 * Unit tests for the control frame codec, remote control event validation, Annex B NAL splitting
 * and parameter-set caching, H.264 RTP packetization, RTCP PLI parsing and the pairing hash
 * helpers. Each test builds its input bytes or JSON by hand and checks the parsed fields or the
 * refusal code.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using CrossScreen.Core.Abstractions;
using CrossScreen.Core.Media;
using CrossScreen.Core.Protocol;

namespace CrossScreen.Tests;

public class ControlProtocolTests
{
    /// <summary>
    /// Builds the UTF-8 JSON of an envelope with session id s1, sequence 3 and timestamp 99. The
    /// version, type and raw payload text can be replaced to make bad envelopes.
    /// </summary>
    private static byte[] Envelope(int version = 1, string type = "Heartbeat", string payload = "{\"nonce\":7}") =>
        Encoding.UTF8.GetBytes($"{{\"protocolVersion\":{version},\"messageType\":\"{type}\",\"sessionId\":\"s1\",\"sequence\":3,\"timestampMs\":99,\"payload\":{payload}}}");

    /// <summary>
    /// Asserts that the frame is refused, then returns the error code for the caller to compare.
    /// </summary>
    private static ProtocolErrorCode Refusal(byte[] frame)
    {
        var result = ControlProtocol.DecodeAndParseFrame(frame);
        Assert.False(result.IsSuccess);
        return result.ErrorCode;
    }

    [Fact]
    public void Frame_round_trips_to_its_envelope()
    {
        var frame = ControlProtocol.EncodeFrame(Envelope());
        // The frame opens with the protocol magic as a big-endian 32-bit word.
        Assert.Equal(0x43534331u, BinaryPrimitives.ReadUInt32BigEndian(frame));

        var result = ControlProtocol.DecodeAndParseFrame(frame);

        Assert.True(result.IsSuccess);
        Assert.Equal(ProtocolErrorCode.None, result.ErrorCode);
        var env = result.Value!;
        Assert.Equal(("Heartbeat", "s1", 3L, 99L), (env.MessageType, env.SessionId, env.Sequence, env.TimestampMs));
        Assert.Equal(7, env.Payload.GetProperty("nonce").GetInt32());
    }

    [Fact]
    public void Bad_frames_are_refused_with_their_codes()
    {
        var badMagic = ControlProtocol.EncodeFrame(Envelope());
        // Overwriting the first magic byte turns the frame into MALFORMED_MESSAGE.
        badMagic[0] = (byte)'X';
        Assert.Equal(ProtocolErrorCode.MALFORMED_MESSAGE, Refusal(badMagic));

        // This is a bare 8-byte header declaring one byte over the maximum. The expected code is
        // MESSAGE_TOO_LARGE, not the truncation error.
        var tooLarge = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(tooLarge, ProtocolConstants.Magic);
        BinaryPrimitives.WriteUInt32BigEndian(tooLarge.AsSpan(4), ProtocolConstants.MaxMessagePayload + 1);
        Assert.Equal(ProtocolErrorCode.MESSAGE_TOO_LARGE, Refusal(tooLarge));

        var full = ControlProtocol.EncodeFrame(Envelope());
        // Cutting the last five bytes leaves fewer payload bytes than the header declares.
        Assert.Equal(ProtocolErrorCode.MALFORMED_MESSAGE, Refusal(full[..^5]));
        // 0xC3 must be followed by a continuation byte, and 0x28 is not one, so the payload is not
        // valid UTF-8.
        Assert.Equal(ProtocolErrorCode.INVALID_UTF8, Refusal(ControlProtocol.EncodeFrame([0x7B, 0xC3, 0x28, 0x7D])));
        // Version 2, an unknown message type and a payload that is an array instead of an object
        // are each refused.
        Assert.Equal(ProtocolErrorCode.UNSUPPORTED_PROTOCOL_VERSION, Refusal(ControlProtocol.EncodeFrame(Envelope(version: 2))));
        Assert.Equal(ProtocolErrorCode.MALFORMED_MESSAGE, Refusal(ControlProtocol.EncodeFrame(Envelope(type: "Teleport"))));
        Assert.Equal(ProtocolErrorCode.MALFORMED_MESSAGE, Refusal(ControlProtocol.EncodeFrame(Envelope(payload: "[1]"))));
    }
}

public class RemoteControlProtocolTests
{
    /// <summary>
    /// Parses the JSON text and runs its root element through ParseAndValidate.
    /// </summary>
    private static ProtocolResult<RemoteControlEvent> Parse(string json) =>
        RemoteControlProtocol.ParseAndValidate(JsonDocument.Parse(json).RootElement);

    private static RemoteControlEvent Valid(string json)
    {
        var result = Parse(json);
        // ErrorDetail is the assertion message, so a failing case shows why it was refused.
        Assert.True(result.IsSuccess, result.ErrorDetail);
        return result.Value!;
    }

    [Fact]
    public void Valid_events_are_parsed_into_their_fields()
    {
        var relative = Valid("""{"eventType":"MOUSE_MOVE","relative":true,"dx":-12.5,"dy":40}""");
        Assert.Equal((true, -12.5, 40.0), (relative.Relative, relative.Dx, relative.Dy));

        // When relative is absent, the move is absolute and is read from x and y.
        var absolute = Valid("""{"eventType":"MOUSE_MOVE","x":0.25,"y":1}""");
        Assert.Equal((false, 0.25, 1.0), (absolute.Relative, absolute.X, absolute.Y));

        var scroll = Valid("""{"eventType":"MOUSE_SCROLL","deltaX":-120,"deltaY":240}""");
        Assert.Equal((-120, 240), (scroll.DeltaX, scroll.DeltaY));

        var combo = Valid("""{"eventType":"KEY_COMBINATION","keyCodes":[17,16,27]}""");
        Assert.Equal([17, 16, 27], combo.KeyCodes!);

        Assert.Equal("héllo\n", Valid("""{"eventType":"TEXT_INPUT","text":"héllo\n"}""").Text);
    }

    [Fact]
    public void Values_out_of_bounds_are_refused()
    {
        // An x of 1.5 is refused while a y of 1 was accepted above, so the absolute range includes
        // 1.
        Assert.Equal(ProtocolErrorCode.MALFORMED_MESSAGE, Parse("""{"eventType":"MOUSE_MOVE","x":1.5,"y":0}""").ErrorCode);
        // dx 4097, deltaY 2401, keyCode 255, five key codes and 257 characters of text each exceed
        // a limit on their field.
        Assert.False(Parse("""{"eventType":"MOUSE_MOVE","relative":true,"dx":4097,"dy":0}""").IsSuccess);
        Assert.False(Parse("""{"eventType":"MOUSE_SCROLL","deltaY":2401}""").IsSuccess);
        Assert.False(Parse("""{"eventType":"KEY_DOWN","keyCode":255}""").IsSuccess);
        Assert.False(Parse("""{"eventType":"KEY_COMBINATION","keyCodes":[1,2,3,4,5]}""").IsSuccess);
        Assert.False(Parse($$"""{"eventType":"TEXT_INPUT","text":"{{new string('a', 257)}}"}""").IsSuccess);
    }

    [Theory]
    [InlineData("REQUEST_CONTROL")]
    [InlineData("DISABLE_REMOTE_CONTROL")]
    [InlineData("KEEP_ALIVE")]
    public void Control_negotiation_events_need_no_fields(string type)
    {
        // The event type name is placed into the JSON, and ToString on the parsed enum must give
        // the same name back.
        var ev = Valid($$"""{"eventType":"{{type}}"}""");
        Assert.Equal(type, ev.EventType.ToString());
        Assert.False(ev.RequiresControlPermission);
    }

    [Fact]
    public void Only_input_events_need_control_permission()
    {
        // Makes an event with only its type for every enum value and keeps those that need
        // permission. The expected list follows the order that Enum.GetValues returns.
        var input = Enum.GetValues<RemoteControlEventType>().Where(t => new RemoteControlEvent(t).RequiresControlPermission);
        Assert.Equal(
            ["MOUSE_MOVE", "MOUSE_BUTTON_DOWN", "MOUSE_BUTTON_UP", "MOUSE_SCROLL", "KEY_DOWN", "KEY_UP", "KEY_COMBINATION", "TEXT_INPUT", "RELEASE_ALL_INPUTS"],
            input.Select(t => t.ToString()));
    }
}

public class AnnexBNalParserTests
{
    /// <summary>
    /// The low five bits of each first byte give NAL types 7, 8 and 5.
    /// </summary>
    private static readonly byte[] Sps = [0x67, 0x42, 0x00, 0x1F];
    private static readonly byte[] Pps = [0x68, 0xCE, 0x3C, 0x80];
    private static readonly byte[] Idr = [0x65, 0x88, 0x84, 0x00, 0x21];

    [Fact]
    public void Units_are_split_on_three_and_four_byte_start_codes()
    {
        // The stream mixes four-byte and three-byte start codes.
        byte[] stream = [0, 0, 0, 1, .. Sps, 0, 0, 1, .. Pps, 0, 0, 0, 1, .. Idr];

        var units = AnnexBNalParser.ParseNalUnits(stream);

        Assert.Equal([7, 8, 5], units.Select(u => (int)u.NalType));
        Assert.Equal([Sps, Pps, Idr], units.Select(u => u.Data));
        // BuildAnnexB writes every unit with a four-byte start code, so the three-byte one comes
        // back as four bytes.
        Assert.Equal([0, 0, 0, 1, .. Sps, 0, 0, 0, 1, .. Pps, 0, 0, 0, 1, .. Idr], AnnexBNalParser.BuildAnnexB(units));
    }

    [Fact]
    public void Cached_parameter_sets_go_before_an_idr_that_lacks_them()
    {
        byte[]? sps = null, pps = null;
        var first = AnnexBNalParser.ParseNalUnits([0, 0, 0, 1, .. Sps, 0, 0, 0, 1, .. Pps, 0, 0, 0, 1, .. Idr]);
        // A unit list that already has SPS and PPS is returned as the same list object, and its
        // sets are kept in sps and pps for later calls.
        Assert.Same(first, AnnexBNalParser.NormalizeWithParameterSets(first, ref sps, ref pps));

        var idrOnly = AnnexBNalParser.ParseNalUnits([0, 0, 0, 1, .. Idr]);
        // An IDR on its own gets the kept SPS and PPS placed in front of it.
        var normalized = AnnexBNalParser.NormalizeWithParameterSets(idrOnly, ref sps, ref pps);
        Assert.Equal([7, 8, 5], normalized.Select(u => (int)u.NalType));
        Assert.True(AnnexBNalParser.ContainsIdr(normalized));

        // 0x41 has type 1, a non-IDR slice, so nothing is added and the same list is returned.
        var delta = AnnexBNalParser.ParseNalUnits([0, 0, 0, 1, 0x41, 0x9A]);
        Assert.Same(delta, AnnexBNalParser.NormalizeWithParameterSets(delta, ref sps, ref pps));
        Assert.False(AnnexBNalParser.ContainsIdr(delta));
    }
}

public class RtpAndRtcpTests
{
    [Fact]
    public void A_small_nal_fits_one_packet()
    {
        // Four bytes fit within 1150, so the single packet's payload is the NAL itself.
        byte[] nal = [0x65, 1, 2, 3];
        var packet = Assert.Single(H264RtpPacketizer.PacketizeNalUnit(nal, 1150, 10, 900, 0xABCD, 96, markerOnLast: true));
        Assert.Equal(nal, packet.Payload);
        Assert.Equal((10, true, 96, 0xABCDu, 900u), (packet.Header.SequenceNumber, packet.Header.Marker, packet.Header.PayloadType, packet.Header.Ssrc, packet.Header.Timestamp));
    }

    [Fact]
    public void A_large_nal_is_split_into_fu_a_fragments_that_rebuild_it()
    {
        // The header byte 0x65 gives type 5 and NRI bits 0x60.
        var nal = new byte[3000];
        new Random(1).NextBytes(nal);
        nal[0] = 0x65;

        // At 1150 bytes per packet, each fragment carries 1148 NAL bytes after its two-byte
        // prefix. The 2999 bytes after the header split as 1148, 1148 and 703, giving three
        // packets numbered 65534, 65535 and then 0 after the wrap.
        var packets = H264RtpPacketizer.PacketizeNalUnit(nal, 1150, 65534, 0, 1, 96, markerOnLast: true);

        Assert.Equal([65534, 65535, 0], packets.Select(p => (int)p.Header.SequenceNumber));
        Assert.All(packets, p => Assert.InRange(p.Payload.Length, 3, 1150));
        // Every FU indicator keeps 0x60 from the NAL header and adds type 28.
        Assert.All(packets, p => Assert.Equal(0x60 | 28, p.Payload[0]));
        // 0x85 is the start bit plus type 5, 0x05 is a middle fragment, and 0x45 is the end bit
        // plus type 5.
        Assert.Equal([0x85, 0x05, 0x45], packets.Select(p => (int)p.Payload[1]));
        Assert.Equal([false, false, true], packets.Select(p => p.Header.Marker));
        // Rebuilds the header byte from the indicator's top three bits and the FU header's type,
        // then appends each fragment's bytes after its two-byte prefix.
        byte[] rebuilt = [(byte)((packets[0].Payload[0] & 0xE0) | (packets[0].Payload[1] & 0x1F)), .. packets.SelectMany(p => p.Payload[2..])];
        Assert.Equal(nal, rebuilt);

        // With markerOnLast false, no packet carries the marker.
        Assert.DoesNotContain(H264RtpPacketizer.PacketizeNalUnit(nal, 1150, 0, 0, 1, 96, markerOnLast: false), p => p.Header.Marker);
    }

    [Fact]
    public void A_pli_is_parsed_and_other_packets_refused()
    {
        // 0x81 is version 2 with FMT 1, 206 is payload-specific feedback, and the length is 2. The
        // sender SSRC is 9 and the media SSRC is 0x12345678.
        byte[] pli = [0x81, 206, 0, 2, 0, 0, 0, 9, 0x12, 0x34, 0x56, 0x78];
        Assert.True(RtcpPliPacket.TryParse(pli, out var parsed));
        Assert.Equal((9u, 0x12345678u), (parsed.SenderSsrc, parsed.MediaSsrc));

        // The first eight bytes alone are too short, and the same bytes with packet type 201 are
        // refused for their type.
        Assert.False(RtcpPliPacket.TryParse(pli[..8], out _));
        byte[] receiverReport = [0x81, 201, .. pli[2..]];
        Assert.False(RtcpPliPacket.TryParse(receiverReport, out _));
    }
}

public class PairingCryptoTests
{
    [Fact]
    public void Hex_round_trips_and_bad_hex_is_refused()
    {
        byte[] bytes = [0x00, 0xAB, 0xFF];
        Assert.Equal("00abff", PairingCrypto.ToHex(bytes));
        // Mixed-case hex is accepted, while a non-hex character or a length other than 6
        // characters is refused.
        Assert.True(PairingCrypto.TryFromHex("00ABff", 3, out var back));
        Assert.Equal(bytes, back);
        Assert.False(PairingCrypto.TryFromHex("zz00ab", 3, out _));
        Assert.False(PairingCrypto.TryFromHex("00ab", 3, out _));
    }

    [Fact]
    public void A_token_is_verified_against_its_stored_hash()
    {
        var token = new byte[PairingCrypto.TokenBytes];
        token[0] = 42;
        var stored = PairingCrypto.TokenHash(token);

        Assert.True(PairingCrypto.VerifyToken(PairingCrypto.ToHex(token), stored));
        // Changing one byte after the hash is stored makes verification fail.
        token[1] = 1;
        Assert.False(PairingCrypto.VerifyToken(PairingCrypto.ToHex(token), stored));
    }

    [Fact]
    public void The_short_code_depends_on_every_input()
    {
        // The nonces here are only one byte each, since ShortAuthenticationString does not check
        // their lengths.
        var fingerprint = PairingCrypto.CertificateFingerprint([1, 2, 3]);
        byte[] client = [4], server = [5], otherServer = [6];

        var code = PairingCrypto.ShortAuthenticationString(fingerprint, client, server);

        // D6 pads with zeros, so the code always has six digits even when the value is below
        // 100000.
        Assert.Matches("^[0-9]{6}$", code);
        Assert.Equal(code, PairingCrypto.ShortAuthenticationString(fingerprint, client, server));
        // Changing only the server nonce changes the code for these inputs; with a million
        // possible codes, other inputs can still collide.
        Assert.NotEqual(code, PairingCrypto.ShortAuthenticationString(fingerprint, client, otherServer));
    }
}
