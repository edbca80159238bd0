/*
 * Checks the power timer's phase and countdown text, and that diagnostics error text depends only
 * on the exception type.
 */
using System.IO;
using DesktopGauge.Diagnostics;
using DesktopGauge.Timers;

namespace DesktopGauge.Tests;

public class TimerAndDiagnosticsTests
{
    [Theory]
    [InlineData(300, PowerTimerPhase.Counting)]
    [InlineData(30, PowerTimerPhase.Warning)]
    [InlineData(-60, PowerTimerPhase.Due)]
    [InlineData(-180, PowerTimerPhase.Missed)]
    public void TimerPhaseFollowsTheTimeLeft(int secondsLeft, PowerTimerPhase phase)
    {
        var now = DateTimeOffset.UtcNow;

        // The phase is chosen from the due time relative to now: 300 s left is Counting, 30 s is
        // Warning, 60 s past is Due, and 180 s past is Missed.
        Assert.Equal(phase, PowerTimerSchedule.Evaluate(now.AddSeconds(secondsLeft), now));
    }

    [Theory]
    [InlineData(0.2, "0:01")]
    [InlineData(59.1, "1:00")]
    [InlineData(3723, "1:02:03")]
    [InlineData(-5, "0:00")]
    public void RemainingTimeRoundsUp(double seconds, string expected)
    {
        // Remaining time rounds up to whole seconds (0.2 → 0:01, 59.1 → 1:00). Hours appear only
        // when needed, and negative time shows as 0:00.
        Assert.Equal(expected, PowerTimerSchedule.FormatRemaining(TimeSpan.FromSeconds(seconds)));
    }

    [Theory]
    [InlineData(typeof(FileNotFoundException), "Windows reported a file input/output error.")]
    [InlineData(typeof(UnauthorizedAccessException), "Access was denied.")]
    [InlineData(typeof(FormatException), "Unexpected FormatException error.")]
    public void DiagnosticsErrorsNeverCarryTheMessage(Type type, string expected)
    {
        // Each exception carries a file path as its message, and the expected text never includes
        // it.
        var exception = (Exception)Activator.CreateInstance(type, @"C:\Users\someone\secret.txt")!;

        Assert.Equal(expected, SupportDiagnostics.SafeErrorText(exception));
    }
}
