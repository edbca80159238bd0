/*
 * Registers, checks and removes a per-user Task Scheduler logon task that starts the application
 * with highest privileges, and creates or deletes a desktop shortcut to it, all through late-bound
 * COM. ExecutablePath resolves the target and feeds both the task action and the shortcut.
 * SetStartupEnabled opens a SchedulerSession, rewrites the task with RegisterOrRepairTask, then
 * reads it back and reports success only if IsExpectedStartupTask accepts it; IsStartupEnabled
 * runs that same check on its own. The public bool methods return false on failure instead of
 * throwing, and COM objects are released in finally blocks, usually in reverse order of
 * acquisition.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace DesktopGauge.Configuration;

public static class WindowsIntegration
{
    /// <summary>
    /// These values are passed straight to the Task Scheduler COM API, so they must keep matching
    /// its enumeration values; registration writes them and IsExpectedStartupTask compares against
    /// the same constants.
    /// </summary>
    private const int TaskActionExec = 0;
    private const int TaskCreateOrUpdate = 6;
    private const int TaskInstancesIgnoreNew = 2;
    private const int TaskLogonInteractiveToken = 3;
    private const int TaskRunLevelHighest = 1;
    private const int TaskTriggerLogon = 9;
    /// <summary>
    /// GetTask and DeleteTaskIfPresent use this HRESULT to tell a task that is not there apart from
    /// a real scheduler error.
    /// </summary>
    private const int HResultFileNotFound = unchecked((int)0x80070002);
    /// <summary>
    /// Read from AppIdentity on each access, so lookup, delete and register all use one name.
    /// </summary>
    private static string TaskName => AppIdentity.StartupTaskName;

    public static string ExecutablePath
    {
        // The value is recomputed on every read, so it follows the files currently on disk.
        get
        {
            // Assembly.Location is empty for single-file apps, which is why the code falls back to
            // AppContext.BaseDirectory.
            var assemblyPath = typeof(WindowsIntegration).Assembly.Location;
            var directory = string.IsNullOrWhiteSpace(assemblyPath)
                ? AppContext.BaseDirectory
                : Path.GetDirectoryName(assemblyPath) ?? AppContext.BaseDirectory;
            // For example, an assembly in C:\App gives C:\App joined with
            // AppIdentity.ExecutableName; this sibling is used if it exists.
            var siblingExecutable = Path.GetFullPath(Path.Combine(directory, AppIdentity.ExecutableName));
            if (File.Exists(siblingExecutable))
            {
                return siblingExecutable;
            }

            // The fallback applies only when the running process has the expected file name, so a
            // host process with another name is never registered.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath) &&
                string.Equals(Path.GetFileName(processPath), AppIdentity.ExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetFullPath(processPath);
            }

            // The sibling path is returned even if it is missing; callers such as
            // SetStartupEnabled check File.Exists before using it.
            return siblingExecutable;
        }
    }

    [SupportedOSPlatform("windows")]
    public static bool IsStartupEnabled()
    {
        try
        {
            // Disposing the session at scope exit releases the service and root folder, which must
            // outlive any task obtained from them.
            using var session = SchedulerSession.Open();
            var task = session.GetTask();
            if (task is null)
            {
                return false;
            }

            try
            {
                return IsExpectedStartupTask(task);
            }
            finally
            {
                ReleaseComObject(task);
            }
        }
        catch
        {
            // Any failure, including a non-Windows OS, no scheduler, or an access error, reads as
            // "not enabled".
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    public static bool SetStartupEnabled(bool enabled)
    {
        try
        {
            using var session = SchedulerSession.Open();

            // Disabling counts as successful only if a fresh lookup then finds no task, whether or
            // not one existed before.
            if (!enabled)
            {
                session.DeleteTaskIfPresent();
                return !session.TaskExists();
            }

            var executable = ExecutablePath;
            if (!File.Exists(executable))
            {
                return false;
            }

            // The whole definition is rewritten each time, so a task edited by hand is put back
            // into the expected shape.
            session.RegisterOrRepairTask(executable);
            // Reading the task back checks what the scheduler actually stored rather than trusting
            // that registration did not throw.
            var task = session.GetTask();
            if (task is null)
            {
                return false;
            }

            try
            {
                return IsExpectedStartupTask(task);
            }
            finally
            {
                ReleaseComObject(task);
            }
        }
        catch
        {
            // Errors from registration, such as missing rights or no SID for the user, end up here
            // as false.
            return false;
        }
    }

    /// <summary>
    /// The task counts as valid only if every checked property equals what RegisterOrRepairTask
    /// writes. A mismatch, a missing member or a COM error returns false. The caller still owns and
    /// releases task.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool IsExpectedStartupTask(dynamic task)
    {
        dynamic? definition = null;
        dynamic? actions = null;
        dynamic? action = null;
        dynamic? triggers = null;
        dynamic? trigger = null;
        dynamic? settings = null;
        dynamic? principal = null;

        try
        {
            // Comparisons use != true so that a null or non-bool result from the late-bound call
            // also counts as a mismatch.
            if (task.Enabled != true)
            {
                return false;
            }

            definition = task.Definition;
            actions = definition.Actions;
            // Task Scheduler collections are 1-based, so after this count check actions[1] is the
            // only action.
            if ((int)actions.Count != 1)
            {
                return false;
            }

            action = actions[1];
            if ((int)action.Type != TaskActionExec)
            {
                return false;
            }

            // Null COM strings become empty strings, so an absent path fails IsRawAbsolutePath and
            // absent arguments pass the length check.
            var actionPath = (string?)action.Path ?? string.Empty;
            var arguments = (string?)action.Arguments ?? string.Empty;
            var expectedExecutable = ExecutablePath;
            if (arguments.Length != 0 ||
                !IsRawAbsolutePath(actionPath) ||
                !PathsEqual(actionPath, expectedExecutable))
            {
                return false;
            }

            // A task whose target has since been deleted is treated as not enabled, even if its
            // definition is otherwise correct.
            if (!File.Exists(actionPath))
            {
                return false;
            }

            var workingDirectory = (string?)action.WorkingDirectory ?? string.Empty;
            // An empty stored working directory never matches, because PathsEqual returns false
            // when GetFullPath throws on an empty string.
            var expectedWorkingDirectory = Path.GetDirectoryName(expectedExecutable) ?? string.Empty;
            if (!PathsEqual(workingDirectory, expectedWorkingDirectory))
            {
                return false;
            }

            triggers = definition.Triggers;
            if ((int)triggers.Count != 1)
            {
                return false;
            }

            trigger = triggers[1];
            if ((int)trigger.Type != TaskTriggerLogon ||
                trigger.Enabled != true)
            {
                return false;
            }

            var currentUser = GetCurrentUser();
            // The current user is read once and shared by the trigger and principal checks.
            if (!IsCurrentUser((string?)trigger.UserId, currentUser))
            {
                return false;
            }

            principal = definition.Principal;
            if ((int)principal.LogonType != TaskLogonInteractiveToken ||
                (int)principal.RunLevel != TaskRunLevelHighest ||
                !IsCurrentUser((string?)principal.UserId, currentUser))
            {
                return false;
            }

            settings = definition.Settings;
            if (settings.Enabled != true ||
                settings.StartWhenAvailable != true ||
                settings.DisallowStartIfOnBatteries != false ||
                settings.StopIfGoingOnBatteries != false ||
                !string.Equals((string?)settings.ExecutionTimeLimit, "PT0S", StringComparison.OrdinalIgnoreCase) ||
                (int)settings.MultipleInstances != TaskInstancesIgnoreNew ||
                (int)settings.RestartCount != 3 ||
                !string.Equals((string?)settings.RestartInterval, "PT1M", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Each reference is released even when the check stops early; references never
            // assigned stay null and are skipped.
            ReleaseComObject(settings);
            ReleaseComObject(principal);
            ReleaseComObject(trigger);
            ReleaseComObject(triggers);
            ReleaseComObject(action);
            ReleaseComObject(actions);
            ReleaseComObject(definition);
        }
    }

    private static bool IsRawAbsolutePath(string path)
    {
        // Rejects values the scheduler could misread: blank, padded with whitespace, or wrapped in
        // quotes like "C:\App\x.exe" with the quote marks.
        if (string.IsNullOrWhiteSpace(path) ||
            path != path.Trim() ||
            path.Contains('"'))
        {
            return false;
        }

        try
        {
            // Drive-relative forms such as C:app.exe and rooted forms such as \App\x.exe are not
            // fully qualified, so they fail here.
            return Path.IsPathFullyQualified(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool PathsEqual(string left, string right)
    {
        try
        {
            // Normalizing removes segments like .. and a trailing separator, so C:\App\ and C:\App
            // compare equal, ignoring case.
            var normalizedLeft = Path.TrimEndingDirectorySeparator(Path.GetFullPath(left));
            var normalizedRight = Path.TrimEndingDirectorySeparator(Path.GetFullPath(right));
            return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static CurrentUser GetCurrentUser()
    {
        // The identity handle is disposed here; only the SID and name strings leave the method.
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value;
        if (string.IsNullOrWhiteSpace(sid))
        {
            // Throwing here makes IsExpectedStartupTask return false through its catch, and makes
            // registration fail before any task is written.
            throw new InvalidOperationException("The current Windows user has no SID.");
        }

        if (string.IsNullOrWhiteSpace(identity.Name))
        {
            throw new InvalidOperationException("The current Windows user has no account name.");
        }

        return new CurrentUser(sid, identity.Name);
    }

    [SupportedOSPlatform("windows")]
    private static bool IsCurrentUser(string? configuredUser, CurrentUser currentUser)
    {
        if (string.IsNullOrWhiteSpace(configuredUser))
        {
            return false;
        }

        // A direct match on either the SID or the stored account name avoids an account lookup in
        // the common case.
        if (string.Equals(configuredUser, currentUser.Sid, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(configuredUser, currentUser.Name, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // Translating the stored name to a SID accepts other spellings of the same account; a
            // name that cannot be resolved throws and counts as a different user.
            var configuredSid = new NTAccount(configuredUser)
                .Translate(typeof(SecurityIdentifier))
                .Value;
            return string.Equals(configuredSid, currentUser.Sid, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static void ReleaseComObject(object? value)
    {
        // Null and non-COM values are skipped, so finally blocks can release variables that were
        // never assigned.
        if (value is not null && Marshal.IsComObject(value))
        {
            // This drops the runtime wrapper's reference right away instead of waiting for
            // finalization, so scheduler and shell objects are freed promptly.
            Marshal.ReleaseComObject(value);
        }
    }

    /// <summary>
    /// Points at the current user's desktop directory, so the shortcut is per user.
    /// </summary>
    public static string ShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        AppIdentity.ShortcutFileName);

    public static bool ShortcutExists() => File.Exists(ShortcutPath);

    /// <summary>
    /// Creates a .lnk on the desktop pointing at the application executable, via the WScript.Shell COM
    /// object (late-bound, so no extra assembly reference is needed).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool CreateDesktopShortcut()
    {
        object? shell = null;
        object? link = null;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return false;
            }

            shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return false;
            }

            // CreateShortcut only builds an in-memory link object for this path; nothing is
            // written until Save.
            link = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                binder: null,
                shell,
                [ShortcutPath]);
            if (link is null)
            {
                return false;
            }

            var linkType = link.GetType();
            // Local helper that sets one property on the late-bound link object by name.
            void Set(string property, object value) => linkType.InvokeMember(
                property,
                BindingFlags.SetProperty,
                binder: null,
                link,
                [value]);

            Set("TargetPath", ExecutablePath);
            Set("WorkingDirectory", Path.GetDirectoryName(ExecutablePath) ?? string.Empty);
            Set("Description", "Live hardware stats overlay");
            // The ",0" suffix selects the first icon resource inside the executable.
            Set("IconLocation", ExecutablePath + ",0");
            linkType.InvokeMember("Save", BindingFlags.InvokeMethod, binder: null, link, null);

            // Success means the .lnk file exists after Save, not just that the calls did not
            // throw.
            return File.Exists(ShortcutPath);
        }
        catch
        {
            return false;
        }
        finally
        {
            ReleaseComObject(link);
            ReleaseComObject(shell);
        }
    }

    public static bool RemoveDesktopShortcut()
    {
        try
        {
            // A missing shortcut is not an error; the method then reports true.
            if (File.Exists(ShortcutPath))
            {
                File.Delete(ShortcutPath);
            }

            return !File.Exists(ShortcutPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Holds the SID for comparisons and the account name used when registering the task.
    /// </summary>
    private readonly record struct CurrentUser(string Sid, string Name);

    [SupportedOSPlatform("windows")]
    private sealed class SchedulerSession : IDisposable
    {
        private dynamic? _service;
        private dynamic? _rootFolder;

        private SchedulerSession(dynamic service, dynamic rootFolder)
        {
            _service = service;
            _rootFolder = rootFolder;
        }

        /// <summary>
        /// Throws on failure, unlike the public methods, so the callers' catch blocks turn any
        /// failure into false.
        /// </summary>
        public static SchedulerSession Open()
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Task Scheduler is available only on Windows.");
            }

            var type = Type.GetTypeFromProgID("Schedule.Service");
            if (type is null)
            {
                throw new InvalidOperationException("Windows Task Scheduler is unavailable.");
            }

            dynamic? service = null;
            dynamic? rootFolder = null;
            try
            {
                service = Activator.CreateInstance(type)
                    ?? throw new InvalidOperationException("Could not create Task Scheduler service.");
                // Connect with no arguments connects to the local scheduler as the calling user.
                service.Connect();
                rootFolder = service.GetFolder("\\");
                return new SchedulerSession(service, rootFolder);
            }
            catch
            {
                // Releases whatever was created before the failure, then rethrows so no half-built
                // session is returned.
                ReleaseComObject(rootFolder);
                ReleaseComObject(service);
                throw;
            }
        }

        /// <summary>
        /// Returns a COM task object that the caller must release, or null when the scheduler
        /// reports the task as not found.
        /// </summary>
        public dynamic? GetTask()
        {
            try
            {
                // After Dispose the field is null, so the call throws ObjectDisposedException
                // instead of using a released object.
                var folder = _rootFolder ?? throw new ObjectDisposedException(nameof(SchedulerSession));
                return folder.GetTask(TaskName);
            }
            catch (Exception ex) when (ex.HResult == HResultFileNotFound)
            {
                return null;
            }
        }

        public bool TaskExists()
        {
            var task = GetTask();
            try
            {
                return task is not null;
            }
            finally
            {
                ReleaseComObject(task);
            }
        }

        /// <summary>
        /// Checking first skips the delete call when nothing is registered; the catch below also
        /// ignores a task that is removed between the check and the delete.
        /// </summary>
        public void DeleteTaskIfPresent()
        {
            if (!TaskExists())
            {
                return;
            }

            try
            {
                var folder = _rootFolder ?? throw new ObjectDisposedException(nameof(SchedulerSession));
                folder.DeleteTask(TaskName, 0);
            }
            catch (Exception ex) when (ex.HResult == HResultFileNotFound)
            {
            }
        }

        /// <summary>
        /// Builds a fresh definition and registers it with TaskCreateOrUpdate, which creates the
        /// task or replaces an existing one of the same name; exceptions propagate after cleanup.
        /// </summary>
        public void RegisterOrRepairTask(string executablePath)
        {
            dynamic? definition = null;
            dynamic? registrationInfo = null;
            dynamic? principal = null;
            dynamic? settings = null;
            dynamic? triggers = null;
            dynamic? trigger = null;
            dynamic? actions = null;
            dynamic? execAction = null;
            dynamic? registeredTask = null;

            try
            {
                var service = _service ?? throw new ObjectDisposedException(nameof(SchedulerSession));
                var rootFolder = _rootFolder ?? throw new ObjectDisposedException(nameof(SchedulerSession));
                var currentUser = GetCurrentUser();
                var executableDirectory = Path.GetDirectoryName(executablePath)
                    ?? throw new InvalidOperationException("The executable has no working directory.");

                definition = service.NewTask(0);
                registrationInfo = definition.RegistrationInfo;
                registrationInfo.Author = currentUser.Name;
                registrationInfo.Description = "Start " + AppIdentity.ProductName + " when this user signs in.";

                principal = definition.Principal;
                // The principal, trigger and registration all use the account name, which
                // IsCurrentUser later matches by name or SID.
                principal.UserId = currentUser.Name;
                principal.LogonType = TaskLogonInteractiveToken;
                principal.RunLevel = TaskRunLevelHighest;

                settings = definition.Settings;
                settings.Enabled = true;
                settings.AllowDemandStart = true;
                settings.StartWhenAvailable = true;
                settings.DisallowStartIfOnBatteries = false;
                settings.StopIfGoingOnBatteries = false;
                settings.ExecutionTimeLimit = "PT0S";
                settings.MultipleInstances = TaskInstancesIgnoreNew;
                settings.RestartCount = 3;
                settings.RestartInterval = "PT1M";

                triggers = definition.Triggers;
                trigger = triggers.Create(TaskTriggerLogon);
                trigger.Id = "CurrentUserLogon";
                trigger.Enabled = true;
                trigger.UserId = currentUser.Name;

                actions = definition.Actions;
                execAction = actions.Create(TaskActionExec);
                execAction.Id = "Start" + AppIdentity.AssemblyName;
                execAction.Path = executablePath;
                execAction.Arguments = string.Empty;
                execAction.WorkingDirectory = executableDirectory;

                // The account name is passed with a null password and interactive-token logon, so
                // the task runs only in that user's signed-in session.
                registeredTask = rootFolder.RegisterTaskDefinition(
                    TaskName,
                    definition,
                    TaskCreateOrUpdate,
                    currentUser.Name,
                    null,
                    TaskLogonInteractiveToken,
                    null);
            }
            finally
            {
                ReleaseComObject(registeredTask);
                ReleaseComObject(execAction);
                ReleaseComObject(actions);
                ReleaseComObject(trigger);
                ReleaseComObject(triggers);
                ReleaseComObject(settings);
                ReleaseComObject(principal);
                ReleaseComObject(registrationInfo);
                ReleaseComObject(definition);
            }
        }

        /// <summary>
        /// Nulls both fields after release so later calls fail with ObjectDisposedException; a
        /// second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            ReleaseComObject(_rootFolder);
            ReleaseComObject(_service);
            _rootFolder = null;
            _service = null;
        }
    }
}
