using System.Runtime.InteropServices;

namespace TellaNex;

/// <summary>The monitors on the desktop and their refresh rates, through user32.</summary>
public static class Display
{
    private const int AttachedToDesktop = 0x1;          // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
    private const int EnumCurrent = -1;                 // ENUM_CURRENT_SETTINGS
    private const int Interlaced = 0x2;                 // DM_INTERLACED
    private const int FieldFrequency = 0x400000;        // DM_DISPLAYFREQUENCY
    private const int UpdateRegistry = 0x1;             // CDS_UPDATEREGISTRY: the rate stays after a restart

    /// <summary>
    /// Each monitor's current size and rate, and the highest rate it offers at that size.
    /// Elsewhere than on Windows the list is empty.
    /// </summary>
    public static List<MonitorMode> Monitors()
    {
        var list = new List<MonitorMode>();
        if (!OperatingSystem.IsWindows()) return list;
        for (uint i = 0; ; i++)
        {
            var adapter = Device();
            if (!EnumDisplayDevices(null, i, ref adapter, 0)) break;
            if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
            var now = Mode();
            if (!EnumDisplaySettings(adapter.DeviceName, EnumCurrent, ref now)) continue;
            int max = now.dmDisplayFrequency;
            // Only modes the monitor accepts are listed; interlaced ones are not a real rate.
            for (int n = 0; ; n++)
            {
                var m = Mode();
                if (!EnumDisplaySettings(adapter.DeviceName, n, ref m)) break;
                if (m.dmPelsWidth == now.dmPelsWidth && m.dmPelsHeight == now.dmPelsHeight && (m.dmDisplayFlags & Interlaced) == 0)
                    max = Math.Max(max, m.dmDisplayFrequency);
            }
            // The monitor is the first device under its adapter output; without one the output's name stands in.
            var monitor = Device();
            string name = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) && monitor.DeviceString.Length > 0
                ? monitor.DeviceString : adapter.DeviceName.TrimStart('\\', '.');
            list.Add(new MonitorMode(adapter.DeviceName, name, now.dmPelsWidth, now.dmPelsHeight, now.dmDisplayFrequency, max, adapter.DeviceString));
        }
        return list;
    }

    /// <summary>Sets the monitor's refresh rate, keeping its size; false when Windows refuses the mode.</summary>
    public static bool SetHz(string device, int hz)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var m = Mode();
        if (!EnumDisplaySettings(device, EnumCurrent, ref m)) return false;
        m.dmDisplayFrequency = hz;
        m.dmFields = FieldFrequency;
        return ChangeDisplaySettingsEx(device, ref m, IntPtr.Zero, UpdateRegistry, IntPtr.Zero) == 0;
    }

    private static DISPLAY_DEVICE Device() => new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
    private static DEVMODE Mode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int modeNum, ref DEVMODE dm);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, int flags, IntPtr param);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // DEVMODEW (220 bytes) with the display side of its unions.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
