namespace DesktopGauge.Sensors;

/// <summary>
/// Stamps each published snapshot. After a failed poll the last good readings are kept for up to
/// maxRetainedFailures polls in a row; past that, or with no good poll yet, every metric reads as
/// unavailable.
/// </summary>
public sealed class SensorSnapshotFreshnessTracker(int maxRetainedFailures)
{
    private SensorSnapshot? _lastGood;
    private int _consecutiveFailures;

    public SensorSnapshot RecordSuccess(SensorSnapshot snapshot)
    {
        var now = DateTimeOffset.UtcNow;
        _consecutiveFailures = 0;
        _lastGood = new SensorSnapshot(snapshot.Readings)
        {
            Freshness = SnapshotFreshness.Fresh,
            CapturedAtUtc = now,
            PublishedAtUtc = now,
        };
        return _lastGood;
    }

    public SensorSnapshot RecordFailure(IReadOnlyList<MetricDescriptor> metrics, DateTimeOffset nowUtc, string reason)
    {
        _consecutiveFailures++;
        if (_lastGood is not null && _consecutiveFailures <= maxRetainedFailures)
        {
            return new SensorSnapshot(_lastGood.Readings)
            {
                Freshness = SnapshotFreshness.RetainedAfterPollFailure,
                CapturedAtUtc = _lastGood.CapturedAtUtc,
                PublishedAtUtc = nowUtc,
                ConsecutiveFailures = _consecutiveFailures,
                FreshnessReason = reason,
            };
        }

        var readings = new Dictionary<string, MetricReading>(StringComparer.Ordinal);
        foreach (var metric in metrics)
            readings[metric.Id] = MetricReading.Unavailable(reason);
        return new SensorSnapshot(readings)
        {
            Freshness = _lastGood is null ? SnapshotFreshness.NoData : SnapshotFreshness.Stale,
            PublishedAtUtc = nowUtc,
            ConsecutiveFailures = _consecutiveFailures,
            FreshnessReason = reason,
        };
    }
}
