namespace CrossScreen.Transport.Pairing;

/// <summary>
/// Outcome of a pairing attempt.
/// </summary>
public enum PairingOutcome
{
    /// <summary>
    /// Only Paired indicates success.
    /// </summary>
    Paired,
    RejectedBySender,
    RejectedByReceiver,
    Expired,
    Failed,
    Disconnected,
}
