/*
 * Turns a target instant and the current time into a timer phase, checks how far ahead a timer may
 * be set, and formats countdowns and action names for display.
 */
using System;

namespace DesktopGauge.Timers;

public static class PowerTimerSchedule
{
    public static readonly TimeSpan WarningLead = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan MissedAfter = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan MinimumLead = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaximumLead = TimeSpan.FromHours(24);

    public static PowerTimerPhase Evaluate(DateTimeOffset targetUtc, DateTimeOffset nowUtc)
        => Evaluate(targetUtc, nowUtc, WarningLead, MissedAfter);

    /// <summary>
    /// With the default leads, 90 seconds left is Counting and exactly 60 seconds is Warning, since
    /// the test is strict. Zero, and up to two minutes late, is Due; three minutes late is Missed.
    /// </summary>
    public static PowerTimerPhase Evaluate(DateTimeOffset targetUtc, DateTimeOffset nowUtc, TimeSpan warningLead, TimeSpan missedAfter)
    {
        var remaining = targetUtc - nowUtc;
        if (remaining > warningLead)
            return PowerTimerPhase.Counting;
        if (remaining > TimeSpan.Zero)
            return PowerTimerPhase.Warning;
        return -remaining <= missedAfter ? PowerTimerPhase.Due : PowerTimerPhase.Missed;
    }

    public static bool IsAcceptableLead(TimeSpan lead)
        => lead >= MinimumLead && lead <= MaximumLead;

    public static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;
        // Rounds up to whole seconds, so 59.2 seconds shows "1:00" and 3725 seconds shows
        // "1:02:05"; negative values show "0:00".
        remaining = TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds));
        return remaining.TotalHours >= 1
            ? $"{(int)remaining.TotalHours}:{remaining.Minutes:00}:{remaining.Seconds:00}"
            : $"{remaining.Minutes}:{remaining.Seconds:00}";
    }

    public static string Describe(PowerTimerAction action) => action switch
    {
        PowerTimerAction.Shutdown => "Shut down",
        PowerTimerAction.LogOff => "Sign out",
        _ => "Run",
    };
}
