/*
 * Allows one pairing at a time and limits resume failures per source address. TryBeginPairing
 * claims the single slot by id, and EndPairing frees it only for that same id. Publish hands a
 * request to subscribers; Finish records the outcome, settles any undecided request as rejected
 * and raises PairingFinished. Failure times are kept per address in a queue that is pruned to the
 * window, all under one lock.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CrossScreen.Transport.Pairing;

public sealed class PairingCoordinator
{
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private readonly Dictionary<IPAddress, Queue<DateTimeOffset>> _resumeFailures = new();
    private string? _activePairingId;

    public PairingCoordinator(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    // Spec §6.4: max 3 RESUME failures per source address per 60 s.
    public int MaxResumeFailures { get; init; } = 3;
    public TimeSpan ResumeFailureWindow { get; init; } = TimeSpan.FromSeconds(60);

    // Fired when a pairing request awaits a user decision.
    public event Action<PendingPairing>? PairingRequested;
    // Fired once a pairing request reaches a final outcome.
    public event Action<PendingPairing, PairingOutcome>? PairingFinished;

    /// <summary>Returns false if another pairing is already in progress (spec §4.3).</summary>
    public bool TryBeginPairing(string pairingId)
    {
        using var scope = _gate.EnterScope();
        if (_activePairingId is not null) return false;
        _activePairingId = pairingId;
        return true;
    }

    public void EndPairing(string pairingId)
    {
        using var scope = _gate.EnterScope();
        // A different or stale id leaves the current pairing in place.
        if (_activePairingId == pairingId) _activePairingId = null;
    }

    internal void Publish(PendingPairing pending) => PairingRequested?.Invoke(pending);
    internal void Finish(PendingPairing pending, PairingOutcome outcome)
    {
        // Outcome is set before handlers run so they can read it from the pending request.
        pending.Outcome = outcome;
        pending.Reject(); // completes the decision task if still pending
        PairingFinished?.Invoke(pending, outcome);
    }

    public bool IsResumeAllowed(IPAddress address)
    {
        using var scope = _gate.EnterScope();
        // Example with defaults: three failures within 60 s block the address; once the oldest is
        // over 60 s old the count drops to 2 and resume is allowed again.
        return !_resumeFailures.TryGetValue(address, out var q) || Prune(q) < MaxResumeFailures;
    }

    public void RecordResumeFailure(IPAddress address)
    {
        using var scope = _gate.EnterScope();
        if (!_resumeFailures.TryGetValue(address, out var q))
        {
            q = new Queue<DateTimeOffset>();
            _resumeFailures[address] = q;
        }
        Prune(q);
        q.Enqueue(_time.GetUtcNow());
    }

    private int Prune(Queue<DateTimeOffset> q)
    {
        // Times are enqueued in order, so dropping old entries from the front until one is inside
        // the window removes all expired ones.
        var cutoff = _time.GetUtcNow() - ResumeFailureWindow;
        while (q.Count > 0 && q.Peek() < cutoff) q.Dequeue();
        return q.Count;
    }
}
