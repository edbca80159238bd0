/*
 * Persists an AppConfig as indented JSON in the app data directory. Load tries the primary file,
 * then its .bak copy, then, once only, a legacy copy beside the executable, and otherwise returns
 * defaults. Each config write goes to a uniquely named temp file that is flushed to disk and then
 * moved or swapped into place, so the primary file is never left half-written. Values pass through
 * Clamp on load and save, and failures come back as false, not exceptions.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopGauge.Configuration;

public static class ConfigStore
{
    /// <summary>
    /// Named literals let NaN and Infinity be read and written as JSON strings; such values then
    /// still pass through Clamp.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private static readonly string ConfigDirectory = AppIdentity.DataDirectory;
    private const string FileName = "desktop-gauge.config.json";
    private const string MigrationMarkerName = ".legacy-config-migrated-v1";

    public static string Path { get; } = System.IO.Path.Combine(ConfigDirectory, FileName);
    private static string BackupPath => Path + ".bak";
    private static string MigrationMarkerPath => System.IO.Path.Combine(ConfigDirectory, MigrationMarkerName);
    private static string LegacyPath => System.IO.Path.Combine(AppContext.BaseDirectory, FileName);

    public static AppConfig Load()
    {
        if (TryLoad(Path, out AppConfig config)) return config;
        if (TryLoad(BackupPath, out config))
        {
            // Repair the primary file from the last known-good generation.
            WriteAtomically(config, false);
            return config;
        }

        // Migrate a config stored beside the executable only on a clean first launch.
        if (!File.Exists(Path) && !File.Exists(MigrationMarkerPath)
            && !PathsEqual(LegacyPath, Path)
            && TryLoad(LegacyPath, out config))
        {
            // The marker is written only after a successful copy, so a failed write leaves the
            // migration to be retried on the next launch.
            if (WriteAtomically(config, true)) TryWriteMigrationMarker();
            return config;
        }

        return new AppConfig();
    }

    /// <summary>
    /// WriteAtomically clamps again, so both clamps must give the same result.
    /// </summary>
    public static bool Save(AppConfig config) => WriteAtomically(config.Clamp(), true);

    private static bool TryLoad(string path, out AppConfig config)
    {
        // Defaults are assigned first so the out value is defined on every false return.
        config = new AppConfig();
        try
        {
            if (!File.Exists(path)) return false;
            AppConfig? loaded = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), Options);
            // A file holding the JSON literal null deserializes to null and counts as a failed
            // load.
            if (loaded is null) return false;
            config = loaded.Clamp();
            return true;
        }
        catch { return false; }
    }

    private static bool WriteAtomically(AppConfig config, bool preservePreviousAsBackup)
    {
        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(ConfigDirectory);
            // The GUID makes each temp name unique, so CreateNew never meets an existing file.
            temporaryPath = System.IO.Path.Combine(
                ConfigDirectory,
                $".{FileName}.{Guid.NewGuid():N}.tmp");
            byte[] content = System.Text.Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(config.Clamp(), Options));
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                stream.Write(content);
                // The bytes reach disk before the rename, so a crash cannot publish an empty or
                // partial file.
                stream.Flush(flushToDisk: true);
            }

            if (!File.Exists(Path))
            {
                File.Move(temporaryPath, Path);
            }
            else if (preservePreviousAsBackup)
            {
                ReplaceWithBackup(temporaryPath);
            }
            else
            {
                File.Move(temporaryPath, Path, true);
            }
            // Null marks the temp file as moved, so finally does not delete it.
            temporaryPath = null;
            return true;
        }
        catch { return false; }
        finally
        {
            if (temporaryPath is not null)
            {
                try { File.Delete(temporaryPath); }
                catch { }
            }
        }
    }

    private static void ReplaceWithBackup(string temporaryPath)
    {
        try
        {
            // Swaps in the new file and keeps the previous one as BackupPath in one call.
            File.Replace(temporaryPath, Path, BackupPath, ignoreMetadataErrors: true);
        }
        catch (PlatformNotSupportedException)
        {
            ReplaceWithPortableFallback(temporaryPath);
        }
        catch (IOException)
        {
            ReplaceWithPortableFallback(temporaryPath);
        }
    }

    private static void ReplaceWithPortableFallback(string temporaryPath)
    {
        // Unlike File.Replace, the copy and the move are two separate steps.
        File.Copy(Path, BackupPath, overwrite: true);
        File.Move(temporaryPath, Path, overwrite: true);
    }

    private static void TryWriteMigrationMarker()
    {
        try { File.WriteAllText(MigrationMarkerPath, "migrated", System.Text.Encoding.UTF8); }
        catch { }
    }

    private static bool PathsEqual(string left, string right)
    {
        // A path that cannot be resolved compares as different, so migration is not skipped on its
        // account.
        try { return string.Equals(System.IO.Path.GetFullPath(left), System.IO.Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
