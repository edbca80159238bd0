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

/// <summary>
/// One reading the overlay can show. A record, so two descriptors with the same values compare
/// equal.
/// </summary>
public sealed record MetricDescriptor(
    string Id,
    string GroupId,
    string GroupLabel,
    string Label,
    string Unit,
    double Min,
    double Max,
    MetricKind Kind,
    Provenance Provenance,
    bool DefaultVisible,
    MetricScaleBehavior ScaleBehavior,
    string? Explanation,
    string? SelectionGroup)
{
    /// <summary>What the reading means and where it comes from: its own explanation, else the
    /// general one.</summary>
    public string ProvenanceNote => string.IsNullOrWhiteSpace(Explanation)
        ? SensorExplanation.Describe(GroupId, GroupLabel, Label, Kind, Provenance)
        : Explanation;

    /// <summary>
    /// The 0..1 level of concern: the value's place between Min and Max, turned round for
    /// LowerIsWorse, and 0 for Neutral readings or an empty scale.
    /// </summary>
    public double Normalise(double value)
    {
        if (ScaleBehavior == MetricScaleBehavior.Neutral || Max <= Min) return 0;
        var fraction = Math.Clamp((value - Min) / (Max - Min), 0, 1);
        return ScaleBehavior == MetricScaleBehavior.LowerIsWorse ? 1 - fraction : fraction;
    }
}
