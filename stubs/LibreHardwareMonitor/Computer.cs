// Stand-in for LibreHardwareMonitorLib (the package registry here does not serve it): the computer, which
// holds the hardware of every enabled category and reports hardware as categories are switched on or off.

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// The hardware of the enabled categories. Only the processor and the network adapters are read here;
/// the other categories find no hardware, so their switches only hold the setting.
/// </summary>
public sealed class Computer
{
    // Replaced, never changed in place, so a caller enumerating Hardware is not disturbed by a switch.
    private IReadOnlyList<IHardware> _hardware = [];
    private bool _open;
    private bool _cpuEnabled;
    private bool _networkEnabled;

    public bool IsCpuEnabled
    {
        get => _cpuEnabled;
        set => Switch(ref _cpuEnabled, value, HardwareType.Cpu, CpuHardware.Discover);
    }

    public bool IsNetworkEnabled
    {
        get => _networkEnabled;
        set => Switch(ref _networkEnabled, value, HardwareType.Network, NetworkHardware.Discover);
    }

    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    /// <summary>The hardware found so far; empty until Open.</summary>
    public IReadOnlyList<IHardware> Hardware => _hardware;

    /// <summary>The firmware's memory module table.</summary>
    public SMBios SMBios { get; } = new();

    public event Action<IHardware>? HardwareAdded;
    public event Action<IHardware>? HardwareRemoved;

    /// <summary>Finds the hardware of every enabled category.</summary>
    public void Open()
    {
        if (_open)
        {
            return;
        }
        _open = true;
        if (_cpuEnabled)
        {
            Add(CpuHardware.Discover());
        }
        if (_networkEnabled)
        {
            Add(NetworkHardware.Discover());
        }
    }

    /// <summary>Drops all hardware.</summary>
    public void Close()
    {
        if (!_open)
        {
            return;
        }
        _open = false;
        Remove(_ => true);
    }

    private void Switch(ref bool enabled, bool value, HardwareType type, Func<IEnumerable<IHardware>> discover)
    {
        if (enabled == value)
        {
            return;
        }
        enabled = value;
        // Before Open the switch is only remembered; Open finds the hardware.
        if (!_open)
        {
            return;
        }
        if (value)
        {
            Add(discover());
        }
        else
        {
            Remove(hardware => hardware.HardwareType == type);
        }
    }

    private void Add(IEnumerable<IHardware> found)
    {
        foreach (IHardware hardware in found)
        {
            _hardware = [.. _hardware, hardware];
            HardwareAdded?.Invoke(hardware);
        }
    }

    private void Remove(Func<IHardware, bool> match)
    {
        foreach (IHardware hardware in _hardware.Where(match).ToArray())
        {
            _hardware = [.. _hardware.Where(other => other != hardware)];
            HardwareRemoved?.Invoke(hardware);
        }
    }
}
