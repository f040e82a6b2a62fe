// STAND-IN: not the Vortice.MediaFoundation package. This host has no Windows Media Foundation, so this
// assembly gives the H.264 encoder the members it calls and nothing more. MFTEnumEx finds no encoder
// transform, so the encoder lists none and InitializeAsync ends in its own "No compatible ... encoder"
// error; every other call needs a Media Foundation object that cannot exist here and throws
// PlatformNotSupportedException. On Windows the encoder project references the real package instead.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

internal static class NoMediaFoundation
{
    public static PlatformNotSupportedException Error() => new("Windows Media Foundation is not available on this host.");
}

public enum TMessageType
{
    MessageCommandDrain = 1,
    MessageSetD3DManager = 2,
    MessageNotifyBeginStreaming = 0x10000000,
    MessageNotifyEndOfStream = 0x10000002,
    MessageNotifyStartOfStream = 0x10000003,
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
}

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
    public static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("F79EAC7D-E545-4387-BDEE-D647D7BDE42A");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
    public static readonly Guid Subtype = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
    public static readonly Guid AvgBitrate = new("20332624-FB0D-4D9E-BD0D-CBF6786C102E");
    public static readonly Guid InterlaceMode = new("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
    public static readonly Guid FrameSize = new("1652C33D-D6B2-4012-B834-72030849A37D");
    public static readonly Guid FrameRate = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
    public static readonly Guid PixelAspectRatio = new("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");
    public static readonly Guid Mpeg2Profile = new("AD76A80B-2D5C-4E0B-B375-64E520137036");
    public static readonly Guid VideoPrimaries = new("DBFBE4D7-0740-4EE0-8192-850AB0E21935");
    public static readonly Guid TransferFunction = new("5FB0FCE9-BE5C-4935-A811-EC838F8EED93");
    public static readonly Guid YuvMatrix = new("3E23D450-2C75-4D25-A00E-B91670D12327");
    public static readonly Guid VideoNominalRange = new("C21B8EE5-B956-4071-8DAF-325EDF5CAB11");
}

/// <summary>
/// The real IMFAttributes reads and writes typed key-value pairs on a Media Foundation object. Here
/// only these five accessors exist, and each one throws.
/// </summary>
public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public void Set(Guid key, uint value) => throw NoMediaFoundation.Error();
    public void Set(Guid key, ulong value) => throw NoMediaFoundation.Error();
    public void Set(Guid key, Guid value) => throw NoMediaFoundation.Error();
    public uint GetUInt32(Guid key) => throw NoMediaFoundation.Error();
    public string GetString(Guid key) => throw NoMediaFoundation.Error();
}

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public T ActivateObject<T>() where T : ComObject => throw NoMediaFoundation.Error();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFMediaEvent(nint nativePtr) : IMFAttributes(nativePtr)
{
    public MediaEventTypes EventType => throw NoMediaFoundation.Error();
}

public class IMFMediaEventGenerator(nint nativePtr) : ComObject(nativePtr)
{
    public IMFMediaEvent GetEvent(int flags) => throw NoMediaFoundation.Error();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength
    {
        get => throw NoMediaFoundation.Error();
        set => throw NoMediaFoundation.Error();
    }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw NoMediaFoundation.Error();
    public void Unlock() => throw NoMediaFoundation.Error();
}

public class IMF2DBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int ContiguousLength => throw NoMediaFoundation.Error();
}

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime
    {
        get => throw NoMediaFoundation.Error();
        set => throw NoMediaFoundation.Error();
    }

    public long SampleDuration
    {
        get => throw NoMediaFoundation.Error();
        set => throw NoMediaFoundation.Error();
    }

    public void AddBuffer(IMFMediaBuffer buffer) => throw NoMediaFoundation.Error();
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw NoMediaFoundation.Error();
}

public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes? Attributes => throw NoMediaFoundation.Error();
    public void ProcessMessage(TMessageType message, nuint param) => throw NoMediaFoundation.Error();
    public void SetInputType(int streamId, IMFMediaType type, int flags) => throw NoMediaFoundation.Error();
    public void SetOutputType(int streamId, IMFMediaType type, int flags) => throw NoMediaFoundation.Error();
    public IMFMediaType GetOutputAvailableType(int streamId, int typeIndex) => throw NoMediaFoundation.Error();
    public OutputStreamInfo GetOutputStreamInfo(int streamId) => throw NoMediaFoundation.Error();
    public void ProcessInput(int streamId, IMFSample sample, int flags) => throw NoMediaFoundation.Error();
    public Result ProcessOutput(int flags, int count, ref OutputDataBuffer buffer, out int status) => throw NoMediaFoundation.Error();
}

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public void ResetDevice(ComObject device) => throw NoMediaFoundation.Error();
}

public static class MediaFactory
{
    /// <summary>
    /// This stub's body is empty, unlike the real MFStartup, which starts the Media Foundation
    /// platform. Here the call does nothing and cannot fail.
    /// </summary>
    public static void MFStartup(bool useLightVersion = false)
    {
    }

    /// <summary>
    /// This is empty as well, whereas the real MFShutdown shuts down the platform that MFStartup
    /// started.
    /// </summary>
    public static void MFShutdown()
    {
    }

    /// <summary>No transform is registered on this host: the list is always empty.</summary>
    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType, out nint activates, out uint count)
    {
        activates = 0;
        count = 0;
    }

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw NoMediaFoundation.Error();
    public static IMFMediaType MFCreateMediaType() => throw NoMediaFoundation.Error();
    public static IMFSample MFCreateSample() => throw NoMediaFoundation.Error();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw NoMediaFoundation.Error();
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear) => throw NoMediaFoundation.Error();
}
