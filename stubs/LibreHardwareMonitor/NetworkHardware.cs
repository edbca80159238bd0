// Stand-in for LibreHardwareMonitorLib (the package registry here does not serve it): one network adapter,
// with data totals and throughput from the adapter's byte counters.

using System.Diagnostics;
using System.Net.NetworkInformation;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// A network adapter named by its interface name. Speeds need two samples, so they stay null until the
/// second Update.
/// </summary>
internal sealed class NetworkHardware : IHardware
{
    // "GB" in the data totals means 1024^3 bytes.
    private const float BytesPerGb = 1024f * 1024 * 1024;

    private readonly NetworkInterface _adapter;
    private readonly Sensor _uploaded;
    private readonly Sensor _downloaded;
    private readonly Sensor _uploadSpeed;
    private readonly Sensor _downloadSpeed;
    private long _lastSent;
    private long _lastReceived;
    private long _lastTimestamp;  // 0 until the first sample

    private NetworkHardware(NetworkInterface adapter)
    {
        _adapter = adapter;
        Name = adapter.Name;
        Identifier = new Identifier("nic", adapter.Id);
        _uploaded = new Sensor(SensorType.Data, "Data Uploaded", new Identifier(Identifier, "data", "0"));
        _downloaded = new Sensor(SensorType.Data, "Data Downloaded", new Identifier(Identifier, "data", "1"));
        _uploadSpeed = new Sensor(SensorType.Throughput, "Upload Speed", new Identifier(Identifier, "throughput", "0"));
        _downloadSpeed = new Sensor(SensorType.Throughput, "Download Speed", new Identifier(Identifier, "throughput", "1"));
        Sensors = [_uploaded, _downloaded, _uploadSpeed, _downloadSpeed];
    }

    public HardwareType HardwareType => HardwareType.Network;
    public string Name { get; }
    public Identifier Identifier { get; }
    public IReadOnlyList<ISensor> Sensors { get; }
    public IReadOnlyList<IHardware> SubHardware => [];

    /// <summary>Every adapter except loopback, or nothing when adapters cannot be listed.</summary>
    internal static IEnumerable<IHardware> Discover()
    {
        try
        {
            return [.. NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(adapter => new NetworkHardware(adapter))];
        }
        catch
        {
            return [];
        }
    }

    public void Update()
    {
        long sent, received;
        try
        {
            IPInterfaceStatistics statistics = _adapter.GetIPStatistics();
            sent = statistics.BytesSent;
            received = statistics.BytesReceived;
        }
        catch
        {
            return;  // counters unreadable: the sensors keep their last values
        }
        long now = Stopwatch.GetTimestamp();
        _uploaded.Value = sent / BytesPerGb;
        _downloaded.Value = received / BytesPerGb;
        if (_lastTimestamp != 0)
        {
            double seconds = Stopwatch.GetElapsedTime(_lastTimestamp, now).TotalSeconds;
            // Counters that went backwards were reset, so that interval has no rate.
            _uploadSpeed.Value = sent >= _lastSent ? (float)((sent - _lastSent) / seconds) : null;
            _downloadSpeed.Value = received >= _lastReceived ? (float)((received - _lastReceived) / seconds) : null;
        }
        _lastSent = sent;
        _lastReceived = received;
        _lastTimestamp = now;
    }
}
