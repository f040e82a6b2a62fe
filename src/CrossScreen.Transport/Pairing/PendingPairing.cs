/*
 * Holds one pairing request awaiting a user decision: the client's id and name, the Sas string,
 * the remote endpoint and the expiry. Accept and Reject settle an internal task once, and later
 * calls return false. Decision exposes that task, and its continuations run asynchronously so the
 * caller of Accept does not run awaiting code inline.
 */
using System;
using System.Net;
using System.Threading.Tasks;

namespace CrossScreen.Transport.Pairing;

public sealed class PendingPairing
{
    private readonly TaskCompletionSource<bool> _decision =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal PendingPairing(string pairingId, string clientDeviceId, string clientDeviceName,
        string sas, IPEndPoint remote, DateTimeOffset expiresAt)
    {
        PairingId = pairingId;
        ClientDeviceId = clientDeviceId;
        ClientDeviceName = clientDeviceName;
        Sas = sas;
        RemoteEndPoint = remote;
        ExpiresAt = expiresAt;
    }

    public string PairingId { get; }
    public string ClientDeviceId { get; }
    public string ClientDeviceName { get; }
    public string Sas { get; }
    public IPEndPoint RemoteEndPoint { get; }
    public DateTimeOffset ExpiresAt { get; }

    // null while the pairing is unresolved.
    public PairingOutcome? Outcome { get; internal set; }

    public bool Accept() => _decision.TrySetResult(true);

    public bool Reject() => _decision.TrySetResult(false);

    internal Task<bool> Decision => _decision.Task;
}
