/*
 * Kinds of remote-control message, covering mouse, keyboard, text, session start and stop, control
 * requests and liveness, plus the mouse buttons they can name.
 */
namespace CrossScreen.Core.Protocol;

public enum RemoteControlEventType
{
    MOUSE_MOVE,
    MOUSE_BUTTON_DOWN,
    MOUSE_BUTTON_UP,
    MOUSE_SCROLL,
    KEY_DOWN,
    KEY_UP,
    KEY_COMBINATION,
    TEXT_INPUT,
    RELEASE_ALL_INPUTS,
    SESSION_START,
    SESSION_STOP,
    PING,
    PONG,
    REQUEST_CONTROL,
    DISABLE_REMOTE_CONTROL,
    KEEP_ALIVE
}

public enum RemoteMouseButton
{
    LEFT,
    RIGHT,
    MIDDLE
}
