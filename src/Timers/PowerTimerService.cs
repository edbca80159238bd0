/*
 * Keeps at most one pending shutdown or sign-out, stored as a UTC target that the one-second
 * heartbeat, or any caller of Tick, checks against the injected clock through PowerTimerSchedule.
 * Entering Warning raises WarningStarted, reaching Due runs the action through the executor, and
 * finding the target Missed disarms it with an explanatory message. Every path that ends the timer
 * goes through Disarm, which clears the target and raises Disarmed, and changes to the public
 * state are announced through RaiseAll.
 */
using System;
using System.Windows.Threading;
using DesktopGauge.Settings;

namespace DesktopGauge.Timers;

/// <summary>
/// Owns the optional countdown until one power action. The scheduled instant is the source
/// of truth, so sleep or a delayed tick cannot extend the countdown. A conflicting external
/// shutdown is cancelled only after the user asks to cancel this timer.
/// </summary>
public sealed partial class PowerTimerService : ObservableObject, IDisposable
{
    /// <summary>
    /// Passed to the executor as the shutdown delay and quoted in the success message.
    /// </summary>
    private const uint ShutdownGraceSeconds = 30;

    private readonly IPowerActionExecutor _executor;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly DispatcherTimer _heartbeat;

    private DateTimeOffset? _targetUtc;
    private PowerTimerAction _action;
    private PowerTimerPhase _phase;
    private bool _forceOtherApps;
    private bool _disposed;
    private string _lastMessage = string.Empty;

    /// <summary>
    /// With startHeartbeat false no timer is created, and the phase advances only through explicit
    /// Tick calls.
    /// </summary>
    public PowerTimerService(IPowerActionExecutor? executor = null, Func<DateTimeOffset>? utcNow = null, bool startHeartbeat = true)
    {
        _executor = executor ?? new WindowsPowerActionExecutor();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);

        if (!startHeartbeat)
            return;
        _heartbeat = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
        _heartbeat.Tick += (_, _) => Tick();
        _heartbeat.Start();
    }

    public event EventHandler? WarningStarted;
    public event EventHandler? Disarmed;

    public PowerTimerAction Action => _action;
    public PowerTimerPhase Phase => _phase;
    public bool ForceOtherApps => _forceOtherApps;
    public DateTimeOffset? TargetLocal => _targetUtc?.ToLocalTime();
    /// <summary>
    /// Computed from the clock on each read and floored at zero, so a late tick never shows a
    /// negative countdown.
    /// </summary>
    public TimeSpan Remaining => _targetUtc is { } target ? Max(target - _utcNow(), TimeSpan.Zero) : TimeSpan.Zero;
    public string RemainingText => PowerTimerSchedule.FormatRemaining(Remaining);
    public string LastMessage => _lastMessage;

    public string StatusText
    {
        get
        {
            if (TargetLocal is not { } local)
                return "No timer is set.";
            return $"{PowerTimerSchedule.Describe(_action)} at {local.LocalDateTime.ToString("t")} — {RemainingText} remaining.";
        }
    }

    /// <summary>Arms one timer, replacing any earlier unfinished timer.</summary>
    public bool TryArm(PowerTimerAction action, DateTimeOffset targetLocal, bool forceOtherApps, out string error)
    {
        // The offset of targetLocal fixes the instant, and the lead must fall between one minute
        // and 24 hours inclusive.
        var utc = targetLocal.ToUniversalTime();
        var lead = utc - _utcNow();
        if (!PowerTimerSchedule.IsAcceptableLead(lead))
        {
            error = lead < PowerTimerSchedule.MinimumLead
                ? "Choose a time at least one minute from now."
                : "Choose a time within the next 24 hours.";
            return false;
        }

        _targetUtc = utc;
        _action = action;
        _forceOtherApps = forceOtherApps;
        // Arming replaces any earlier target without raising Disarmed. A lead of exactly one
        // minute starts straight in Warning, and WarningStarted is then never raised, because the
        // next Tick sees no transition.
        SetPhase(PowerTimerSchedule.Evaluate(utc, _utcNow()));
        SetMessage(string.Empty);
        RaiseAll();
        error = string.Empty;
        return true;
    }

    /// <summary>Cancels this timer and also withdraws an active Windows shutdown.</summary>
    public void Cancel(string? message = null)
    {
        var wasArmed = IsArmed;
        Disarm();
        // The executor is asked to cancel even when nothing was armed, and its failure message
        // replaces the caller's message.
        var result = _executor.CancelPendingShutdown();
        SetMessage(
            result.Succeeded
                ? message ?? (wasArmed ? "Timer cancelled." : "Any pending shutdown was cancelled.")
                : result.Message);
        RaiseAll();
    }

    public void FireNow()
    {
        if (IsArmed)
            Fire();
    }

    public void Tick()
    {
        if (_targetUtc is not { } target)
            return;

        var newPhase = PowerTimerSchedule.Evaluate(target, _utcNow());
        var oldPhase = _phase;
        SetPhase(newPhase);

        switch (newPhase)
        {
            // Raised only on the tick that enters Warning.
            case PowerTimerPhase.Warning when oldPhase != PowerTimerPhase.Warning:
                WarningStarted?.Invoke(this, EventArgs.Empty);
                break;

            case PowerTimerPhase.Due:
                // Fire disarms and raises its own notifications, so the shared RaiseAll below is
                // skipped.
                Fire();
                return;

            // Reached when the first tick after the target comes more than two minutes late.
            case PowerTimerPhase.Missed:
                Disarm();
                SetMessage("The scheduled time passed while this PC was asleep or Desktop Gauge was not running, so nothing was done.");
                break;
        }

        RaiseAll();
    }

    private void Fire()
    {
        // Copied before Disarm, whose Disarmed handlers could arm a new timer and overwrite these
        // fields; disarming first also means a failed action is not retried on the next tick.
        var action = _action;
        var forceOtherApps = _forceOtherApps;
        Disarm();

        var result = action == PowerTimerAction.Shutdown
            ? _executor.Shutdown(ShutdownGraceSeconds, forceOtherApps, "Desktop Gauge is shutting this PC down on a timer you set.")
            : _executor.LogOff();

        SetMessage(
            result.Succeeded
                ? action == PowerTimerAction.Shutdown
                    ? $"Shutting down. Windows allows about {ShutdownGraceSeconds} seconds to cancel."
                    : "Signing out."
                : result.Message);
        RaiseAll();
    }

    private void Disarm()
    {
        // Leaves the action and the force flag untouched, and raises Disarmed on every call,
        // including when nothing was armed.
        _targetUtc = null;
        SetPhase(PowerTimerPhase.Idle);
        Disarmed?.Invoke(this, EventArgs.Empty);
    }

    private void SetPhase(PowerTimerPhase phase)
    {
        if (_phase == phase)
            return;
        _phase = phase;
        OnPropertyChanged(nameof(Phase));
    }

    private void SetMessage(string message)
    {
        if (_lastMessage == message)
            return;
        _lastMessage = message;
        OnPropertyChanged(nameof(LastMessage));
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(IsArmed));
        OnPropertyChanged(nameof(Action));
        OnPropertyChanged(nameof(TargetLocal));
        OnPropertyChanged(nameof(Remaining));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(StatusText));
    }

    private static TimeSpan Max(TimeSpan left, TimeSpan right) => left > right ? left : right;

    /// <summary>
    /// Repeat calls do nothing; the heartbeat is stopped only if one was created.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _heartbeat?.Stop();
    }
}
