namespace DesktopGauge.Sensors;

/// <summary>One row of the computer specs table.</summary>
public sealed record ComputerSpecItem(string Category, string Label, string Value);
