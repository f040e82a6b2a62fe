/*
 * Runs a new pairing on the control connection. It reserves the pairing slot with the coordinator,
 * checks the client nonce, sends a challenge carrying a server nonce and the certificate
 * fingerprint, and publishes the pending pairing for the desktop to decide.
 * AwaitPairingOutcomeAsync then waits for both the desktop's decision and the client's
 * PairingConfirm until the deadline. On success a random token is stored only as its hash, and the
 * token itself goes to the client in SessionAccepted. Once the slot is held, the finally releases
 * it on every path.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using CrossScreen.Core.Protocol;
using CrossScreen.Transport.Pairing;

namespace CrossScreen.Transport.Control;

public sealed partial class ControlServer
{
    /// <summary>
    /// New pairing: PairingChallenge out, the desktop user and the client each accept the same
    /// short authentication string, then SessionAccepted with a token for later resumes. Returns
    /// null after SessionRejected has been sent (or the client has gone).
    /// </summary>
    private async Task<AuthenticatedSessionInfo?> HandleNewPairingAsync(
        ControlFrameStream frames,
        JsonElement payload,
        string clientDeviceId,
        string clientDeviceName,
        IPEndPoint remote,
        CancellationToken ct)
    {
        var pairingId = Guid.NewGuid().ToString("N");
        // This return lies outside the try, so EndPairing is never called for an id that did not
        // get the slot.
        if (!_coordinator.TryBeginPairing(pairingId))
        {
            await SendRejectedAsync(frames, ProtocolErrorCode.PAIRING_FAILED, "Another pairing is already in progress.", ct);
            return null;
        }

        try
        {
            // The nonce must be hex for exactly NonceBytes bytes (64 characters); anything else is
            // rejected as MALFORMED_MESSAGE.
            if (!PairingCrypto.TryFromHex(GetString(payload, "clientNonce"), PairingCrypto.NonceBytes, out var clientNonce))
            {
                await SendRejectedAsync(frames, ProtocolErrorCode.MALFORMED_MESSAGE, "Invalid clientNonce.", ct);
                return null;
            }

            var serverNonce = RandomNumberGenerator.GetBytes(PairingCrypto.NonceBytes);
            var timeout = _options.PairingTimeout;
            // The expected code is computed now from the fingerprint and both nonces, and is kept
            // in the pending pairing together with its absolute expiry time.
            var pending = new PendingPairing(pairingId, clientDeviceId, clientDeviceName,
                PairingCrypto.ShortAuthenticationString(_identity.Fingerprint, clientNonce, serverNonce),
                remote, DateTimeOffset.UtcNow + timeout);

            // The session id is empty because no session exists yet. The cast truncates
            // expiresInSeconds, so a 60.9 second timeout would show 60.
            await frames.WriteEnvelopeAsync("PairingChallenge", "", new
            {
                pairingId,
                serverNonce = PairingCrypto.ToHex(serverNonce),
                certFingerprintSha256 = _identity.FingerprintHex,
                expiresInSeconds = (int)timeout.TotalSeconds
            }, ct);

            PairingOutcome outcome;
            try
            {
                // If publishing or waiting throws, the pairing is marked Failed before the
                // exception is rethrown.
                _coordinator.Publish(pending);
                outcome = await AwaitPairingOutcomeAsync(frames, pending, timeout, ct);
            }
            catch
            {
                _coordinator.Finish(pending, PairingOutcome.Failed);
                throw;
            }

            // Disconnected sends nothing because the client is gone. Expired maps to
            // PAIRING_EXPIRED, and every other non-paired outcome maps to PAIRING_FAILED.
            if (outcome != PairingOutcome.Paired)
            {
                _coordinator.Finish(pending, outcome);
                if (outcome != PairingOutcome.Disconnected)
                {
                    await SendRejectedAsync(frames,
                        outcome == PairingOutcome.Expired ? ProtocolErrorCode.PAIRING_EXPIRED : ProtocolErrorCode.PAIRING_FAILED,
                        $"Pairing ended: {outcome}.", ct);
                }
                return null;
            }

            var token = RandomNumberGenerator.GetBytes(PairingCrypto.TokenBytes);
            var now = DateTimeOffset.UtcNow;
            // Only the hex SHA-256 of the token is stored. The raw token is sent once below, and a
            // later token is checked against this hash.
            _pairedStore.Upsert(new PairedDevice(clientDeviceId, clientDeviceName,
                PairingCrypto.ToHex(PairingCrypto.TokenHash(token)), now, now, LastIpAddress: remote.Address.ToString()));
            _coordinator.Finish(pending, outcome);

            // The session id is a fresh GUID, separate from the pairing id.
            var sessionId = Guid.NewGuid().ToString();
            await frames.WriteEnvelopeAsync("SessionAccepted", sessionId, new
            {
                sessionId,
                senderDeviceId = _identity.DeviceId,
                certFingerprintSha256 = _identity.FingerprintHex,
                pairingToken = PairingCrypto.ToHex(token)
            }, ct);
            return new AuthenticatedSessionInfo(sessionId, clientDeviceId, clientDeviceName, remote, now);
        }
        finally
        {
            _coordinator.EndPairing(pairingId);
        }
    }

    /// <summary>
    /// Waits for the desktop's decision and the client's PairingConfirm, in either order, until
    /// the pairing expires.
    /// </summary>
    private static async Task<PairingOutcome> AwaitPairingOutcomeAsync(
        ControlFrameStream frames, PendingPairing pending, TimeSpan timeout, CancellationToken ct)
    {
        // The confirm read starts before the wait, so the decision and the confirm can finish in
        // either order.
        var confirm = WaitClientConfirmAsync(frames, pending.PairingId, timeout, ct);
        // A desktop rejection ends the pairing at once only when it comes first. An approval that
        // comes first still waits for the client's confirm.
        if (await Task.WhenAny(confirm, pending.Decision) == pending.Decision && !pending.Decision.Result)
        {
            // The confirm read is left behind; its end (the socket closing) is observed here.
            _ = confirm.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return PairingOutcome.RejectedBySender;
        }

        try
        {
            // A client confirm that says no gives RejectedByReceiver without waiting for the
            // desktop.
            if (!await confirm) return PairingOutcome.RejectedByReceiver;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation that did not come from ct is the read timeout, so it is reported as
            // Expired.
            return PairingOutcome.Expired;
        }
        catch (IOException)
        {
            // An I/O failure on the stream counts as the client having gone.
            return PairingOutcome.Disconnected;
        }

        try
        {
            // The remaining time is floored at zero. If the confirm arrived after ExpiresAt,
            // WaitAsync with zero succeeds only if the decision is already done, and otherwise
            // throws TimeoutException.
            var left = pending.ExpiresAt - DateTimeOffset.UtcNow;
            return await pending.Decision.WaitAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero, ct)
                ? PairingOutcome.Paired
                : PairingOutcome.RejectedBySender;
        }
        catch (TimeoutException)
        {
            return PairingOutcome.Expired;
        }
    }
}
