/*
 * Converts BGRA textures to NV12 on the GPU with the D3D11 video processor, scaling to the target
 * texture's size, and copies NV12 frames back to system memory. It holds its own references to the
 * device, its immediate context and the video interfaces. It caches the video processor for one
 * set of input and output sizes and a staging texture for one frame size, and rebuilds each only
 * when those sizes change. A caller makes a target with CreateNv12TargetTexture, calls
 * ConvertBgraToNv12, then calls ReadBackNv12 when it needs the bytes. Dispose releases the cached
 * objects before the video interfaces and the device.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace CrossScreen.Encoder;

/// <summary>
/// BGRA to NV12 on the GPU with the D3D11 video processor, scaling to the target size; BT.709
/// limited range out, as the encoder's media types declare.
/// </summary>
public sealed class D3D11VideoColorConverter : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VideoDevice _videoDevice;
    private readonly ID3D11VideoContext1 _videoContext;
    /// <summary>
    /// EnsureProcessor creates these two together for the sizes in _processorSize. The views made
    /// in ConvertBgraToNv12 are created against this enumerator.
    /// </summary>
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    private (uint InWidth, uint InHeight, uint OutWidth, uint OutHeight) _processorSize;
    private ID3D11Texture2D? _readBackTexture;

    public D3D11VideoColorConverter(ID3D11Device device)
    {
        // Its own reference: the caller's device wrapper (and the context it caches) may be disposed first.
        _device = device.QueryInterface<ID3D11Device>();
        _context = _device.ImmediateContext;
        _videoDevice = _device.QueryInterface<ID3D11VideoDevice>();
        // The video context is queried from the same immediate context, so the processor's blits
        // and the CopyResource and Map in ReadBackNv12 run on one context.
        _videoContext = _context.QueryInterface<ID3D11VideoContext1>();
    }

    /// <summary>
    /// The RenderTarget bind flag is what lets this texture serve as a video processor output view.
    /// </summary>
    public ID3D11Texture2D CreateNv12TargetTexture(int width, int height) =>
        _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.NV12,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget,
        });

    public void ConvertBgraToNv12(ID3D11Texture2D bgra, ID3D11Texture2D nv12)
    {
        var input = bgra.Description;
        var output = nv12.Description;
        // The sizes are read from the textures themselves, so a new input or output size rebuilds
        // the processor before any view is made against its enumerator.
        EnsureProcessor(input.Width, input.Height, output.Width, output.Height);

        // Both views are created on every call and disposed when the call returns.
        using var inputView = _videoDevice.CreateVideoProcessorInputView(bgra, _enumerator!, new VideoProcessorInputViewDescription
        {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
        });
        using var outputView = _videoDevice.CreateVideoProcessorOutputView(nv12, _enumerator!, new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
        });
        var stream = new VideoProcessorStream { Enable = true, InputSurface = inputView };
        // This processes a single enabled stream into output frame 0. CheckError turns a failing
        // HRESULT into an exception.
        _videoContext.VideoProcessorBlt(_processor!, outputView, 0, 1, [stream]).CheckError();
    }

    /// <summary>The NV12 frame in system memory: the Y rows, then the interleaved UV rows, without row padding.</summary>
    public byte[] ReadBackNv12(ID3D11Texture2D nv12)
    {
        var desc = nv12.Description;
        // The staging copy is reused while the width and height match. Otherwise it is replaced
        // with one of the same description, made CPU-readable and unbound.
        if (_readBackTexture is null || _readBackTexture.Description.Width != desc.Width || _readBackTexture.Description.Height != desc.Height)
        {
            _readBackTexture?.Dispose();
            _readBackTexture = _device.CreateTexture2D(desc with
            {
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
                MiscFlags = ResourceOptionFlags.None,
            });
        }

        _context.CopyResource(_readBackTexture, nv12);
        var mapped = _context.Map(_readBackTexture, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            int width = (int)desc.Width;
            // NV12 has Height luma rows plus Height/2 chroma rows, each Width bytes wide. For
            // example, 1920x1080 gives 1620 rows and 3,110,400 bytes.
            int rows = (int)desc.Height * 3 / 2;
            var bytes = new byte[width * rows];
            // The UV plane follows the Y plane's Height rows at the same pitch.
            for (int row = 0; row < rows; row++)
            {
                // RowPitch can exceed Width, so each row is copied on its own and the padding at
                // its end is dropped.
                Marshal.Copy(mapped.DataPointer + row * (int)mapped.RowPitch, bytes, row * width, width);
            }
            return bytes;
        }
        finally
        {
            // Unmap runs even when the copy throws, so the staging texture is never left mapped.
            _context.Unmap(_readBackTexture, 0);
        }
    }

    private void EnsureProcessor(uint inWidth, uint inHeight, uint outWidth, uint outHeight)
    {
        // The tuple compares all four sizes, so changing only the output size also rebuilds the
        // processor.
        if (_processor is not null && _processorSize == (inWidth, inHeight, outWidth, outHeight))
        {
            return;
        }

        // The old processor and enumerator are released before the new ones are created.
        _processor?.Dispose();
        _enumerator?.Dispose();
        _enumerator = _videoDevice.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
        {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputWidth = inWidth,
            InputHeight = inHeight,
            OutputWidth = outWidth,
            OutputHeight = outHeight,
            Usage = VideoUsage.PlaybackNormal,
        });
        _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);
        // The input is declared as full-range RGB with gamma 2.2 and BT.709 primaries. The output
        // is studio-range YCbCr with BT.709 and left-sited chroma.
        _videoContext.VideoProcessorSetStreamColorSpace1(_processor, 0, ColorSpaceType.RgbFullG22NoneP709);
        _videoContext.VideoProcessorSetOutputColorSpace1(_processor, ColorSpaceType.YcbcrStudioG22LeftP709);
        _processorSize = (inWidth, inHeight, outWidth, outHeight);
    }

    public void Dispose()
    {
        _readBackTexture?.Dispose();
        _processor?.Dispose();
        _enumerator?.Dispose();
        _videoContext.Dispose();
        _videoDevice.Dispose();
        // Disposes the immediate context that this reference cached.
        _device.Dispose();
    }
}
