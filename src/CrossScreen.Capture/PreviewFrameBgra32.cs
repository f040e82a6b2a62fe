using CrossScreen.Core.Abstractions;

namespace CrossScreen.Capture;

/// <summary>A CPU copy of a captured frame for local preview: tightly packed BGRA32 rows.</summary>
public sealed record PreviewFrameBgra32(int Width, int Height, int Stride, byte[] Pixels, CaptureFrameMetadata Metadata);
