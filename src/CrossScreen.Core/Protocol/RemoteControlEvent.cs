/*
 * Holds one remote input event: a type tag plus optional pointer, button, scroll, key and text
 * values and client and server timestamps, and reports whether that event type needs control
 * permission.
 */
namespace CrossScreen.Core.Protocol;

public sealed record RemoteControlEvent(
    RemoteControlEventType EventType,
    bool Relative = false,
    double? X = null,
    double? Y = null,
    double? Dx = null,
    double? Dy = null,
    RemoteMouseButton? Button = null,
    int? DeltaX = null,
    int? DeltaY = null,
    int? KeyCode = null,
    IReadOnlyList<int>? KeyCodes = null,
    string? Text = null,
    long? ClientTimestampMs = null,
    long? ServerTimestampMs = null)
{
    /// <summary>
    /// Only the nine listed mouse, key, text and release-all types return true; any other enum
    /// value returns false, so a new input type needs adding here.
    /// </summary>
    public bool RequiresControlPermission => EventType is
        RemoteControlEventType.MOUSE_MOVE or
        RemoteControlEventType.MOUSE_BUTTON_DOWN or
        RemoteControlEventType.MOUSE_BUTTON_UP or
        RemoteControlEventType.MOUSE_SCROLL or
        RemoteControlEventType.KEY_DOWN or
        RemoteControlEventType.KEY_UP or
        RemoteControlEventType.KEY_COMBINATION or
        RemoteControlEventType.TEXT_INPUT or
        RemoteControlEventType.RELEASE_ALL_INPUTS;
}
