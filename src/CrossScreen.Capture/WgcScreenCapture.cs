/*
 * Captures a window or monitor through Windows.Graphics.Capture and hands each frame to
 * subscribers as a D3D11 texture with metadata, plus an optional throttled CPU copy for preview.
 * StartAsync builds a D3D11 device, wraps it for WinRT, and creates a two-buffer free-threaded
 * frame pool and a session, after which OnFrameArrived runs on a capture thread for each frame.
 * Counters and the capturing flag live under _stateLock, while _frameLock keeps frame handling and
 * device release apart. CleanupInternal tears everything down and is reached from StopAsync,
 * DisposeAsync, the item's Closed event and device-loss checks in the frame handler.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using WinRT;
using CrossScreen.Core.Abstractions;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Foundation; // For TypedEventHandler
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace CrossScreen.Capture;

/// <summary>
/// Windows.Graphics.Capture (WGC) based screen capture engine.
/// Provides hardware-accelerated, real-time, low-latency capture.
/// </summary>
public sealed partial class WgcScreenCapture : IScreenCapture, IAsyncDisposable
{
    /// <summary>
    /// Pool depth used both at creation and in Recreate, so a resize keeps the same number of
    /// buffers.
    /// </summary>
    private const int BoundedFramePoolBuffers = 2;
    private readonly System.Threading.Lock _stateLock = new();
    // Held while a frame is handled and while the device objects are released, so the two never
    // overlap.
    private readonly System.Threading.Lock _frameLock = new();
    /// <summary>
    /// Stopwatch timestamps of frames from the trailing second; its count is reported as
    /// CaptureFps, and it is guarded by _stateLock.
    /// </summary>
    private readonly Queue<long> _recentFrameTimestamps = new();
    private ID3D11Device? _d3dDevice;
    private ID3D11DeviceContext? _d3dContext;
    private IDirect3DDevice? _winRtDevice;
    private GraphicsCaptureItem? _captureItem;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private ID3D11Texture2D? _previewStagingTexture;
    private int _previewStagingWidth;
    private int _previewStagingHeight;
    
    /// <summary>
    /// Size the frame pool was last built for; each frame's ContentSize is compared with it to
    /// decide when to call Recreate.
    /// </summary>
    private SizeInt32 _lastSize;
    private long _totalFrames;
    private long _droppedFrames;
    /// <summary>
    /// Exponential moving average of per-frame handling time, with each new sample weighted 0.1.
    /// </summary>
    private double _avgFrameAgeMs;
    /// <summary>
    /// Stopwatch tick of the last preview attempt; zero means none yet, which lets the first
    /// preview through regardless of the interval.
    /// </summary>
    private long _lastPreviewCopyTick;
    private string _adapterName = "Unknown";
    private bool _isHardwareDevice;
    
    private bool _isCapturing;
    /// <summary>
    /// Reentrancy flag swapped with Interlocked.Exchange: 1 while a frame handler runs, 0
    /// otherwise.
    /// </summary>
    private int _inFrameHandler;
    
    public bool IsCapturing
    {
        get
        {
            using (_stateLock.EnterScope()) return _isCapturing;
        }
    }

    public CaptureTarget? CurrentTarget { get; private set; }
    /// <summary>
    /// Null before StartAsync and after any cleanup.
    /// </summary>
    public ID3D11Device? D3D11Device => _d3dDevice;

    /// <summary>
    /// When true, captured frames are copied to CPU and raised via <see cref="PreviewFrameArrived"/> for local preview.
    /// Disabled by default so the serve pipeline remains GPU-only (no CPU copy).
    /// </summary>
    public bool EnableLocalPreview { get; set; } = false;

    /// <summary>
    /// Local preview cadence: capped at ~20 FPS (50ms) to protect the serving thread while the
    /// local preview paints.
    /// </summary>
    public TimeSpan LocalPreviewInterval { get; set; } = TimeSpan.FromMilliseconds(50);

    public event Action<CaptureFrameMetadata>? FrameCaptured;
    /// <summary>
    /// The texture wrapper is disposed as soon as OnFrameArrived returns, so subscribers must
    /// finish with it or copy it during the call.
    /// </summary>
    public event Action<ID3D11Texture2D, CaptureFrameMetadata>? GpuFrameArrived;
    public event Action<PreviewFrameBgra32>? PreviewFrameArrived;
    public event Action<string>? CaptureStopped;

    public CaptureMetricsSnapshot GetMetrics()
    {
        using (_stateLock.EnterScope())
        {
            var now = Stopwatch.GetTimestamp();
            // Old samples are pruned first, so the count is right even when no frame has arrived
            // for a while.
            PruneOldFpsSamplesLocked(now);

            return new CaptureMetricsSnapshot(
                TotalFrames: _totalFrames,
                DroppedFrames: _droppedFrames,
                CaptureFps: _recentFrameTimestamps.Count,
                AverageFrameAgeMs: Math.Round(_avgFrameAgeMs, 2),
                CurrentWidth: _lastSize.Width,
                CurrentHeight: _lastSize.Height,
                AdapterName: _adapterName,
                IsHardwareDevice: _isHardwareDevice);
        }
    }

    /// <summary>
    /// Starts Windows.Graphics.Capture for the provided window or monitor handle.
    /// </summary>
    public async Task StartAsync(CaptureTarget target, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        
        if (!GraphicsCaptureSession.IsSupported())
        {
            throw new PlatformNotSupportedException("Windows Graphics Capture is not supported on this Windows version (requires Windows 10 1903+).");
        }

        // Ensure cleanup before starting a new session.
        await StopAsync(cancellationToken); 
        // StopAsync ignores the token, so cancellation is checked here, after the previous session
        // is torn down.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            CreateD3D11Device();
            // The WinRT device wraps _d3dDevice, so pool textures belong to the same device that
            // the preview copy uses.
            _winRtDevice = WgcInterop.CreateWinRtDirect3DDevice(_d3dDevice!);
            
            if (target.Kind == CaptureTargetKind.Monitor)
            {
                _captureItem = WgcInterop.CreateItemForMonitor(target.Handle);
            }
            else
            {
                _captureItem = WgcInterop.CreateItemForWindow(target.Handle);
            }

            SizeInt32 itemSize = _captureItem.Size;
            // The pool is created with this size, so a zero-size item is rejected before anything
            // else is built.
            if (itemSize.Width <= 0 || itemSize.Height <= 0)
            {
                throw new InvalidOperationException("Selected window or monitor has zero size (it may be minimized or closed).");
            }

            _lastSize = itemSize;
            CurrentTarget = target;

            using (_stateLock.EnterScope())
            {
                _totalFrames = 0;
                _droppedFrames = 0;
                _avgFrameAgeMs = 0;
                _recentFrameTimestamps.Clear();
                _lastPreviewCopyTick = 0;
                _isCapturing = true;
            }

            // Closing the target ends capture through OnCaptureItemClosed with a reason, which
            // raises CaptureStopped.
            _captureItem.Closed += OnCaptureItemClosed;

            // Small free-threaded two-buffer pool. Frames that arrive while a previous frame is still
            // being handled are dropped inside OnFrameArrived so slow consumers don't hold WGC buffers.
            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                _winRtDevice!,
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                BoundedFramePoolBuffers,
                itemSize);

            _framePool.FrameArrived += OnFrameArrived;

            // The session is started only after FrameArrived is attached.
            _session = _framePool.CreateCaptureSession(_captureItem);
            _session.IsCursorCaptureEnabled = true;
            _session.StartCapture();
        }
        catch
        {
            // Tears down whatever was built so far; with a null reason CaptureStopped is not
            // raised, and the original exception is rethrown.
            await StopAsync(CancellationToken.None);
            throw;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Teardown is synchronous; the returned task is already complete.
        CleanupInternal(reason: null);
        return Task.CompletedTask;
    }

    private void OnCaptureItemClosed(GraphicsCaptureItem sender, object args)
    {
        CleanupInternal("Capture target was closed or display disconnected.");
    }
    
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // While another handler is running, this frame is counted as dropped and is not taken from
        // the pool.
        if (Interlocked.Exchange(ref _inFrameHandler, 1) == 1)
        {
            using (_stateLock.EnterScope()) _droppedFrames++;
            return;
        }

        try
        {
            using var frameScope = _frameLock.EnterScope();
            // Checked after _frameLock is taken, so a handler that waited for cleanup returns here
            // instead of touching released objects.
            if (!IsCapturing) return;

            // D3D11 device safety check
            if (_d3dDevice is not null)
            {
                // If the device is found removed, CleanupInternal runs on this thread, which
                // already holds _frameLock; System.Threading.Lock lets the same thread enter
                // again, so its nested scope does not block.
                var removeReason = _d3dDevice.DeviceRemovedReason;
                if (removeReason.Failure)
                {
                    CleanupInternal($"D3D11 device lost (HR=0x{removeReason.Code:X8}).");
                    return;
                }
            }

            using var frame = sender.TryGetNextFrame();
            // Null when the pool has no frame ready.
            if (frame is null) return;

            // Marks when handling of this frame began, not when the frame was presented.
            var enqueueTick = Stopwatch.GetTimestamp();
            SizeInt32 contentSize = frame.ContentSize;

            if (contentSize.Width <= 0 || contentSize.Height <= 0)
            {
                using (_stateLock.EnterScope()) _droppedFrames++;
                return;
            }

            // Resize framePool directly (it is free-threaded, so this is safe on the WGC dispatcher thread)
            if (contentSize.Width != _lastSize.Width || contentSize.Height != _lastSize.Height)
            {
                _lastSize = contentSize;
                if (_winRtDevice is not null)
                {
                    sender.Recreate(
                        _winRtDevice,
                        DirectXPixelFormat.B8G8R8A8UIntNormalized,
                        BoundedFramePoolBuffers,
                        contentSize);
                }
            }

            using var gpuTexture = WgcInterop.GetD3D11Texture2D(frame.Surface);

            long presentationTime = Stopwatch.GetTimestamp();
            // Handling time so far; e.g. 20,000 ticks at a 10 MHz Stopwatch frequency give 2 ms,
            // reported as FrameAgeMs.
            double copyMs = (presentationTime - enqueueTick) * 1000.0 / Stopwatch.Frequency;

            long sequenceNumber;

            // Record frame statistics strictly
            using (_stateLock.EnterScope())
            {
                sequenceNumber = ++_totalFrames;
                // The first frame seeds the average; after that, an average of 4 ms and a 2 ms
                // sample give 4*0.9 + 2*0.1 = 3.8 ms.
                _avgFrameAgeMs = sequenceNumber == 1 ? copyMs : (_avgFrameAgeMs * 0.9) + (copyMs * 0.1);
                _recentFrameTimestamps.Enqueue(presentationTime);
                PruneOldFpsSamplesLocked(presentationTime);
            }

            var metadata = new CaptureFrameMetadata(
                FrameIndex: sequenceNumber,
                Width: contentSize.Width,
                Height: contentSize.Height,
                CaptureTimestampTicks: enqueueTick,
                SystemRelativeTime: frame.SystemRelativeTime,
                FrameAgeMs: copyMs);

            // Primary path: hand the GPU texture to subscribers without copying.
            GpuFrameArrived?.Invoke(gpuTexture, metadata);

            // Metadata-only event.
            FrameCaptured?.Invoke(metadata);

            // Preview runs on this capture thread after both other events, and only when the flag
            // is set and someone subscribes.
            if (EnableLocalPreview && PreviewFrameArrived is not null)
            {
                TryEmitThrottledPreview(gpuTexture, metadata, presentationTime);
            }
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x887A0005) || ex.HResult == unchecked((int)0x887A0007))
        {
            // The two HRESULTs are the DXGI device-removed and device-reset codes named in the
            // message; both end capture with a reason.
            CleanupInternal($"D3D11 device removed/reset (HR=0x{ex.HResult:X8}).");
        }
        catch (ObjectDisposedException)
        {
            // Capture object disposed during shutdown race; safe.
        }
        finally
        {
            // Cleared in finally, so an uncaught exception does not leave every later frame
            // counted as dropped.
            Interlocked.Exchange(ref _inFrameHandler, 0);
        }
    }

    private void TryEmitThrottledPreview(
        ID3D11Texture2D gpuTexture,
        CaptureFrameMetadata metadata,
        long nowTick)
    {
        // Example: with a 50 ms interval, a frame 30 ms after the last preview is skipped and one
        // 55 ms after is copied.
        double msSinceLastPreview = (nowTick - _lastPreviewCopyTick) * 1000.0 / Stopwatch.Frequency;
        if (_lastPreviewCopyTick != 0 && msSinceLastPreview < LocalPreviewInterval.TotalMilliseconds)
        {
            return;
        }

        // Recorded before the device checks, so an attempt that returns early still counts toward
        // the interval.
        _lastPreviewCopyTick = nowTick;

        if (_d3dDevice is null || _d3dContext is null)
        {
            return;
        }

        Texture2DDescription desc = gpuTexture.Description;
        // Clamped to both the metadata size and the texture size, so rows are never read past the
        // texture when the two differ.
        int readWidth = Math.Min(metadata.Width, (int)desc.Width);
        int readHeight = Math.Min(metadata.Height, (int)desc.Height);

        if (readWidth <= 0 || readHeight <= 0)
        {
            return;
        }

        // Reuse staging texture. Must resize/reallocate if capture dimensions change.
        if (_previewStagingTexture is null ||
            _previewStagingWidth != (int)desc.Width ||
            _previewStagingHeight != (int)desc.Height)
        {
            _previewStagingTexture?.Dispose();
            var stagingDesc = new Texture2DDescription
            {
                Width = desc.Width,
                Height = desc.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = desc.Format,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None
            };
            _previewStagingTexture = _d3dDevice.CreateTexture2D(stagingDesc);
            _previewStagingWidth = (int)desc.Width;
            _previewStagingHeight = (int)desc.Height;
        }

        _d3dContext.CopyResource(_previewStagingTexture, gpuTexture);
        MappedSubresource mapped = _d3dContext.Map(_previewStagingTexture, 0, MapMode.Read, MapFlags.None);
        try
        {
            // Output rows are packed at 4 bytes per pixel while mapped rows are RowPitch apart,
            // which can be wider, so each row is copied separately; a 1920-pixel-wide row becomes
            // 7680 bytes.
            int previewStride = readWidth * 4; // BGRA32
            // A new array is allocated for every preview, so subscribers may keep it after the
            // event returns.
            byte[] pixels = new byte[previewStride * readHeight];

            for (int row = 0; row < readHeight; row++)
            {
                nint srcRow = mapped.DataPointer + (row * (int)mapped.RowPitch);
                int dstOffset = row * previewStride;
                Marshal.Copy(srcRow, pixels, dstOffset, previewStride);
            }

            PreviewFrameArrived?.Invoke(new PreviewFrameBgra32(
                Width: readWidth,
                Height: readHeight,
                Stride: previewStride,
                Pixels: pixels,
                Metadata: metadata));
        }
        finally
        {
            // Unmap runs even when a subscriber throws.
            _d3dContext.Unmap(_previewStagingTexture, 0);
        }
    }
    
    private void PruneOldFpsSamplesLocked(long nowTick)
    {
        long fpsWindowTicks = Stopwatch.Frequency; // 1 second window
        // Removes only samples more than one second old; a sample exactly one second old stays.
        while (_recentFrameTimestamps.Count > 0 && (nowTick - _recentFrameTimestamps.Peek()) > fpsWindowTicks)
        {
            _recentFrameTimestamps.Dequeue();
        }
    }

    /// <summary>
    /// Can run more than once and from several threads; the flag is cleared first so that handlers
    /// waiting on _frameLock see IsCapturing as false.
    /// </summary>
    private void CleanupInternal(string? reason)
    {
        bool wasCapturing;
        using (_stateLock.EnterScope())
        {
            wasCapturing = _isCapturing;
            _isCapturing = false;
        }

        // Unsubscribing before disposal stops further frame and Closed callbacks from reaching
        // this instance.
        if (_framePool is not null)
        {
            _framePool.FrameArrived -= OnFrameArrived;
        }

        if (_captureItem is not null)
        {
            _captureItem.Closed -= OnCaptureItemClosed;
        }

        // Session and pool are disposed outside _frameLock, and their errors are swallowed so that
        // the remaining releases still run.
        try { _session?.Dispose(); } catch { }
        try { _framePool?.Dispose(); } catch { }
        // The device objects are released only between frames, so a frame handler on another
        // thread never uses them freed.
        using (_frameLock.EnterScope())
        {
            try { _previewStagingTexture?.Dispose(); } catch { }
            try { _d3dContext?.Dispose(); } catch { }
            try { _d3dDevice?.Dispose(); } catch { }
            try { _winRtDevice?.Dispose(); } catch { }

            _session = null;
            _framePool = null;
            _captureItem = null;
            _winRtDevice = null;
            _previewStagingTexture = null;
            _previewStagingWidth = 0;
            _previewStagingHeight = 0;
            _d3dContext = null;
            _d3dDevice = null;
            CurrentTarget = null;
        }

        // Only a cleanup that stops a running capture and has a reason raises the event;
        // StopAsync, DisposeAsync and start failures pass null and stay silent.
        if (wasCapturing && reason is not null)
        {
            CaptureStopped?.Invoke(reason);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Same teardown as StopAsync, without raising CaptureStopped.
        CleanupInternal(null);
        return ValueTask.CompletedTask;
    }
}
