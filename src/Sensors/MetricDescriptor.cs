namespace DesktopGauge.Sensors;

public enum MetricKind
{
    Percent,
    Temperature,
    Memory,
    Fan,
    Count,
    Frequency,
    Power,
    Rate
}

/// <summary>
/// Neutral readings have no direction of concern.
/// </summary>
public enum MetricScaleBehavior
{
    HigherIsWorse,
    LowerIsWorse,
    Neutral
}
