/*
 * Describes one capture source as an immutable record of its kind, native handle, name and size.
 */
namespace CrossScreen.Core.Abstractions;

/// <summary>
/// When omitted, IsPrimary defaults to false, Left and Top to zero, and DeviceName to null.
/// </summary>
public sealed record CaptureTarget(
    CaptureTargetKind Kind,
    nint Handle,
    string DisplayName,
    int Width,
    int Height,
    bool IsPrimary = false,
    int Left = 0,
    int Top = 0,
    string? DeviceName = null);
