/*
 * Names a power timer's two actions, matching IPowerActionExecutor's Shutdown and LogOff.
 */
namespace DesktopGauge.Timers;

public enum PowerTimerAction
{
    Shutdown,
    LogOff
}
