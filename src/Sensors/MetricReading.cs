namespace DesktopGauge.Sensors;

/// <summary>One value, or the reason there is none.</summary>
public readonly struct MetricReading
{
    private MetricReading(double? value, string? unavailableReason)
    {
        Value = value;
        UnavailableReason = unavailableReason;
    }

    /// <summary>Null when the reading is unavailable.</summary>
    public double? Value { get; }
    public bool HasValue => Value.HasValue;
    /// <summary>Null when there is a value.</summary>
    public string? UnavailableReason { get; }

    public static MetricReading Ok(double value) => new(value, null);
    public static MetricReading Unavailable(string reason) => new(null, reason);
}
