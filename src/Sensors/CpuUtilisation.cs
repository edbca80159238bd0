using System.Diagnostics;

namespace DesktopGauge.Sensors;

/// <summary>
/// The "% Processor Utility" counter for all processors, the frequency-aware figure Task Manager
/// shows. Opening it is slow, so SensorService builds it on a pool thread.
/// </summary>
public sealed class CpuUtilisation : IDisposable
{
    private readonly PerformanceCounter? _counter;

    public CpuUtilisation()
    {
        PerformanceCounter? counter = null;
        try
        {
            counter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", readOnly: true);
            // A rate counter's first sample has nothing to compare with and always reads 0.
            counter.NextValue();
            _counter = counter;
        }
        catch
        {
            // The category is missing or the performance counters are unavailable.
            counter?.Dispose();
        }
    }

    /// <summary>True when the counter opened and primed.</summary>
    public bool IsAvailable => _counter is not null;

    /// <summary>
    /// Utility since the previous read, capped at 100 because boost clocks can push it higher;
    /// null when the counter gives no value.
    /// </summary>
    public double? Read()
    {
        if (_counter is null)
        {
            return null;
        }
        try
        {
            float value = _counter.NextValue();
            return float.IsNaN(value) ? null : Math.Min(value, 100);
        }
        catch
        {
            return null;
        }
    }

    public void Dispose() => _counter?.Dispose();
}
