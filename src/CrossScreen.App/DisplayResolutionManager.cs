/*
 * Lists and changes the resolution of one display device through the Win32 display-settings API.
 * GetSupportedModes enumerates the driver's modes, collapses them to one entry per width and
 * height with a preferred refresh rate, and adds the current mode if missing. ApplyResolution
 * starts from the current settings, overwrites size and refresh rate, validates with a test call
 * and only then commits. Failures come back as localized text, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CrossScreen.App;

/// <summary>
/// Label is also what ToString returns, so lists showing these records display it directly.
/// </summary>
public sealed record DisplayResolutionMode(int Width, int Height, int RefreshHz)
{
    public string Label => $"{Width} x {Height} ({RefreshHz} Hz)";
    public override string ToString() => Label;
}

/// <summary>Dynamically gets and sets display modes using Windows User32 EnumDisplaySettings and ChangeDisplaySettingsEx.</summary>
public static class DisplayResolutionManager
{
    /// <summary>
    /// Used as the mode index to read the mode the device is currently using rather than an
    /// enumerated one.
    /// </summary>
    private const int EnumCurrentSettings = -1;
    private const uint DmPelsWidth = 0x00080000;
    private const uint DmPelsHeight = 0x00100000;
    private const uint DmDisplayFrequency = 0x00400000;
    private const uint CdsUpdateRegistry = 1;
    private const uint CdsTest = 2;
    private const int DispChangeSuccessful = 0;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string lpszDeviceName, int iModeNum, ref DevMode lpDevMode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string lpszDeviceName, ref DevMode lpDevMode, nint hwnd, uint dwflags, nint lParam);

    /// <summary>
    /// Managed mirror of the native DEVMODE; field order and the fixed 32-character strings must
    /// match the native layout, since DmSize is taken from Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DmDeviceName;
        public ushort DmSpecVersion;
        public ushort DmDriverVersion;
        public ushort DmSize;
        public ushort DmDriverExtra;
        public uint DmFields;
        public int DmPositionX;
        public int DmPositionY;
        public uint DmDisplayOrientation;
        public uint DmDisplayFixedOutput;
        public short DmColor;
        public short DmDuplex;
        public short DmYResolution;
        public short DmTTOption;
        public short DmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DmFormName;
        public ushort DmLogPixels;
        public uint DmBitsPerPel;
        public uint DmPelsWidth;
        public uint DmPelsHeight;
        public uint DmDisplayFlags;
        public uint DmDisplayFrequency;
        public uint DmICMMethod;
        public uint DmICMIntent;
        public uint DmMediaType;
        public uint DmDitherType;
        public uint DmReserved1;
        public uint DmReserved2;
        public uint DmPanningWidth;
        public uint DmPanningHeight;
    }

    public static (List<DisplayResolutionMode> Modes, DisplayResolutionMode? Current) GetSupportedModes(string deviceName)
    {
        var distinctModes = new Dictionary<(int Width, int Height), int>();
        // DmSize must be set before the call so the API knows how large a structure it is filling.
        var devMode = new DevMode { DmSize = (ushort)Marshal.SizeOf<DevMode>() };
        
        // The index counts up until the API returns false, which ends enumeration; the same struct
        // is reused for every call.
        for (int i = 0; EnumDisplaySettingsW(deviceName, i, ref devMode); i++)
        {
            if (devMode.DmBitsPerPel == 32 && devMode.DmPelsWidth >= 800 && devMode.DmPelsHeight >= 600)
            {
                var w = (int)devMode.DmPelsWidth;
                var h = (int)devMode.DmPelsHeight;
                var freq = (int)devMode.DmDisplayFrequency;
                
                if (freq >= 24)
                {
                    if (!distinctModes.TryGetValue((w, h), out var existing))
                    {
                        distinctModes[(w, h)] = freq;
                    }
                    else
                    {
                        // 60 Hz wins once seen, otherwise the highest rate wins: for 1920x1080
                        // reported at 144, 60 and 120 Hz, 144 is stored, 60 replaces it, and 120
                        // leaves 60 in place.
                        if (freq == 60 || (existing != 60 && freq > existing))
                        {
                            distinctModes[(w, h)] = freq;
                        }
                    }
                }
            }
        }

        DisplayResolutionMode? current = null;
        var devModeCurrent = new DevMode { DmSize = (ushort)Marshal.SizeOf<DevMode>() };
        if (EnumDisplaySettingsW(deviceName, EnumCurrentSettings, ref devModeCurrent))
        {
            if (devModeCurrent.DmPelsWidth > 0)
            {
                current = new DisplayResolutionMode(
                    (int)devModeCurrent.DmPelsWidth,
                    (int)devModeCurrent.DmPelsHeight,
                    (int)devModeCurrent.DmDisplayFrequency);

                // The current mode may fall outside the filters above, for example below 800x600,
                // so it is added with its own rate to stay selectable; an existing entry is not
                // overwritten.
                if (!distinctModes.ContainsKey((current.Width, current.Height)))
                {
                    distinctModes[(current.Width, current.Height)] = current.RefreshHz;
                }
            }
        }
        
        // Largest pixel area first, width breaking ties: 1920x1080 (2,073,600 pixels) precedes
        // 1600x1200 (1,920,000).
        var modes = distinctModes.Select(kv => new DisplayResolutionMode(kv.Key.Width, kv.Key.Height, kv.Value))
                                 .OrderByDescending(m => (long)m.Width * m.Height)
                                 .ThenByDescending(m => m.Width)
                                 .ToList();

        return (modes, current);
    }

    public static (bool Success, string? Error) ApplyResolution(string deviceName, int width, int height, int refreshHz)
    {
        var devMode = new DevMode { DmSize = (ushort)Marshal.SizeOf<DevMode>() };
        if (!EnumDisplaySettingsW(deviceName, EnumCurrentSettings, ref devMode))
        {
            return (false, AppLocalization.IsEnglish ? "Could not read current display settings." : "Không thể đọc cấu hình màn hình hiện tại.");
        }

        devMode.DmPelsWidth = (uint)width;
        devMode.DmPelsHeight = (uint)height;
        devMode.DmDisplayFrequency = (uint)refreshHz;
        // Only the three changed members are flagged, so the other fields read from the current
        // settings are not applied.
        devMode.DmFields = DmPelsWidth | DmPelsHeight | DmDisplayFrequency;

        // The test call checks the mode without changing the display, so an unsupported mode is
        // rejected before anything is committed.
        int result = ChangeDisplaySettingsExW(deviceName, ref devMode, nint.Zero, CdsTest, nint.Zero);
        if (result != DispChangeSuccessful)
        {
            return (false, AppLocalization.IsEnglish 
                ? $"Resolution {width}x{height}@{refreshHz}Hz is not supported by this display (code {result})." 
                : $"Màn hình không hỗ trợ độ phân giải {width}x{height}@{refreshHz}Hz (mã lỗi {result}).");
        }

        // Applies the change and stores it in the registry so it persists; a failure here reports
        // the API's result code.
        result = ChangeDisplaySettingsExW(deviceName, ref devMode, nint.Zero, CdsUpdateRegistry, nint.Zero);
        if (result != DispChangeSuccessful)
        {
            return (false, AppLocalization.IsEnglish 
                ? $"Failed to apply resolution (code {result})." 
                : $"Không thể áp dụng độ phân giải (mã lỗi {result}).");
        }

        return (true, null);
    }
}
