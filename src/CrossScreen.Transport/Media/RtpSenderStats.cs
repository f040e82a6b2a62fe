namespace CrossScreen.Transport.Media;

/// <summary>Snapshot of the sender transport counters.</summary>
public sealed record RtpSenderStats(
    long PacketsSent,
    long BytesSent,
    long AccessUnitsSent,
    long PliRequestsReceived,
    long ReceiverReportsReceived,
    uint Ssrc);
