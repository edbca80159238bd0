// Stand-in for LibreHardwareMonitorLib (the package registry here does not serve it): the processor on
// Linux, with per-core load from /proc/stat and per-core clocks from /proc/cpuinfo.

using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

/// <summary>
/// One processor covering every logical processor in /proc/cpuinfo. Loads need two samples, so they
/// stay null until the second Update.
/// </summary>
internal sealed class CpuHardware : IHardware
{
    private readonly List<ISensor> _sensors = [];
    private readonly Sensor _coreMax;
    private readonly Sensor _coreAverage;
    // Keyed by the /proc/stat line label: "cpu" for the total, "cpuN" for logical processor N.
    private readonly Dictionary<string, Sensor> _loads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (long Idle, long Total)> _previous = new(StringComparer.Ordinal);
    private readonly List<(Sensor Sensor, string Processor)> _clocks = [];

    private CpuHardware(List<Dictionary<string, string>> processors)
    {
        Name = processors[0].GetValueOrDefault("model name") ?? "CPU";
        Identifier = new Identifier("cpu", "0");
        _loads["cpu"] = Add(SensorType.Load, "CPU Total");

        // Logical processors sharing a physical core; without topology fields each one is its own core.
        IGrouping<string, Dictionary<string, string>>[] cores = [.. processors.GroupBy(p =>
            p.TryGetValue("core id", out string? core)
                ? $"{p.GetValueOrDefault("physical id")}/{core}"
                : "processor " + p["processor"])];
        for (int n = 1; n <= cores.Length; n++)
        {
            Dictionary<string, string>[] threads = [.. cores[n - 1]];
            for (int m = 1; m <= threads.Length; m++)
            {
                string name = threads.Length > 1 ? $"CPU Core #{n} Thread #{m}" : $"CPU Core #{n}";
                _loads["cpu" + threads[m - 1]["processor"]] = Add(SensorType.Load, name);
            }
        }
        _coreMax = Add(SensorType.Load, "CPU Core Max");
        _coreAverage = Add(SensorType.Load, "CPU Core Average");

        // Threads of one core share its clock, so the core's first logical processor is read.
        if (processors[0].ContainsKey("cpu MHz"))
        {
            for (int n = 1; n <= cores.Length; n++)
            {
                _clocks.Add((Add(SensorType.Clock, $"Core #{n}"), cores[n - 1].First()["processor"]));
            }
        }
    }

    public HardwareType HardwareType => HardwareType.Cpu;
    public string Name { get; }
    public Identifier Identifier { get; }
    public IReadOnlyList<ISensor> Sensors => _sensors;
    public IReadOnlyList<IHardware> SubHardware => [];

    /// <summary>The processor, or nothing when /proc/cpuinfo cannot be read.</summary>
    internal static IEnumerable<IHardware> Discover()
    {
        List<Dictionary<string, string>> processors = ReadCpuInfo();
        return processors.Count == 0 ? [] : [new CpuHardware(processors)];
    }

    public void Update()
    {
        try
        {
            UpdateLoads();
        }
        catch
        {
            // No readable /proc/stat: the loads keep their last values.
        }

        Dictionary<string, string?> mhz = ReadCpuInfo().ToDictionary(p => p["processor"], p => p.GetValueOrDefault("cpu MHz"));
        foreach ((Sensor sensor, string processor) in _clocks)
        {
            sensor.Value = mhz.GetValueOrDefault(processor) is { } text
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    ? value
                    : null;
        }
    }

    private void UpdateLoads()
    {
        // The cpu lines come first in /proc/stat.
        foreach (string line in File.ReadLines("/proc/stat").TakeWhile(l => l.StartsWith("cpu", StringComparison.Ordinal)))
        {
            string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // user nice system idle iowait irq softirq steal; guest time is already counted in user.
            long[] ticks = [.. fields.Skip(1).Take(8).Select(f => long.Parse(f, CultureInfo.InvariantCulture))];
            long idle = ticks[3] + (ticks.Length > 4 ? ticks[4] : 0);
            long total = ticks.Sum();
            if (_previous.TryGetValue(fields[0], out (long Idle, long Total) last)
                && total > last.Total
                && _loads.TryGetValue(fields[0], out Sensor? sensor))
            {
                float busy = 100f * (1f - (float)(idle - last.Idle) / (total - last.Total));
                sensor.Value = Math.Clamp(busy, 0f, 100f);
            }
            _previous[fields[0]] = (idle, total);
        }

        float[] coreLoads = [.. _loads.Where(pair => pair.Key != "cpu" && pair.Value.Value.HasValue).Select(pair => pair.Value.Value!.Value)];
        _coreMax.Value = coreLoads.Length > 0 ? coreLoads.Max() : null;
        _coreAverage.Value = coreLoads.Length > 0 ? coreLoads.Average() : null;
    }

    private Sensor Add(SensorType type, string name)
    {
        // Numbered per type in creation order, so the ids stay the same across updates.
        int index = _sensors.Count(sensor => sensor.SensorType == type);
        var sensor = new Sensor(type, name, new Identifier(Identifier, type.ToString().ToLowerInvariant(), index.ToString(CultureInfo.InvariantCulture)));
        _sensors.Add(sensor);
        return sensor;
    }

    /// <summary>One key/value map per logical processor; empty when /proc/cpuinfo cannot be read.</summary>
    private static List<Dictionary<string, string>> ReadCpuInfo()
    {
        List<Dictionary<string, string>> processors = [];
        try
        {
            Dictionary<string, string>? current = null;
            foreach (string line in File.ReadLines("/proc/cpuinfo"))
            {
                int colon = line.IndexOf(':');
                if (colon < 0)
                {
                    current = null;  // a blank line ends a processor's block
                    continue;
                }
                string key = line[..colon].Trim();
                if (key == "processor")
                {
                    processors.Add(current = new Dictionary<string, string>(StringComparer.Ordinal));
                }
                if (current is not null)
                {
                    current[key] = line[(colon + 1)..].Trim();
                }
            }
        }
        catch
        {
            processors.Clear();
        }
        return processors;
    }
}
