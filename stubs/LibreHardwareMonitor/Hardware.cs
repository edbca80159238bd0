// Stand-in for LibreHardwareMonitorLib (the package registry here does not serve it): the hardware and
// sensor contracts, their kinds and the path-like identifier that names them.

namespace LibreHardwareMonitor.Hardware;

/// <summary>The kinds of hardware the app tells apart.</summary>
public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Memory,
    Motherboard,
    SuperIO,
    Storage,
    Network,
    Psu,
}

/// <summary>The kinds of reading a sensor gives.</summary>
public enum SensorType
{
    Load,
    Clock,
    Temperature,
    Power,
    Fan,
    Data,
    SmallData,
    Throughput,
}

/// <summary>A path-like id such as "/cpu/0/load/3", stable for the life of the hardware.</summary>
public sealed class Identifier
{
    private readonly string _path;

    internal Identifier(params string[] parts) => _path = "/" + string.Join('/', parts);

    internal Identifier(Identifier parent, params string[] parts) => _path = parent._path + "/" + string.Join('/', parts);

    public override string ToString() => _path;
}

/// <summary>One device with its sensors.</summary>
public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    Identifier Identifier { get; }
    IReadOnlyList<ISensor> Sensors { get; }
    IReadOnlyList<IHardware> SubHardware { get; }

    /// <summary>Reads the device again and refreshes its sensor values.</summary>
    void Update();
}

/// <summary>One reading of a device; Value is null until the device has produced it.</summary>
public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    Identifier Identifier { get; }
    float? Value { get; }

    /// <summary>How much value history to keep. This stand-in keeps none, so the setting is only stored.</summary>
    TimeSpan ValuesTimeWindow { get; set; }
}

internal sealed class Sensor(SensorType sensorType, string name, Identifier identifier) : ISensor
{
    public SensorType SensorType { get; } = sensorType;
    public string Name { get; } = name;
    public Identifier Identifier { get; } = identifier;
    public float? Value { get; set; }
    public TimeSpan ValuesTimeWindow { get; set; }
}
