using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DesktopGauge.Timers;

/// <summary>
/// Asks Windows to shut down, sign out or withdraw a pending shutdown. A refusal or a missing
/// Windows function comes back as a failed result, never as an exception.
/// </summary>
public sealed class WindowsPowerActionExecutor : IPowerActionExecutor
{
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint SE_PRIVILEGE_ENABLED = 0x0002;
    private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
    private const uint EWX_LOGOFF = 0x0000;
    private const uint EWX_FORCEIFHUNG = 0x0010;
    private const uint SHTDN_REASON_MAJOR_OTHER = 0x00000000;
    private const uint SHTDN_REASON_FLAG_PLANNED = 0x80000000;
    private const int ERROR_NO_SHUTDOWN_IN_PROGRESS = 1116;

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES holding exactly one privilege.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public LUID Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        ref TOKEN_PRIVILEGES newState, uint bufferLength, nint previousState, nint returnLength);

    [DllImport("advapi32.dll", EntryPoint = "InitiateSystemShutdownExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool InitiateSystemShutdownEx(string? machineName, string? message, uint timeoutSeconds,
        [MarshalAs(UnmanagedType.Bool)] bool forceAppsClosed, [MarshalAs(UnmanagedType.Bool)] bool rebootAfterShutdown,
        uint reason);

    [DllImport("advapi32.dll", EntryPoint = "AbortSystemShutdownW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AbortSystemShutdown(string? machineName);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ExitWindowsEx(uint flags, uint reason);

    public PowerActionResult Shutdown(uint gracePeriodSeconds, bool forceOtherApps, string message)
        => Run("the shutdown", () =>
        {
            var error = EnableShutdownPrivilege();
            if (error != 0) return error;
            // No reboot: the timer only ever powers the PC off.
            return InitiateSystemShutdownEx(null, message, gracePeriodSeconds, forceOtherApps, false,
                SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_FLAG_PLANNED)
                ? 0
                : Marshal.GetLastPInvokeError();
        });

    public PowerActionResult LogOff()
        => Run("the sign-out", () =>
            // FORCEIFHUNG closes only programs that stop responding; others may still ask to save.
            ExitWindowsEx(EWX_LOGOFF | EWX_FORCEIFHUNG, SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_FLAG_PLANNED)
                ? 0
                : Marshal.GetLastPInvokeError());

    public PowerActionResult CancelPendingShutdown()
        => Run("to cancel the shutdown", () =>
        {
            var error = EnableShutdownPrivilege();
            if (error != 0) return error;
            if (AbortSystemShutdown(null)) return 0;
            error = Marshal.GetLastPInvokeError();
            // Nothing to cancel is the outcome the caller wants.
            return error == ERROR_NO_SHUTDOWN_IN_PROGRESS ? 0 : error;
        });

    /// <summary>Runs one request that returns 0 or a Win32 error code, and words the outcome.</summary>
    private static PowerActionResult Run(string what, Func<int> request)
    {
        try
        {
            var error = request();
            if (error == 0) return new PowerActionResult(true, string.Empty);
            var text = new Win32Exception(error).Message.TrimEnd('.', ' ');
            return new PowerActionResult(false, $"Windows refused {what} (error {error}: {text}).");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return new PowerActionResult(false, "Windows power functions are not available here.");
        }
    }

    /// <summary>Enables SeShutdownPrivilege on this process's token; returns 0 or a Win32 error code.</summary>
    private static int EnableShutdownPrivilege()
    {
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            return Marshal.GetLastPInvokeError();
        try
        {
            if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out var luid))
                return Marshal.GetLastPInvokeError();
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // A token without the privilege still returns true here; the shutdown call then
            // reports the refusal itself.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0) ? 0 : Marshal.GetLastPInvokeError();
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
