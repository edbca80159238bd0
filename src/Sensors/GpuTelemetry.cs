using System.Runtime.InteropServices;

namespace DesktopGauge.Sensors;

/// <summary>
/// GPU temperature and fan speed from the Windows GPU scheduler (the D3DKMT interface in
/// gdi32.dll), used for GPUs whose driver gives the hardware library neither.
/// </summary>
public sealed class GpuTelemetry
{
    private const int KmtQaiTypeAdapterRegistryInfo = 8;
    private const int KmtQaiTypeAdapterPerfData = 62;

    private IReadOnlyList<AdapterReading> _adapters = [];

    /// <summary>
    /// Reads every adapter's name and performance data into the cache. Never throws; where D3DKMT
    /// is absent the cache stays empty.
    /// </summary>
    public void Refresh()
    {
        var adapters = new List<AdapterReading>();
        try
        {
            ReadAdapters(adapters);
        }
        catch
        {
            // Includes DllNotFoundException and EntryPointNotFoundException where gdi32 has no
            // D3DKMT; the poll treats that as no scheduler data.
        }
        _adapters = adapters;
    }

    /// <summary>The cached adapter whose description equals the GPU's name, ignoring case, or null.</summary>
    public AdapterReading? Find(string gpuName)
    {
        string name = gpuName.Trim();
        return _adapters.FirstOrDefault(adapter =>
            string.Equals(adapter.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>One adapter's scheduler readings; null where the adapter reports 0.</summary>
    public sealed record AdapterReading(string Name, double? TemperatureC, double? FanRpm);

    private static void ReadAdapters(List<AdapterReading> adapters)
    {
        // The first call, with no buffer, only reports how many adapters there are.
        var enumeration = new EnumAdapters2();
        if (D3DKMTEnumAdapters2(ref enumeration) != 0 || enumeration.NumAdapters == 0)
        {
            return;
        }

        int infoSize = Marshal.SizeOf<AdapterInfo>();
        nint buffer = Marshal.AllocHGlobal(infoSize * (int)enumeration.NumAdapters);
        var handles = new List<uint>();
        try
        {
            enumeration.pAdapters = buffer;
            // Fails when an adapter arrived between the two calls; the next refresh tries again.
            if (D3DKMTEnumAdapters2(ref enumeration) != 0)
            {
                return;
            }
            for (int index = 0; index < enumeration.NumAdapters; index++)
            {
                handles.Add(Marshal.PtrToStructure<AdapterInfo>(buffer + index * infoSize).hAdapter);
            }

            foreach (uint handle in handles)
            {
                if (TryQuery(handle, KmtQaiTypeAdapterRegistryInfo, out AdapterRegistryInfo registry)
                    && TryQuery(handle, KmtQaiTypeAdapterPerfData, out AdapterPerfData performance))
                {
                    adapters.Add(new AdapterReading(
                        (registry.AdapterString ?? string.Empty).Trim(),
                        // Reported in tenths of a degree Celsius.
                        performance.Temperature > 0 ? performance.Temperature / 10d : null,
                        performance.FanRPM > 0 ? performance.FanRPM : null));
                }
            }
        }
        finally
        {
            // EnumAdapters2 opened a handle for every adapter it returned.
            foreach (uint handle in handles)
            {
                var close = new CloseAdapter { hAdapter = handle };
                D3DKMTCloseAdapter(ref close);
            }
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static bool TryQuery<T>(uint adapter, int type, out T data) where T : struct
    {
        data = default;
        int size = Marshal.SizeOf<T>();
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            // Zeroed input: for the performance data this asks for physical adapter 0.
            Marshal.Copy(new byte[size], 0, buffer, size);
            var query = new QueryAdapterInfo
            {
                hAdapter = adapter,
                Type = type,
                pPrivateDriverData = buffer,
                PrivateDriverDataSize = (uint)size
            };
            if (D3DKMTQueryAdapterInfo(ref query) != 0)
            {
                return false;
            }
            data = Marshal.PtrToStructure<T>(buffer);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // Each returns an NTSTATUS; 0 is success.
    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTEnumAdapters2(ref EnumAdapters2 enumeration);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapterInfo query);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    private static extern int D3DKMTCloseAdapter(ref CloseAdapter close);

    [StructLayout(LayoutKind.Sequential)]
    private struct EnumAdapters2
    {
        public uint NumAdapters;
        public nint pAdapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterInfo
    {
        public uint hAdapter;
        public uint AdapterLuidLowPart;
        public int AdapterLuidHighPart;
        public uint NumOfSources;
        public int bPrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct QueryAdapterInfo
    {
        public uint hAdapter;
        public int Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterRegistryInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string AdapterString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string BiosString;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DacType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ChipType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AdapterPerfData
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint FanRPM;
        public uint Power;
        public uint Temperature;
        public byte PowerStateOverride;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CloseAdapter
    {
        public uint hAdapter;
    }
}
