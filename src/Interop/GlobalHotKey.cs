using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DesktopGauge.Interop;

/// <summary>
/// The system-wide Ctrl+Alt+G shortcut, delivered to the overlay's window. When another program
/// already holds the combination, the overlay runs on without it.
/// </summary>
internal sealed class GlobalHotKey : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint VK_G = 0x47;
    /// <summary>Any id in the application range 0x0000–0xBFFF; this window registers only one.</summary>
    private const int HotKeyId = 0x4447;

    private readonly HwndSource _source;
    private readonly Action _onPressed;
    private readonly bool _registered;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    public GlobalHotKey(HwndSource source, Action onPressed)
    {
        _source = source;
        _onPressed = onPressed;
        // MOD_NOREPEAT: holding the keys toggles once, not at the keyboard repeat rate.
        _registered = RegisterHotKey(source.Handle, HotKeyId, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_G);
        if (_registered) _source.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam == HotKeyId)
        {
            handled = true;
            _onPressed();
        }
        return 0;
    }

    public void Dispose()
    {
        if (!_registered) return;
        _source.RemoveHook(WndProc);
        UnregisterHotKey(_source.Handle, HotKeyId);
    }
}
