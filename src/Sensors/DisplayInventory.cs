using System.Globalization;
using System.Runtime.InteropServices;

namespace DesktopGauge.Sensors;

/// <summary>
/// Lists the displays attached to the desktop through EnumDisplayDevices and EnumDisplaySettings.
/// </summary>
public static class DisplayInventory
{
    private const uint DisplayDeviceAttachedToDesktop = 0x1;
    private const uint DisplayDevicePrimaryDevice = 0x4;
    private const uint EddGetDeviceInterfaceName = 0x1;
    private const int EnumCurrentSettings = -1;

    /// <summary>
    /// One entry per adapter output attached to the desktop, in enumeration order. The list is
    /// empty when the query fails, because the specs capture calls this without a try.
    /// </summary>
    public static IReadOnlyList<DisplaySpec> Discover()
    {
        var displays = new List<DisplaySpec>();
        try
        {
            var adapter = NewDisplayDevice();
            for (uint index = 0; EnumDisplayDevices(null, index, ref adapter, 0); index++)
            {
                if ((adapter.StateFlags & DisplayDeviceAttachedToDesktop) == 0)
                {
                    continue;
                }

                // The first monitor on this output; its interface id survives reboots and port
                // renumbering, unlike \\.\DISPLAYn.
                var monitor = NewDisplayDevice();
                bool hasMonitor = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, EddGetDeviceInterfaceName);

                var mode = new DevMode { dmSize = (ushort)Marshal.SizeOf<DevMode>() };
                bool hasMode = EnumDisplaySettings(adapter.DeviceName, EnumCurrentSettings, ref mode);

                displays.Add(new DisplaySpec(
                    StableId: hasMonitor ? monitor.DeviceID.Trim() : string.Empty,
                    DeviceName: adapter.DeviceName.Trim(),
                    MonitorName: hasMonitor ? monitor.DeviceString.Trim() : string.Empty,
                    AdapterName: adapter.DeviceString.Trim(),
                    IsPrimary: (adapter.StateFlags & DisplayDevicePrimaryDevice) != 0,
                    Left: hasMode ? mode.dmPositionX : 0,
                    Top: hasMode ? mode.dmPositionY : 0,
                    Width: hasMode ? (int)mode.dmPelsWidth : 0,
                    Height: hasMode ? (int)mode.dmPelsHeight : 0,
                    RefreshHz: hasMode ? (int)mode.dmDisplayFrequency : 0));
            }
        }
        catch
        {
            // Includes DllNotFoundException where user32 does not exist.
            return [];
        }
        return displays;
    }

    /// <summary>
    /// One specs-table line such as "DELL U2720Q · 3840 × 2160 @ 60 Hz · primary"; unknown parts
    /// (no name, zero size, a refresh rate of 0 or 1 Hz) are left out.
    /// </summary>
    public static string FormatValue(DisplaySpec display)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(display.MonitorName))
        {
            parts.Add(display.MonitorName.Trim());
        }

        // Rates of 0 and 1 Hz mean the driver's default, not a real rate.
        string refresh = display.RefreshHz > 1
            ? string.Create(CultureInfo.InvariantCulture, $"{display.RefreshHz} Hz")
            : string.Empty;
        if (display.Width > 0 && display.Height > 0)
        {
            string size = string.Create(CultureInfo.InvariantCulture, $"{display.Width} × {display.Height}");
            parts.Add(refresh.Length > 0 ? $"{size} @ {refresh}" : size);
        }
        else if (refresh.Length > 0)
        {
            parts.Add(refresh);
        }

        if (display.IsPrimary)
        {
            parts.Add("primary");
        }
        return string.Join(" · ", parts);
    }

    private static DisplayDevice NewDisplayDevice() => new() { cb = Marshal.SizeOf<DisplayDevice>() };

    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevices(string? device, uint deviceIndex, ref DisplayDevice displayDevice, uint flags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNumber, ref DevMode devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW with the display branch of its unions.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public uint dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public uint dmDisplayOrientation;
        public uint dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public uint dmDisplayFlags;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;
    }
}
