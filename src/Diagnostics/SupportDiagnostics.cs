/*
 * Builds a plain-text support report from the overlay window's current state, the PawnIO registry
 * entries and the tail of the startup log, then writes it to a fixed path and returns it. Create
 * calls Build, which appends fixed sections in order, and each helper records collection problems
 * in a shared notes list that is printed last. Every exception is reduced to a generic sentence by
 * SafeErrorText, never its message. Free text passes through SafeInline or SafeMultiline before it
 * is appended. Writing goes through a temporary file that is then moved over the report.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using DesktopGauge.Sensors;
using Microsoft.Win32;
using DesktopGauge.Views;

namespace DesktopGauge.Diagnostics;

/// <summary>Privacy-bounded local reports for a support bundle.</summary>
public static class SupportDiagnostics
{
    private const string ReportFileName = "desktop-gauge-diagnostics.txt";
    private const string StartupLogFileName = "desktop-gauge-startup.log";
    /// <summary>
    /// This limit counts characters, not bytes.
    /// </summary>
    private const int MaxStartupLogCharacters = 64 * 1024;
    private static readonly string AppDataDirectory = AppIdentity.DataDirectory;

    /// <summary>
    /// Static initialisers run in textual order, so AppDataDirectory must come first, and
    /// DirectoryPath must come before ReportPath. If they were reordered, Path.Combine would
    /// receive null during type initialisation.
    /// </summary>
    public static string DirectoryPath { get; } = Path.Combine(AppDataDirectory, "Diagnostics");
    public static string ReportPath { get; } = Path.Combine(DirectoryPath, ReportFileName);
    private static string StartupLogPath { get; } = Path.Combine(AppDataDirectory, StartupLogFileName);

    /// <summary>
    /// Only the null check is guarded. Errors from WriteAtomically, such as an unwritable
    /// directory, reach the caller, and no report object is returned in that case.
    /// </summary>
    public static DiagnosticsReport Create(OverlayWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        string report = Build(window);
        WriteAtomically(report);
        return new DiagnosticsReport(report, ReportPath, DirectoryPath);
    }

    /// <summary>
    /// The first matching arm wins. For example, FileNotFoundException lands on the IOException arm
    /// and ObjectDisposedException on the InvalidOperationException arm. Other types report only
    /// their type name.
    /// </summary>
    public static string SafeErrorText(Exception exception)
    {
        return exception switch
        {
            UnauthorizedAccessException => "Access was denied.",
            IOException => "Windows reported a file input/output error.",
            ExternalException => "Windows reported that the desktop operation is unavailable.",
            InvalidOperationException => "The requested Windows operation is not available right now.",
            System.Security.SecurityException => "Windows security policy denied the operation.",
            _ => "Unexpected " + exception.GetType().Name + " error.",
        };
    }

    /// <summary>
    /// The section order is fixed, and the collection notes come after all helpers because those
    /// helpers add to the notes as they run.
    /// </summary>
    private static string Build(OverlayWindow window)
    {
        var report = new StringBuilder(8192);
        var notes = new List<string>();
        report.AppendLine($"{AppIdentity.ProductName} diagnostics");
        report.AppendLine($"Generated (UTC): {DateTimeOffset.UtcNow:O}");
        report.AppendLine("Privacy: created and stored locally; Desktop Gauge does not transmit this report.");
        report.AppendLine();

        report.AppendLine("[Application]");
        report.AppendLine($"Version: {GetApplicationVersion()}");
        report.AppendLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}");
        report.AppendLine($"OS architecture: {RuntimeInformation.OSArchitecture}");
        report.AppendLine($"Windows: {SafeInline(RuntimeInformation.OSDescription)}");
        report.AppendLine($"Windows version: {Environment.OSVersion.Version}");
        report.AppendLine($"Elevation: {GetElevation(notes)}");
        report.AppendLine();

        report.AppendLine("[Local paths]");
        report.AppendLine($"Config: {DesktopGauge.Configuration.ConfigStore.Path}");
        report.AppendLine($"Startup log: {StartupLogPath}");
        report.AppendLine($"Diagnostics report: {ReportPath}");
        report.AppendLine();

        AppendPawnIo(report, window, notes);
        AppendMetrics(report, window.Descriptors, window.LatestSnapshot);
        AppendStartupLog(report, notes);

        report.AppendLine();
        report.AppendLine("[Collection notes]");
        if (notes.Count == 0)
        {
            report.AppendLine("None.");
        }
        else
        {
            foreach (string note in notes)
            {
                report.AppendLine($"- {note}");
            }
        }
        return report.ToString();
    }

    private static string GetApplicationVersion()
    {
        try
        {
            // GetEntryAssembly can be null when hosted from unmanaged code. The version then falls
            // back from the informational version to the assembly version, and finally to
            // "unknown".
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(SupportDiagnostics).Assembly;
            string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return informational ?? assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch (Exception exception)
        {
            return "unknown (" + SafeErrorText(exception) + ")";
        }
    }

    private static string GetElevation(ICollection<string> notes)
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // This checks the current token, so an administrator account running without elevation
            // under UAC reports "standard user".
            return principal.IsInRole(WindowsBuiltInRole.Administrator)
                ? "administrator"
                : "standard user";
        }
        catch (Exception exception)
        {
            notes.Add("Elevation status: " + SafeErrorText(exception));
            return "unknown";
        }
    }

    private static void AppendPawnIo(
        StringBuilder report,
        OverlayWindow window,
        ICollection<string> notes)
    {
        string installation = "not installed";
        string version = "not found";
        try
        {
            // The 64-bit registry view is opened explicitly, so a 32-bit process still reads the
            // real service key.
            using var localMachine = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
            using var serviceKey = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            if (serviceKey is not null)
            {
                // A Start value of 4 is the Windows "disabled" service start type. A missing or
                // non-integer Start counts as enabled.
                int? start = serviceKey.GetValue("Start") is int value ? value : null;
                installation = start == 4 ? "installed, disabled" : "installed, enabled";
                // Falls back from the uninstall entry's DisplayVersion to the driver file's
                // version and then to "unknown".
                version = TryReadPawnIoDisplayVersion()
                    ?? TryReadDriverVersion(serviceKey.GetValue("ImagePath") as string)
                    ?? "unknown";
            }
        }
        catch (Exception exception)
        {
            installation = "unknown";
            notes.Add("PawnIO registry status: " + SafeErrorText(exception));
        }

        report.AppendLine("[PawnIO]");
        report.AppendLine($"Installation: {installation}");
        report.AppendLine($"Version: {SafeInline(version)}");
        // A null Service means sensors have not been set up yet. An empty message adds no Note
        // line.
        if (window.Service is null)
        {
            report.AppendLine("Kernel sensor access: initialising");
        }
        else
        {
            report.AppendLine($"Kernel sensor access: {(window.Service.KernelSensorsAvailable ? "available" : "unavailable")}");
            string? message = window.Service.KernelSensorsMessage;
            if (message is not null && message.Length > 0)
            {
                report.AppendLine($"Note: {SafeInline(message)}");
            }
        }
        report.AppendLine();
    }

    private static string? TryReadPawnIoDisplayVersion()
    {
        // Tries the 64-bit view and then the 32-bit view. Errors are swallowed per view so that
        // the second view is still tried, and an empty DisplayVersion counts as absent.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PawnIO");
                if (key?.GetValue("DisplayVersion") is string value && value.Length > 0)
                {
                    return value;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Turns a service ImagePath into a file path. "\??\" is removed first.
    /// "\SystemRoot\System32\drivers\x.sys" then drops its 12-character prefix and is joined to the
    /// Windows directory, a leading "System32\" is joined as-is, and anything else has environment
    /// variables expanded. A missing file or any error gives null.
    /// </summary>
    private static string? TryReadDriverVersion(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return null;
        }
        try
        {
            string path = rawPath.Trim().Trim('"');
            if (path.StartsWith(@"\??\", StringComparison.Ordinal))
            {
                path = path[4..];
            }
            string windowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(windowsDirectory, path[12..]);
            }
            else if (path.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(windowsDirectory, path);
            }
            else
            {
                path = Environment.ExpandEnvironmentVariables(path);
            }
            if (!File.Exists(path))
            {
                return null;
            }
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }
        catch
        {
            return null;
        }
    }

    private static void AppendMetrics(
        StringBuilder report,
        IReadOnlyList<MetricDescriptor> descriptors,
        SensorSnapshot? latestSnapshot)
    {
        MetricDescriptor[] orderedDescriptors = descriptors.ToArray();
        // Groups are ordered by the first descriptor's label, case-insensitively, and that same
        // descriptor supplies the printed group label.
        var groups = orderedDescriptors
            .GroupBy(descriptor => descriptor.GroupId)
            .OrderBy(group => group.First().GroupLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        report.AppendLine("[Snapshot]");
        if (latestSnapshot is null)
        {
            report.AppendLine("Freshness: no data");
            report.AppendLine("Captured (UTC): not available");
            report.AppendLine("Published (UTC): not available");
            report.AppendLine("Consecutive poll failures: unknown");
            report.AppendLine("Reason: waiting for the first UI snapshot");
        }
        else
        {
            report.AppendLine($"Freshness: {latestSnapshot.Freshness}");
            report.AppendLine($"Captured (UTC): {(latestSnapshot.CapturedAtUtc?.ToString("O") ?? "not available")}");
            // DateTimeOffset.MinValue is read as "never published".
            report.AppendLine($"Published (UTC): {(latestSnapshot.PublishedAtUtc == DateTimeOffset.MinValue ? "not available" : latestSnapshot.PublishedAtUtc.ToString("O"))}");
            report.AppendLine($"Consecutive poll failures: {latestSnapshot.ConsecutiveFailures}");
            report.AppendLine($"Reason: {SafeInline(latestSnapshot.FreshnessReason ?? "none")}");
        }
        report.AppendLine();

        report.AppendLine("[Discovered metrics]");
        report.AppendLine($"Groups: {groups.Length}");
        report.AppendLine($"Descriptors: {orderedDescriptors.Length}");
        // Both counts are written before the early return, so an empty result still shows 0 and 0.
        if (groups.Length == 0)
        {
            report.AppendLine("(No metrics discovered yet.)");
            report.AppendLine();
            return;
        }

        foreach (IGrouping<string, MetricDescriptor> group in groups)
        {
            MetricDescriptor display = group.First();
            report.AppendLine();
            report.AppendLine($"{SafeInline(display.GroupLabel)} | group-id={SafeInline(group.Key)}");
            foreach (MetricDescriptor descriptor in group.OrderBy(d => d.Label, StringComparer.OrdinalIgnoreCase))
            {
                string availability = MetricAvailability(latestSnapshot, descriptor);
                report.AppendLine(
                    $"- {SafeInline(descriptor.Label)} | id={SafeInline(descriptor.Id)} | " +
                    $"unit={SafeInline(descriptor.Unit)} | kind={descriptor.Kind} | " +
                    $"source={descriptor.Provenance} | default-visible={descriptor.DefaultVisible} | " +
                    $"reading={availability}");
            }
        }
        report.AppendLine();
    }

    /// <summary>
    /// Gives three outcomes: no snapshot, an id absent from the snapshot, or a reading that has or
    /// lacks a value with its reason.
    /// </summary>
    private static string MetricAvailability(SensorSnapshot? snapshot, MetricDescriptor descriptor)
    {
        if (snapshot is null)
        {
            return "unavailable (no snapshot published yet)";
        }
        if (!snapshot.TryGetReading(descriptor.Id, out MetricReading reading))
        {
            return "unavailable (not present in latest snapshot)";
        }
        return reading.HasValue
            ? "available"
            : "unavailable (" + SafeInline(reading.UnavailableReason ?? "no reason reported") + ")";
    }

    private static void AppendStartupLog(StringBuilder report, ICollection<string> notes)
    {
        report.AppendLine("[Last startup log]");
        try
        {
            if (!File.Exists(StartupLogPath))
            {
                report.AppendLine("(No startup log found.)");
                return;
            }
            string text = File.ReadAllText(StartupLogPath);
            // Keeps the tail, since the latest lines matter most. For example, a 100,000-character
            // log is cut to characters 34,464 onward.
            bool truncated = text.Length > MaxStartupLogCharacters;
            if (truncated)
            {
                text = text[^MaxStartupLogCharacters..];
            }
            report.AppendLine(SafeMultiline(text));
            if (truncated)
            {
                report.AppendLine("(Only the last 64 KiB is included.)");
            }
        }
        catch (Exception exception)
        {
            report.AppendLine($"(Unavailable: {SafeErrorText(exception)})");
            notes.Add("Startup log: " + SafeErrorText(exception));
        }
    }

    /// <summary>
    /// Drops every control character, including CR and LF, so a value can never break the one-line
    /// field format. Output stops at 512 kept characters. Text that is empty, whitespace-only or
    /// all control characters becomes "(none)".
    /// </summary>
    private static string SafeInline(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "(none)";
        }
        var result = new StringBuilder(Math.Min(text.Length, 512));
        foreach (char character in text)
        {
            if (result.Length >= 512)
            {
                break;
            }
            if (!char.IsControl(character))
            {
                result.Append(character);
            }
        }
        return result.Length == 0 ? "(none)" : result.ToString();
    }

    /// <summary>
    /// Keeps line breaks and tabs but removes other control characters. Trailing whitespace is
    /// trimmed so that a log ending in newlines leaves no blank lines before the next line.
    /// </summary>
    private static string SafeMultiline(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (char character in text)
        {
            if (character is '\r' or '\n' or '\t' || !char.IsControl(character))
            {
                result.Append(character);
            }
        }
        return result.ToString().TrimEnd();
    }

    private static void WriteAtomically(string report)
    {
        Directory.CreateDirectory(DirectoryPath);
        // The GUID keeps concurrent runs apart. Writing in the same directory means the Move only
        // renames the file, and ReportPath is replaced only after the full text is written, as
        // UTF-8 without a BOM.
        string temporaryPath = Path.Combine(DirectoryPath, $".{ReportFileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporaryPath, report, new UTF8Encoding(false));
            File.Move(temporaryPath, ReportPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. Cleanup errors are
            // swallowed so that an earlier write or move exception propagates unchanged.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }
}
