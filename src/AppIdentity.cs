using System.IO;

namespace DesktopGauge;

/// <summary>The names the program goes by, and where it keeps its per-user files.</summary>
public static class AppIdentity
{
    public const string ProductName = "Desktop Gauge";
    public const string AssemblyName = "DesktopGauge";
    public const string ExecutableName = AssemblyName + ".exe";
    public const string StartupTaskName = ProductName + " (start at sign-in)";
    public const string ShortcutFileName = ProductName + ".lnk";

    /// <summary>The per-user local application-data folder, plus DesktopGauge.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AssemblyName);
}
