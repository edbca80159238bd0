using System;
using System.Runtime.InteropServices;

namespace DesktopGauge.Interop;

/// <summary>
/// Watches the mouse system-wide and reports when the left and right buttons are held together
/// over the target window. This works even while the window is click-through and gets no mouse
/// messages of its own.
/// </summary>
internal sealed class MouseChord : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_RBUTTONUP = 0x0205;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public nuint dwExtraInfo;
    }

    private delegate nint LowLevelMouseProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, LowLevelMouseProc proc, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    private readonly Func<nint> _target;
    private readonly Action _onChord;
    // Held in a field: the hook calls through this delegate, so it must outlive the hook.
    private readonly LowLevelMouseProc _proc;
    private nint _hook;
    private bool _leftDown;
    private bool _rightDown;
    private bool _fired;
    private long? _lastFiredTicks;

    /// <param name="target">The window to watch, or zero while it cannot take the chord.</param>
    /// <param name="onChord">Called once per chord, on the thread that created this object.</param>
    public MouseChord(Func<nint> target, Action onChord)
    {
        _target = target;
        _onChord = onChord;
        _proc = HookProc;
        // When the hook cannot be installed, the hotkey still toggles edit mode.
        _hook = SetWindowsHookEx(WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
    }

    /// <summary>
    /// Whether a fired chord's buttons were released within the last <paramref name="milliseconds"/>.
    /// </summary>
    public bool FiredRecently(int milliseconds)
        => _lastFiredTicks is { } fired && Environment.TickCount64 - fired <= milliseconds;

    private nint HookProc(int code, nint wParam, nint lParam)
    {
        if (code >= 0)
        {
            var message = (int)wParam;
            switch (message)
            {
                case WM_LBUTTONDOWN: _leftDown = true; break;
                case WM_LBUTTONUP: _leftDown = false; break;
                case WM_RBUTTONDOWN: _rightDown = true; break;
                case WM_RBUTTONUP: _rightDown = false; break;
            }

            // Re-armed only when both buttons are up, so one long press fires once. Checked on a
            // press only, so moving onto the window with both buttons held does not count.
            // Each release of a fired chord's button is stamped, so the window's own button-up that
            // follows it is known as half of the chord however long the chord was held.
            var pressed = message is WM_LBUTTONDOWN or WM_RBUTTONDOWN;
            if (_fired && message is WM_LBUTTONUP or WM_RBUTTONUP)
                _lastFiredTicks = Environment.TickCount64;
            if (!_leftDown && !_rightDown)
                _fired = false;
            else if (pressed && _leftDown && _rightDown && !_fired && IsOverTarget(lParam))
            {
                _fired = true;
                _onChord();
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private bool IsOverTarget(nint lParam)
    {
        var target = _target();
        if (target == 0) return false;
        // The window's rectangle, not Windows' hit test, which passes over a click-through window.
        var pt = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam).pt;
        return NativeMethods.TryGetWindowRect(target, out var rect)
            && pt.X >= rect.Left && pt.X < rect.Right && pt.Y >= rect.Top && pt.Y < rect.Bottom;
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
