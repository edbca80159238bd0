namespace DesktopGauge.Timers;

public enum PowerTimerPhase
{
    /// <summary>No active timer and no overdue timer.</summary>
    Idle,

    /// <summary>A timer is counting down, no warning window has opened yet.</summary>
    Counting,

    /// <summary>Inside the warning window.</summary>
    Warning,

    /// <summary>The timer just came due; action is about to be requested.</summary>
    Due,

    /// <summary>The machine was asleep at the deadline.</summary>
    Missed
}
