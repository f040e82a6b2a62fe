using System.Collections.Generic;

namespace CrossScreen.Core.Abstractions;

/// <summary>
/// Times and durations are in 100-nanosecond ticks. AnnexBData holds the whole access unit with
/// start codes, and NalUnits lists its individual units.
/// </summary>
public sealed record EncodedAccessUnit(
    long FrameIndex,
    long Timestamp100Ns,
    long Duration100Ns,
    bool IsKeyFrame,
    byte[] AnnexBData,
    IReadOnlyList<EncodedNalUnit> NalUnits,
    double EncodeTimeMs);

/// <summary>
/// A point-in-time copy of counters, separate from configured values.
/// </summary>
public sealed record EncoderMetricsSnapshot(
    string EncoderName,
    bool IsHardware,
    string PixelFormat,
    bool UsesGpuSurfacePath,
    int Width,
    int Height,
    int TargetFps,
    int ConfiguredBitrateBps,
    long EncodedFrames,
    long DroppedInputFrames,
    long KeyFrameCount,
    double EncodeFps,
    double AverageEncodeTimeMs,
    double ActualBitrateBps);

/// <summary>
/// One H.264 NAL unit: Data holds its bytes without the start code, NalType the low five bits of
/// its header byte.
/// </summary>
public sealed record EncodedNalUnit(byte NalType, byte[] Data);
