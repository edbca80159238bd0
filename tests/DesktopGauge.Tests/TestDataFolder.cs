using System.Runtime.CompilerServices;

namespace DesktopGauge.Tests;

internal static class TestDataFolder
{
    /// <summary>
    /// Points the per-user data folder at a fresh temporary folder before any settings code runs, so
    /// no test touches a real settings file.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "desktop-gauge-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
