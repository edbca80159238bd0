namespace DesktopGauge.Timers;

/// <summary>Runs a shutdown or log-off request.</summary>
public interface IPowerActionExecutor
{
    /// <summary>Ask Windows to shut down after a grace period.</summary>
    PowerActionResult Shutdown(uint gracePeriodSeconds, bool forceOtherApps, string message);
    /// <summary>Sign the current user out.</summary>
    PowerActionResult LogOff();
    /// <summary>Cancel the pending system shutdown, if any.</summary>
    PowerActionResult CancelPendingShutdown();
}
