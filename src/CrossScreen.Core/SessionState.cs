/*
 * Lifecycle stages of a session, from idle through discovery, pairing, negotiation and streaming.
 */
namespace CrossScreen.Core;

public enum SessionState
{
    Idle,
    Discovering,
    Pairing,
    Negotiating,
    Streaming,
    Reconnecting,
    Error
}
