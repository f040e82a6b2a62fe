/*
 * Kinds of capture target: an entire monitor or a single window.
 */
namespace CrossScreen.Core.Abstractions;

public enum CaptureTargetKind
{
    Monitor,
    Window
}
