namespace DesktopGauge.Sensors;

/// <summary>One display attached to the desktop; position and size are in device pixels.</summary>
public sealed record DisplaySpec(
    string StableId,
    string DeviceName,
    string MonitorName,
    string AdapterName,
    bool IsPrimary,
    int Left,
    int Top,
    int Width,
    int Height,
    int RefreshHz);
