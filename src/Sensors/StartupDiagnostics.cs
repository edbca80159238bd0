using System.Diagnostics;
using System.IO;
using System.Text;

namespace DesktopGauge.Sensors;

/// <summary>
/// Times the startup steps and writes them to the startup log, which the diagnostics report
/// includes. The file holds the latest launch only. Writing the log never throws.
/// </summary>
public sealed class StartupDiagnostics
{
    private static readonly string LogPath = Path.Combine(AppIdentity.DataDirectory, "desktop-gauge-startup.log");

    private readonly object _gate = new();
    private readonly StringBuilder _log = new();
    private readonly Stopwatch _sinceStart = Stopwatch.StartNew();

    public StartupDiagnostics()
    {
        _log.AppendLine($"{AppIdentity.ProductName} startup, {DateTimeOffset.UtcNow:O} (UTC)");
    }

    /// <summary>An exception is recorded and then passes on to the caller.</summary>
    public T Measure<T>(string label, Func<T> step)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var result = step();
            Record(label, watch.Elapsed);
            return result;
        }
        catch (Exception ex)
        {
            Mark($"{label} failed after {watch.Elapsed.TotalMilliseconds:0.0} ms: {ex.GetType().Name}");
            throw;
        }
    }

    public void Measure(string label, Action step) => Measure(label, () =>
    {
        step();
        return true;
    });

    public void Record(string label, TimeSpan elapsed) => Mark($"{label}: {elapsed.TotalMilliseconds:0.0} ms");

    public void Mark(string text)
    {
        lock (_gate)
        {
            _log.AppendLine($"[+{_sinceStart.ElapsedMilliseconds,6} ms] {text}");
        }
    }

    /// <summary>Writes everything recorded so far over the previous launch's log.</summary>
    public void Flush()
    {
        try
        {
            string text;
            lock (_gate)
            {
                text = _log.ToString();
            }
            Directory.CreateDirectory(AppIdentity.DataDirectory);
            File.WriteAllText(LogPath, text);
        }
        catch
        {
        }
    }

    /// <summary>Records the end of deferred startup and writes the log.</summary>
    public void Complete()
    {
        Mark("deferred startup complete");
        Flush();
    }
}
