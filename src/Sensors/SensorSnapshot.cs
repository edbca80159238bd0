namespace DesktopGauge.Sensors;

/// <summary>The readings of one poll keyed by metric id, with how fresh they are.</summary>
public sealed class SensorSnapshot(IReadOnlyDictionary<string, MetricReading> readings)
{
    internal IReadOnlyDictionary<string, MetricReading> Readings => readings;

    /// <summary>An id this snapshot does not carry reads as unavailable.</summary>
    public MetricReading this[string id] => readings.TryGetValue(id, out var reading)
        ? reading
        : MetricReading.Unavailable("not in this snapshot");

    public bool TryGetReading(string id, out MetricReading reading) => readings.TryGetValue(id, out reading);

    public SnapshotFreshness Freshness { get; init; }
    /// <summary>When the readings were taken; null when they never were.</summary>
    public DateTimeOffset? CapturedAtUtc { get; init; }
    /// <summary>MinValue until the snapshot is published.</summary>
    public DateTimeOffset PublishedAtUtc { get; init; } = DateTimeOffset.MinValue;
    public int ConsecutiveFailures { get; init; }
    public string? FreshnessReason { get; init; }
}
