namespace DesktopGauge.Timers;

public sealed partial class PowerTimerService
{
    /// <summary>True while a target time is set.</summary>
    public bool IsArmed => _targetUtc is not null;
}
