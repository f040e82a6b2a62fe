using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace CrossScreen.Encoder;

public sealed partial class MediaFoundationH264Encoder
{
    private static readonly Guid CodecApiInterfaceGuid = new("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA");
    private const ushort VtUI4 = 19;
    private const ushort VtBool = 11;
    /// <summary>ICodecAPI::SetValue: after IUnknown's three methods and IsSupported, IsModifiable,
    /// GetParameterRange, GetParameterValues, GetDefaultValue and GetValue.</summary>
    private const int CodecApiSetValueSlot = 9;

    private static bool TrySetCodecApiUInt32(IMFTransform mft, Guid api, uint value) =>
        TrySetCodecApiValue(mft, api, new NativeVariant { Vt = VtUI4, UIntVal = value });

    private static bool TrySetCodecApiBool(IMFTransform mft, Guid api, bool value) =>
        TrySetCodecApiValue(mft, api, new NativeVariant { Vt = VtBool, BoolVal = value ? (short)-1 : (short)0 });

    /// <summary>Sets one property through the MFT's ICodecAPI; false when the MFT has no ICodecAPI or refuses the value.</summary>
    private static unsafe bool TrySetCodecApiValue(IMFTransform mft, Guid api, NativeVariant value)
    {
        if (Marshal.QueryInterface(mft.NativePointer, in CodecApiInterfaceGuid, out var codecApi) < 0)
        {
            return false;
        }

        try
        {
            var setValue = (delegate* unmanaged[Stdcall]<nint, Guid*, NativeVariant*, int>)(*(nint**)codecApi)[CodecApiSetValueSlot];
            return setValue(codecApi, &api, &value) >= 0;
        }
        finally
        {
            Marshal.Release(codecApi);
        }
    }
}
