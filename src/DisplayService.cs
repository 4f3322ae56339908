using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>Lists the display modes that Windows reports for the primary monitor.</summary>
static class DisplayService
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2,
            dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DEVMODE mode);

    internal static List<DisplayMode> GetModes()
    {
        var modes = new List<DisplayMode>();
        var seen = new HashSet<long>();
        var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
        // Windows lists a mode for every depth and rate; the first mode of each size is kept, and its
        // number is the index that LauncherOption.if stores.
        for (int index = 0; EnumDisplaySettings(null, index, ref mode); index++)
            if (seen.Add(((long)mode.dmPelsWidth << 32) | (uint)mode.dmPelsHeight))
                modes.Add(new DisplayMode { Index = index, Width = mode.dmPelsWidth, Height = mode.dmPelsHeight,
                    Frequency = mode.dmDisplayFrequency });
        return modes;
    }
}
