/*
 * Encodes Direct3D 11 BGRA textures to H.264 with a Media Foundation transform and raises each
 * encoded access unit through AccessUnitEncoded. InitializeAsync must run first: it picks a
 * hardware transform, falling back to software when the config allows, sets NV12 input and H.264
 * output types, and starts a long-running worker thread. TryEnqueueBgraFrame converts each frame
 * on the GPU into a new NV12 texture and writes it to a two-slot channel that drops the oldest
 * frame when full. The worker feeds frames to the transform, either when an async transform asks
 * for input or one at a time for a sync transform, then drains the output, normalizes parameter
 * sets and updates metrics under a lock. Media Foundation startup is reference-counted across all
 * instances through a static counter, and DisposeAsync stops the worker, releases the transform
 * and gives back this instance's startup reference.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using CrossScreen.Core;
using CrossScreen.Core.Abstractions;
using CrossScreen.Core.Media;

namespace CrossScreen.Encoder;

public sealed partial class MediaFoundationH264Encoder : IAsyncDisposable
{
    /// <summary>
    /// Guards the counters, the moving average and _recentEncoded, which are written by the worker
    /// thread, the caller's enqueue thread and the channel's drop callback, and read by GetMetrics.
    /// </summary>
    private readonly Lock _metricsLock = new();
    /// <summary>
    /// One entry per encoded access unit, holding its Stopwatch timestamp and Annex B byte length;
    /// PruneRecentLocked keeps only the last second, so the entries add up to the current output
    /// rate.
    /// </summary>
    private readonly Queue<(long timestampTicks, int bytes)> _recentEncoded = new();

    /// <summary>
    /// Default settings used until InitializeAsync replaces them; TryUpdateBitrate rewrites only
    /// the bitrate.
    /// </summary>
    private H264EncoderConfig _config = new(CrossScreenDefaults.TargetWidth, CrossScreenDefaults.TargetHeight, CrossScreenDefaults.TargetFps, CrossScreenDefaults.InitialBitrateBps, 120, true, true);
    private string _encoderName = "Uninitialized";
    private string _pixelFormat = "NV12";

    private ID3D11Device? _d3dDevice;
    private D3D11VideoColorConverter? _colorConverter;
    private IMFDXGIDeviceManager? _dxgiManager;
    private IMFTransform? _mft;
    private IMFMediaEventGenerator? _eventGenerator;
    private bool _isAsyncMft;
    private bool _isHardware;
    /// <summary>
    /// True only when the transform accepted the DXGI device manager; input samples then wrap GPU
    /// textures directly, otherwise each NV12 frame is read back into CPU memory.
    /// </summary>
    private bool _usesGpuSurfacePath;

    /// <summary>
    /// Holds at most two frames, so a slow encoder works on recent frames instead of a growing
    /// backlog.
    /// </summary>
    private const int BoundedQueueCapacity = 2;
    private Channel<QueuedFrame>? _inputChannel;
    private CancellationTokenSource? _workerCts;
    private Task? _workerTask;

    /// <summary>
    /// Last SPS and PPS seen, passed by ref to NormalizeWithParameterSets; InitializeAsync clears
    /// them so a new stream never reuses the old parameter sets.
    /// </summary>
    private byte[]? _cachedSps;
    private byte[]? _cachedPps;
    /// <summary>
    /// Set to 1 by any thread and exchanged back to 0 by the worker, so several requests before the
    /// next frame become a single forced key frame.
    /// </summary>
    private int _forceKeyframeFlag;
    /// <summary>
    /// Not reset by InitializeAsync, so frame indices keep rising across reconfigurations.
    /// </summary>
    private long _frameCounter;
    private long _encodedFrames;
    private long _droppedInputFrames;
    private long _keyFrameCount;
    private double _avgEncodeTimeMs;
    /// <summary>
    /// Shared by all instances and changed only under MfInitLock; Media Foundation is started on
    /// the step from 0 to 1 and shut down on the step from 1 to 0.
    /// </summary>
    private static int _mfRefCount;
    /// <summary>
    /// Records whether this instance holds one startup reference, so repeated initialization does
    /// not add more references.
    /// </summary>
    private bool _mfStarted;
    private bool _disposed;

    public bool IsInitialized => _mft != null;
    public bool IsHardware => _isHardware;
    public bool UsesGpuSurfacePath => _usesGpuSurfacePath;
    public string EncoderName => _encoderName;
    public H264EncoderConfig CurrentConfig => _config;
    public event Action<EncodedAccessUnit>? AccessUnitEncoded;
    public event Action<string>? EncoderError;

    /// <summary>
    /// Takes its own startup reference and gives it back in the finally block, so it works whether
    /// or not any encoder instance is running. Hardware transforms are listed before software ones,
    /// each activation is disposed once its name is read, and a name already listed with the same
    /// hardware flag is skipped.
    /// </summary>
    public static IReadOnlyList<AvailableH264Encoder> EnumerateAvailableEncoders()
    {
        EnsureMfStartup();
        var encoders = new List<AvailableH264Encoder>();
        try
        {
            foreach (var isHw in new[] { true, false })
            {
                foreach (var activate in EnumH264Activates(isHw))
                {
                    using (activate)
                    {
                        var name = TryGetFriendlyName(activate) ?? (isHw ? "Hardware H.264 MFT" : "Software H.264 MFT");
                        if (!encoders.Any(e => e.FriendlyName == name && e.IsHardware == isHw))
                        {
                            encoders.Add(new AvailableH264Encoder(name, isHw));
                        }
                    }
                }
            }
        }
        finally
        {
            ReleaseMfStartup();
        }

        return encoders;
    }

    /// <summary>
    /// Prunes entries older than one second and sums the rest, so the last value is bits per
    /// second; for example, 30 entries of 10,000 bytes give 2,400,000. The entry count stands for
    /// the output frame rate over that same second.
    /// </summary>
    public EncoderMetricsSnapshot GetMetrics()
    {
        using (_metricsLock.EnterScope())
        {
            var now = Stopwatch.GetTimestamp();
            PruneRecentLocked(now);
            long recentBytes = 0;
            foreach (var e in _recentEncoded)
            {
                recentBytes += e.bytes;
            }

            return new EncoderMetricsSnapshot(
                _encoderName,
                _isHardware,
                _pixelFormat,
                _usesGpuSurfacePath,
                _config.Width,
                _config.Height,
                _config.TargetFps,
                _config.ClampedBitrateBps,
                _encodedFrames,
                _droppedInputFrames,
                _keyFrameCount,
                _recentEncoded.Count,
                Math.Round(_avgEncodeTimeMs, 2),
                recentBytes * 8.0);
        }
    }

    public async Task InitializeAsync(H264EncoderConfig config, ID3D11Device d3dDevice, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(d3dDevice);

        ct.ThrowIfCancellationRequested();

        // Initialization may be repeated, so any earlier worker, MFT, converter and device
        // references are released first.
        await StopWorkerAsync();
        StopAndReleaseMft();
        // The startup reference is taken once per instance and is released only in DisposeAsync.
        if (!_mfStarted)
        {
            EnsureMfStartup();
            _mfStarted = true;
        }

        _config = config;
        _d3dDevice = d3dDevice;
        // StopAndReleaseMft has already disposed any earlier converter, so the new one is bound to
        // the device passed in now.
        _colorConverter = new D3D11VideoColorConverter(d3dDevice);
        _cachedSps = null;
        _cachedPps = null;
        // Counters are reset under the lock because the drop callback and GetMetrics can touch
        // them from other threads.
        using (_metricsLock.EnterScope())
        {
            _encodedFrames = 0;
            _droppedInputFrames = 0;
            _keyFrameCount = 0;
            _avgEncodeTimeMs = 0;
            _recentEncoded.Clear();
        }

        // Hardware is tried first, and software is tried only when AllowSoftwareFallback is set.
        bool ok = TryActivateAndConfigure(preferHardware: true);
        if (!ok && config.AllowSoftwareFallback)
        {
            ok = TryActivateAndConfigure(preferHardware: false);
        }

        // On failure no transform is kept and no new channel exists, so later TryEnqueueBgraFrame
        // calls return false until a successful initialization.
        if (!ok || _mft is null)
        {
            StopAndReleaseMft();
            throw new InvalidOperationException("No compatible Media Foundation H.264 encoder MFT could be initialized.");
        }

        // The single reader is the worker. With DropOldest, TryWrite makes room by evicting the
        // oldest frame, whose texture the callback disposes and counts as dropped; TryWrite then
        // fails only after the writer has been completed.
        _inputChannel = Channel.CreateBounded<QueuedFrame>(
            new BoundedChannelOptions(BoundedQueueCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest
            },
            dropped =>
            {
                dropped.Nv12Texture.Dispose();
                using (_metricsLock.EnterScope()) _droppedInputFrames++;
            });

        _workerCts = new CancellationTokenSource();
        var token = _workerCts.Token;
        // Runs on a dedicated long-running thread because the loops block synchronously on channel
        // reads and on GetEvent.
        _workerTask = Task.Factory.StartNew(
            () => RunEncoderLoop(token),
            token,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Behaves exactly like a fresh initialization, so the encoder is chosen again, metrics are
    /// reset and frames still queued are discarded.
    /// </summary>
    public async Task ReconfigureAsync(H264EncoderConfig newConfig, ID3D11Device d3dDevice, CancellationToken ct = default)
    {
        // InitializeAsync stops the worker, then reinitializes the MFT.
        await InitializeAsync(newConfig, d3dDevice, ct);
    }

    /// <summary>
    /// Returns false without converting when the encoder is disposed or not initialized. Each call
    /// makes a new NV12 texture at the configured size, so frames of any source size are scaled to
    /// the encoder's size by the converter.
    /// </summary>
    public bool TryEnqueueBgraFrame(ID3D11Texture2D bgraGpuTexture, long timestamp100Ns)
    {
        if (_disposed || _inputChannel is null || _colorConverter is null)
        {
            return false;
        }

        ID3D11Texture2D? nv12 = null;
        try
        {
            nv12 = _colorConverter.CreateNv12TargetTexture(_config.Width, _config.Height);
            _colorConverter.ConvertBgraToNv12(bgraGpuTexture, nv12);
            // The first frame after construction gets index 1.
            var index = Interlocked.Increment(ref _frameCounter);
            var queued = new QueuedFrame(nv12, index, timestamp100Ns, Stopwatch.GetTimestamp());
            if (_inputChannel.Writer.TryWrite(queued))
            {
                // From here the queued record owns the texture: the worker, the drop callback or
                // StopWorkerAsync disposes it.
                nv12 = null; // Ownership transferred to worker/queue lifecycle.
                return true;
            }

            using (_metricsLock.EnterScope()) _droppedInputFrames++;
            return false;
        }
        catch (Exception ex)
        {
            // Conversion failures are reported through EncoderError and not thrown, so the capture
            // side keeps running.
            EncoderError?.Invoke($"TryEnqueueBgraFrame failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            nv12?.Dispose();
        }
    }

    public void RequestKeyframe()
    {
        Interlocked.Exchange(ref _forceKeyframeFlag, 1);
    }

    /// <summary>
    /// The clamped bitrate is stored even when no transform exists, so the next initialization uses
    /// it. The return value is the result of the codec property call on the live transform.
    /// </summary>
    public bool TryUpdateBitrate(int newBitrateBps)
    {
        var clamped = Math.Clamp(newBitrateBps, CrossScreenDefaults.MinBitrateBps, CrossScreenDefaults.MaxBitrateBps);
        _config = _config with { BitrateBps = clamped };
        if (_mft is null)
        {
            return false;
        }

        return TrySetCodecApiUInt32(_mft, CodecApiMeanBitRate, (uint)clamped);
    }

    /// <summary>
    /// For hardware, only hardware transforms are asked for; otherwise both sync and async
    /// transforms are. Only transforms that output H.264 video are returned.
    /// </summary>
    private static List<IMFActivate> EnumH264Activates(bool hardware)
    {
        var outputType = new RegisterTypeInfo
        {
            GuidMajorType = MediaTypeGuids.Video,
            GuidSubtype = VideoFormatGuids.H264
        };

        MediaFactory.MFTEnumEx(
            TransformCategoryGuids.VideoEncoder,
            hardware ? MftEnumFlagHardware | MftEnumFlagSortAndFilter : MftEnumFlagSyncMft | MftEnumFlagAsyncMft | MftEnumFlagSortAndFilter,
            null,
            outputType,
            out nint packedActivate,
            out uint count);

        // MFTEnumEx returns a CoTaskMem array of interface pointers. On a 64-bit process with
        // count 2, they are read at byte offsets 0 and 8, and the array itself is freed in
        // finally, while the caller owns and must dispose each returned activation.
        var list = new List<IMFActivate>((int)count);
        if (packedActivate != IntPtr.Zero)
        {
            try
            {
                for (int i = 0; i < (int)count; i++)
                {
                    nint pUnk = Marshal.ReadIntPtr(packedActivate, i * IntPtr.Size);
                    if (pUnk != IntPtr.Zero)
                    {
                        list.Add(new IMFActivate(pUnk));
                    }
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(packedActivate);
            }
        }

        return list;
    }

    /// <summary>
    /// Tries each activation in order and keeps the first transform that passes every setup step;
    /// any exception releases that transform and its manager and moves on to the next activation.
    /// Returns false when none succeed.
    /// </summary>
    private bool TryActivateAndConfigure(bool preferHardware)
    {
        var activates = EnumH264Activates(preferHardware);
        foreach (var activate in activates)
        {
            using (activate)
            {
                IMFTransform? mft = null;
                IMFDXGIDeviceManager? manager = null;
                try
                {
                    var friendly = TryGetFriendlyName(activate) ?? (preferHardware ? "Hardware H.264 MFT" : "Software H.264 MFT");
                    mft = activate.ActivateObject<IMFTransform>();
                    var asyncMft = false;
                    using (var attrs = mft.Attributes)
                    {
                        // An async transform must be unlocked before it can be used, so the unlock
                        // attribute is set whenever the async attribute is nonzero.
                        if (attrs is not null && TryGetUInt32(attrs, MftTransformAsyncGuid, out uint asyncFlag) && asyncFlag != 0)
                        {
                            attrs.Set(MftTransformAsyncUnlockGuid, 1u);
                            asyncMft = true;
                        }
                    }

                    bool usedGpuSurfacePath = false;
                    // The DXGI path is only attempted for hardware. If the transform rejects the
                    // device manager, the same transform is still used, with CPU-memory samples.
                    if (preferHardware && _d3dDevice != null)
                    {
                        manager = MediaFactory.MFCreateDXGIDeviceManager();
                        manager.ResetDevice(_d3dDevice);
                        try
                        {
                            mft.ProcessMessage(TMessageType.MessageSetD3DManager,
                                (nuint)manager.NativePointer);
                            usedGpuSurfacePath = true;
                        }
                        catch
                        {
                            manager.Dispose();
                            manager = null;
                            usedGpuSurfacePath = false;
                        }
                    }

                    // The output type must be set before the input type, and the streaming
                    // messages come after both, so this order must be kept.
                    ConfigureMediaTypes(mft);
                    ConfigureLowLatencyCodecApi(mft);
                    mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, 0);
                    mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, 0);

                    _mft = mft;
                    _dxgiManager = manager;
                    _isAsyncMft = asyncMft;
                    // Only async transforms report their needs through events, so the event
                    // generator exists only for them and also selects the loop in RunEncoderLoop.
                    _eventGenerator = asyncMft
                        ? mft.QueryInterface<IMFMediaEventGenerator>()
                        : null;
                    _isHardware = preferHardware;
                    _usesGpuSurfacePath = usedGpuSurfacePath;
                    _encoderName = friendly;
                    _pixelFormat = "NV12";
                    // The loop ends here, so the activations it has not reached are released now.
                    foreach (var rest in activates.Skip(activates.IndexOf(activate) + 1)) rest.Dispose();
                    return true;
                }
                catch
                {
                    manager?.Dispose();
                    mft?.Dispose();
                    continue;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// If both the High and Main profile output types are rejected, the exception reaches
    /// TryActivateAndConfigure, which drops this transform.
    /// </summary>
    private void ConfigureMediaTypes(IMFTransform mft)
    {
        using var outType = MediaFactory.MFCreateMediaType();
        outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_config.ClampedBitrateBps);
        outType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u /* Progressive */);
        // PackUInt64 puts width in the high 32 bits and height in the low 32 bits, the layout
        // Media Foundation uses for size and ratio attributes.
        outType.Set(MediaTypeAttributeKeys.FrameSize, PackUInt64((uint)_config.Width, (uint)_config.Height));
        outType.Set(MediaTypeAttributeKeys.FrameRate, PackUInt64((uint)_config.TargetFps, 1));
        outType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackUInt64(1, 1));
        outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u /* High */);
        outType.Set(MediaTypeAttributeKeys.VideoPrimaries, 2u /* BT.709 */);
        outType.Set(MediaTypeAttributeKeys.TransferFunction, 5u /* BT.709 */);
        outType.Set(MediaTypeAttributeKeys.YuvMatrix, 1u /* BT.709 */);
        outType.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u /* 16-235 limited range */);
        try
        {
            mft.SetOutputType(0, outType, 0);
        }
        catch (Exception)
        {
            // High profile rejected; retry with Main profile.
            using var fallbackOut = MediaFactory.MFCreateMediaType();
            fallbackOut.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            fallbackOut.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            fallbackOut.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_config.ClampedBitrateBps);
            fallbackOut.Set(MediaTypeAttributeKeys.InterlaceMode, 2u /* Progressive */);
            fallbackOut.Set(MediaTypeAttributeKeys.FrameSize, PackUInt64((uint)_config.Width, (uint)_config.Height));
            fallbackOut.Set(MediaTypeAttributeKeys.FrameRate, PackUInt64((uint)_config.TargetFps, 1));
            fallbackOut.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackUInt64(1, 1));
            fallbackOut.Set(MediaTypeAttributeKeys.Mpeg2Profile, 77u /* Main */);
            fallbackOut.Set(MediaTypeAttributeKeys.VideoPrimaries, 2u);
            fallbackOut.Set(MediaTypeAttributeKeys.TransferFunction, 5u);
            fallbackOut.Set(MediaTypeAttributeKeys.YuvMatrix, 1u);
            fallbackOut.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u);
            mft.SetOutputType(0, fallbackOut, 0);
        }

        // The input uses the same size, frame rate and BT.709 limited-range color settings as the
        // output, so no format conversion is requested from the transform.
        using var inType = MediaFactory.MFCreateMediaType();
        inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        inType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        inType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u /* Progressive */);
        inType.Set(MediaTypeAttributeKeys.FrameSize, PackUInt64((uint)_config.Width, (uint)_config.Height));
        inType.Set(MediaTypeAttributeKeys.FrameRate, PackUInt64((uint)_config.TargetFps, 1));
        inType.Set(MediaTypeAttributeKeys.PixelAspectRatio, PackUInt64(1, 1));
        inType.Set(MediaTypeAttributeKeys.VideoPrimaries, 2u /* BT.709 */);
        inType.Set(MediaTypeAttributeKeys.TransferFunction, 5u /* BT.709 */);
        inType.Set(MediaTypeAttributeKeys.YuvMatrix, 1u /* BT.709 */);
        inType.Set(MediaTypeAttributeKeys.VideoNominalRange, 2u /* 16-235 limited range */);
        mft.SetInputType(0, inType, 0);
    }

    /// <summary>
    /// Every setting is best effort, so a transform that rejects one still gets the rest. B-frame
    /// count 0 keeps output in input order, and a GOP size below 1 becomes 1.
    /// </summary>
    private void ConfigureLowLatencyCodecApi(IMFTransform mft)
    {
        TrySetCodecApiUInt32(mft, CodecApiRateControlMode, 0u /* CBR */);
        TrySetCodecApiUInt32(mft, CodecApiMeanBitRate, (uint)_config.ClampedBitrateBps);
        TrySetCodecApiUInt32(mft, CodecApiGopSize, (uint)Math.Max(1, _config.GopSizeFrames));
        TrySetCodecApiUInt32(mft, CodecApiDefaultBPictureCount, 0);
        TrySetCodecApiUInt32(mft, CodecApiQualityVsSpeed, 75);
        TrySetCodecApiBool(mft, CodecApiH264CabacEnable, true);
        if (_config.LowLatency)
        {
            TrySetCodecApiBool(mft, CodecApiLowLatencyMode, true);
        }
    }

    /// <summary>
    /// Sample duration in 100 ns units, for example 10,000,000 / 30 = 333,333 at 30 fps; a target
    /// of 0 or less is treated as 1 fps. Errors are reported only when no stop was requested, so
    /// shutdown stays silent.
    /// </summary>
    private void RunEncoderLoop(CancellationToken ct)
    {
        long frameDuration100Ns = TimeSpan.TicksPerSecond / Math.Max(1, _config.TargetFps);
        try
        {
            if (_isAsyncMft && _eventGenerator is not null)
            {
                RunAsyncMftLoop(frameDuration100Ns, ct);
            }
            else
            {
                RunSyncMftLoop(frameDuration100Ns, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on stop.
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
            {
                EncoderError?.Invoke($"H.264 encoder loop failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// GetEvent(0) blocks until the transform raises an event, so cancellation is seen only between
    /// events or while waiting on the channel. Events other than need-input and have-output are
    /// ignored.
    /// </summary>
    private void RunAsyncMftLoop(long frameDuration100Ns, CancellationToken ct)
    {
        var reader = _inputChannel!.Reader;
        var pending = new Queue<(long frameIndex, long enqueueTick)>();
        while (!ct.IsCancellationRequested && _eventGenerator is not null && _mft is not null)
        {
            using IMFMediaEvent ev = _eventGenerator.GetEvent(0);
            var type = ev.EventType;
            if (type == MediaEventTypes.TransformNeedInput)
            {
                QueuedFrame queued;
                try
                {
                    // Blocks this dedicated thread until a frame arrives. Once the writer is
                    // completed, frames still buffered are read first, and then
                    // ChannelClosedException ends the loop.
                    queued = reader.ReadAsync(ct).AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ChannelClosedException)
                {
                    break;
                }

                using (queued.Nv12Texture)
                {
                    ApplyPendingKeyframeRequest();
                    using var sample = CreateInputSample(queued.Nv12Texture, queued.Timestamp100Ns, frameDuration100Ns);
                    // Frame indices and enqueue ticks are matched to outputs in FIFO order, so
                    // each output is credited to the oldest input not yet matched.
                    pending.Enqueue((queued.FrameIndex, queued.EnqueueTick));
                    _mft.ProcessInput(0, sample, 0);
                }

                continue;
            }

            if (type == MediaEventTypes.TransformHaveOutput)
            {
                long frameIndex;
                long enqueueTick;
                if (pending.Count > 0)
                {
                    (frameIndex, enqueueTick) = pending.Dequeue();
                }
                else
                {
                    // An output with no pending input gets frame index 0 and an encode time of
                    // about 0 ms.
                    enqueueTick = Stopwatch.GetTimestamp();
                    frameIndex = 0;
                }

                DrainOutputOnce(frameIndex, enqueueTick, frameDuration100Ns);
            }
        }
    }

    /// <summary>
    /// Sends one frame, then drains until DrainOutputOnce returns false, so all outputs from that
    /// input share its frame index and enqueue tick.
    /// </summary>
    private void RunSyncMftLoop(long frameDuration100Ns, CancellationToken ct)
    {
        var reader = _inputChannel!.Reader;
        while (!ct.IsCancellationRequested && _mft is not null)
        {
            QueuedFrame queued;
            try
            {
                queued = reader.ReadAsync(ct).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ChannelClosedException)
            {
                break;
            }

            using (queued.Nv12Texture)
            {
                ApplyPendingKeyframeRequest();
                using var sample = CreateInputSample(queued.Nv12Texture, queued.Timestamp100Ns, frameDuration100Ns);
                _mft.ProcessInput(0, sample, 0);
                while (DrainOutputOnce(queued.FrameIndex, queued.EnqueueTick, frameDuration100Ns))
                {
                    // Drain all available outputs for this input.
                }
            }
        }
    }

    /// <summary>
    /// The caller disposes the returned sample, but the texture stays owned by the queued frame.
    /// </summary>
    private IMFSample CreateInputSample(ID3D11Texture2D nv12Texture, long timestamp100Ns, long duration100Ns)
    {
        var sample = MediaFactory.MFCreateSample();
        sample.SampleTime = timestamp100Ns;
        sample.SampleDuration = duration100Ns;

        if (_usesGpuSurfacePath)
        {
            // Wraps the GPU texture without copying it, and sets the buffer length to the 2D
            // buffer's contiguous length so the transform treats the whole frame as valid data.
            using var mediaBuffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, nv12Texture, (uint)0, false);
            using var buffer2D = mediaBuffer.QueryInterface<IMF2DBuffer>();
            mediaBuffer.CurrentLength = buffer2D.ContiguousLength;
            sample.AddBuffer(mediaBuffer);
        }
        else
        {
            // Without the GPU path, the NV12 frame is read back to a byte array and copied into a
            // locked memory buffer.
            var nv12Bytes = _colorConverter!.ReadBackNv12(nv12Texture);
            using var mediaBuffer = MediaFactory.MFCreateMemoryBuffer(nv12Bytes.Length);
            mediaBuffer.Lock(out nint pData, out _, out _);
            try
            {
                Marshal.Copy(nv12Bytes, 0, pData, nv12Bytes.Length);
            }
            finally
            {
                mediaBuffer.Unlock();
            }

            mediaBuffer.CurrentLength = nv12Bytes.Length;
            sample.AddBuffer(mediaBuffer);
        }

        return sample;
    }

    /// <summary>
    /// Pulls at most one output sample and returns true only when an access unit was raised, which
    /// is what lets the sync loop repeat until the transform needs more input.
    /// </summary>
    private bool DrainOutputOnce(long frameIndex, long enqueueTick, long defaultDuration100Ns)
    {
        if (_mft is null)
        {
            return false;
        }

        var outInfo = _mft.GetOutputStreamInfo(0);
        const int mftProvidesSamples = MftOutputStreamProvidesSamples | MftOutputStreamCanProvideSamples;
        bool mftProvides = (outInfo.Flags & mftProvidesSamples) != 0;

        IMFSample? localSample = null;
        // When the transform does not allocate its own samples, one is supplied with a buffer of
        // at least 262,144 bytes; for example, a reported size of 0 still gets 256 KiB.
        if (!mftProvides)
        {
            localSample = MediaFactory.MFCreateSample();
            using var outBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(outInfo.Size, 256 * 1024));
            localSample.AddBuffer(outBuffer);
        }

        var outData = new OutputDataBuffer
        {
            StreamID = 0,
            Sample = localSample
        };

        var hr = _mft.ProcessOutput(
            0,
            1,
            ref outData,
            out var status);

        // On a stream change, the first output type the transform offers is applied, the output
        // sample is rebuilt from the new stream info, and ProcessOutput is retried once.
        if (hr.Code == MfETransformStreamChange)
        {
            localSample?.Dispose();
            using var outType = _mft.GetOutputAvailableType(0, 0);
            _mft.SetOutputType(0, outType, 0);
            outInfo = _mft.GetOutputStreamInfo(0);
            mftProvides = (outInfo.Flags & mftProvidesSamples) != 0;
            localSample = null;
            if (!mftProvides)
            {
                localSample = MediaFactory.MFCreateSample();
                using var outBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(outInfo.Size, 256 * 1024));
                localSample.AddBuffer(outBuffer);
            }

            outData = new OutputDataBuffer
            {
                StreamID = 0,
                Sample = localSample
            };
            hr = _mft.ProcessOutput(0, 1, ref outData, out status);
        }

        if (hr.Failure)
        {
            localSample?.Dispose();
            // Needing more input is the normal end of a drain and is not reported; any other
            // failure is.
            if (hr.Code != MfETransformNeedMoreInput)
            {
                EncoderError?.Invoke($"ProcessOutput failed: HR=0x{hr.Code:X8} (mftProvidesSamples={mftProvides})");
            }
            return false;
        }

        var produced = outData.Sample ?? localSample;
        try
        {
            if (produced is null)
            {
                return false;
            }

            using var single = produced.ConvertToContiguousBuffer();
            single.Lock(out nint pData, out _, out int length);
            byte[] rawAnnexB;
            try
            {
                rawAnnexB = new byte[length];
                Marshal.Copy(pData, rawAnnexB, 0, length);
            }
            finally
            {
                single.Unlock();
            }


            var parsed = AnnexBNalParser.ParseNalUnits(rawAnnexB);
            var normalized = AnnexBNalParser.NormalizeWithParameterSets(parsed, ref _cachedSps, ref _cachedPps);

            // Rebuild the Annex B stream when SPS/PPS had to be inserted inline.
            var annexB = ReferenceEquals(parsed, normalized)
                ? rawAnnexB
                : AnnexBNalParser.BuildAnnexB(normalized);

            // An access unit counts as a key frame if it holds an IDR NAL unit or if the sample is
            // flagged as a clean point.
            var isKey = AnnexBNalParser.ContainsIdr(normalized) || (TryGetUInt32(produced, SampleExtensionCleanPointGuid, out uint cleanPoint) && cleanPoint != 0);
            var now = Stopwatch.GetTimestamp();
            // Measured from enqueue, so time spent in the queue is included; for example, a tick
            // difference of 150,000 at a frequency of 10,000,000 gives 15 ms.
            var encodeMs = (now - enqueueTick) * 1000.0 / Stopwatch.Frequency;

            using (_metricsLock.EnterScope())
            {
                _encodedFrames++;
                if (isKey) _keyFrameCount++;
                // The first frame sets the average, and later frames weigh 10 percent; for
                // example, an average of 10 ms and a new 20 ms give 11 ms.
                _avgEncodeTimeMs = _encodedFrames == 1 ? encodeMs : _avgEncodeTimeMs * 0.9 + encodeMs * 0.1;
                _recentEncoded.Enqueue((now, annexB.Length));
                PruneRecentLocked(now);
            }

            var au = new EncodedAccessUnit(
                frameIndex,
                produced.SampleTime,
                produced.SampleDuration > 0 ? produced.SampleDuration : defaultDuration100Ns,
                isKey,
                annexB,
                normalized,
                encodeMs);

            // Raised on the worker thread, so handlers delay the next input while they run.
            AccessUnitEncoded?.Invoke(au);
            return true;
        }
        finally
        {
            // The output sample is disposed whether it was supplied here or allocated by the
            // transform.
            produced?.Dispose();
        }
    }

    /// <summary>
    /// Runs just before each ProcessInput, so a pending request forces a key frame on the next
    /// frame submitted. The flag is cleared atomically, so a request that arrives later is kept for
    /// the frame after.
    /// </summary>
    private void ApplyPendingKeyframeRequest()
    {
        if (Interlocked.Exchange(ref _forceKeyframeFlag, 0) == 1 && _mft is not null)
        {
            TrySetCodecApiUInt32(_mft, CodecApiVideoForceKeyFrame, 1u);
        }
    }

    /// <summary>
    /// The caller must hold _metricsLock. Entries older than exactly one second of Stopwatch ticks
    /// are removed from the front, which works because timestamps are added in rising order.
    /// </summary>
    private void PruneRecentLocked(long nowTick)
    {
        long oneSecondTicks = Stopwatch.Frequency;
        while (_recentEncoded.Count > 0 && nowTick - _recentEncoded.Peek().timestampTicks > oneSecondTicks)
        {
            _recentEncoded.Dequeue();
        }
    }

    private async Task StopWorkerAsync()
    {
        // Completing the writer first makes later TryWrite calls fail, and ends the reader once
        // the buffer is empty.
        _inputChannel?.Writer.TryComplete();
        if (_workerCts is not null)
        {
            await _workerCts.CancelAsync();
        }

        try
        {
            // End-of-stream and drain messages are sent while the transform still exists, and
            // failures are ignored so shutdown always continues.
            _mft?.ProcessMessage(TMessageType.MessageNotifyEndOfStream, 0);
        }
        catch
        {
            // Ignore end-of-stream failures during shutdown.
        }

        try
        {
            _mft?.ProcessMessage(TMessageType.MessageCommandDrain, 0);
        }
        catch
        {
            // Best effort drain.
        }

        if (_workerTask is not null)
        {
            try
            {
                // Waits at most two seconds; a timeout or fault is swallowed and the worker
                // reference is dropped anyway.
                await _workerTask.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Timeout/cancel are acceptable during stop.
            }
        }

        _workerTask = null;
        _workerCts?.Dispose();
        _workerCts = null;

        // Drain and dispose any frames left in the channel that were not consumed.
        if (_inputChannel is not null)
        {
            while (_inputChannel.Reader.TryRead(out var leftover))
            {
                leftover.Nv12Texture.Dispose();
            }

            // Clearing the channel makes TryEnqueueBgraFrame return false until the next
            // initialization.
            _inputChannel = null;
        }
    }

    /// <summary>
    /// The event generator is released before the transform it was queried from. The device came
    /// from the caller, so it is only dereferenced here, not disposed.
    /// </summary>
    private void StopAndReleaseMft()
    {
        _eventGenerator?.Dispose();
        _eventGenerator = null;
        _mft?.Dispose();
        _mft = null;
        _dxgiManager?.Dispose();
        _dxgiManager = null;
        _colorConverter?.Dispose();
        _colorConverter = null;
        _d3dDevice = null;
    }

    [DllImport("mfplat.dll", EntryPoint = "MFCreateDXGIDeviceManager", ExactSpelling = true)]
    private static extern int NativeMFCreateDXGIDeviceManager(out uint resetToken, out IntPtr ppDeviceManager);

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct NativeVariant
    {
        [FieldOffset(0)] public ushort Vt;
        [FieldOffset(8)] public uint UIntVal;
        [FieldOffset(8)] public short BoolVal;
    }

    /// <summary>
    /// Enumeration flags, output stream flags and HRESULT codes compared against Media Foundation
    /// results in this class.
    /// </summary>
    private const uint MftEnumFlagSyncMft = 0x1;
    private const uint MftEnumFlagAsyncMft = 0x2;
    private const uint MftEnumFlagHardware = 0x4;
    private const uint MftEnumFlagSortAndFilter = 0x40;
    private const int MftOutputStreamProvidesSamples = 0x100;
    private const int MftOutputStreamCanProvideSamples = 0x200;
    private const int MfETransformStreamChange = unchecked((int)0xC00D6D61);
    private const int MfETransformNeedMoreInput = unchecked((int)0xC00D6D72);

    /// <summary>
    /// Attribute and codec property keys used with the Try getters and setters in this class.
    /// </summary>
    private static readonly Guid CodecApiLowLatencyMode = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    private static readonly Guid CodecApiRateControlMode = new("1C0608E9-370C-4710-8A58-CB6181C42423");
    private static readonly Guid CodecApiMeanBitRate = new("F7222374-2144-4815-B550-A37F8E12EE52");
    private static readonly Guid CodecApiGopSize = new("95F31B26-95A4-41AA-9303-246A7FC6EEF1");
    private static readonly Guid CodecApiDefaultBPictureCount = new("8D390AAC-DC5C-4200-B57F-814D04BABAB2");
    private static readonly Guid CodecApiVideoForceKeyFrame = new("398C1B98-8353-475A-9EF2-8F265D260345");
    private static readonly Guid CodecApiQualityVsSpeed = new("98332DF8-03CD-476B-89FA-3F9E442DEC9F");
    private static readonly Guid CodecApiH264CabacEnable = new("EE6CAD62-D305-4248-A50E-E1B255F7CAF8");
    private static readonly Guid MftTransformAsyncGuid = new("F81A699A-649A-497D-8C73-29F8FED6AD7A");
    private static readonly Guid MftTransformAsyncUnlockGuid = new("E5666D6B-3422-4EB6-A421-DA7DB1F8E207");
    private static readonly Guid MftFriendlyNameAttributeGuid = new("314FFBAE-5B41-4C95-9C19-4E7D586FACE3");
    private static readonly Guid SampleExtensionCleanPointGuid = new("9CDF01D8-A0F0-43BA-B077-EAA06CBD728A");
    private static readonly Lock MfInitLock = new();
    /// <summary>
    /// Holds the NV12 texture along with its frame index, timestamp in 100 ns units and Stopwatch
    /// enqueue tick; whichever code takes the record from the channel disposes the texture.
    /// </summary>
    private sealed record QueuedFrame(ID3D11Texture2D Nv12Texture, long FrameIndex, long Timestamp100Ns, long EnqueueTick);

    /// <summary>
    /// For example, 1920 and 1080 pack to 0x0000078000000438.
    /// </summary>
    private static ulong PackUInt64(uint high, uint low)
    {
        return ((ulong)high << 32) | low;
    }

    /// <summary>
    /// Returns null on any failure, so callers fall back to a generic hardware or software name.
    /// </summary>
    private static string? TryGetFriendlyName(IMFAttributes attrs)
    {
        try
        {
            return attrs.GetString(MftFriendlyNameAttributeGuid);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false with value 0 on any failure, such as a missing key or a value of another type.
    /// </summary>
    private static bool TryGetUInt32(IMFAttributes attrs, Guid key, out uint value)
    {
        try
        {
            value = attrs.GetUInt32(key);
            return true;
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Starts Media Foundation only on the first reference; later calls just raise the count.
    /// </summary>
    private static void EnsureMfStartup()
    {
        using (MfInitLock.EnterScope())
        {
            if (_mfRefCount == 0)
            {
                MediaFactory.MFStartup(true);
            }

            _mfRefCount++;
        }
    }

    /// <summary>
    /// Shuts Media Foundation down when the last reference is released; a release at 0 does
    /// nothing.
    /// </summary>
    private static void ReleaseMfStartup()
    {
        using (MfInitLock.EnterScope())
        {
            if (_mfRefCount > 0)
            {
                _mfRefCount--;
                if (_mfRefCount == 0)
                {
                    MediaFactory.MFShutdown();
                }
            }
        }
    }

    /// <summary>
    /// Can be called more than once. _disposed is set before stopping, so frames enqueued during
    /// shutdown are refused.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await StopWorkerAsync();
        StopAndReleaseMft();
        if (_mfStarted)
        {
            ReleaseMfStartup();
            _mfStarted = false;
        }
    }
}
