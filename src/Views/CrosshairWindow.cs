/*
 * Hosts the crosshair glyph in a borderless, transparent, topmost window that never takes focus,
 * and centers it on a display. Once the native handle exists, overlay styles with click-through
 * are applied. ShowCrosshair clamps size and thickness, falls back to white on an unparsable
 * color, and computes bounds in physical pixels. It then converts the glyph values to
 * device-independent units using the window's DPI. Styles and position are reapplied after layout
 * so the pixel bounds win.
 */
using System.Windows;
using System.Windows.Interop;
using DesktopGauge.Gaming;
using DesktopGauge.Interop;
using DesktopGauge.Sensors;

namespace DesktopGauge.Views;

internal sealed class CrosshairWindow : Window
{
    /// <summary>
    /// Pixels added on every side of the glyph inside the window bounds.
    /// </summary>
    private const int GlyphPadding = 6;

    /// <summary>
    /// Zero until SourceInitialized runs on the first Show.
    /// </summary>
    private nint _hwnd;

    [System.Runtime.InteropServices.DllImport("user32.dll", ExactSpelling = true)]
    private static extern uint GetDpiForWindow(nint window);

    private readonly CrosshairGlyph _glyph = new();

    public CrosshairWindow()
    {
        Title = "Desktop Gauge Crosshair";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        SnapsToDevicePixels = true;
        Content = _glyph;
        SourceInitialized += (_, _) =>
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            NativeMethods.ApplyOverlayStyles(_hwnd, clickThrough: true);
            NativeMethods.AssertTopmost(_hwnd);
        };
    }

    public void ShowCrosshair(DisplaySpec display, CrosshairOptions options)
    {
        var glyphSize = Settings.CrosshairSettingsValue.ClampSize(options.Size);
        // The upper limit is the smaller of MaxThickness and the glyph size, so a stroke is never
        // wider than the glyph.
        var thickness = Math.Clamp(options.Thickness, Settings.CrosshairSettingsValue.MinThickness, Math.Min(Settings.CrosshairSettingsValue.MaxThickness, glyphSize));
        var color = Settings.DeviceColorValue.TryParseRgb(options.ColorHex, out var red, out var green, out var blue)
            ? System.Windows.Media.Color.FromRgb(red, green, blue)
            : System.Windows.Media.Colors.White;
        var (left, top, size) = CalculatePixelBounds(display, glyphSize);
        // Show raises SourceInitialized, which fills _hwnd before the PositionTopmost call below
        // uses it.
        if (!IsVisible)
        {
            Width = size;
            Height = size;
            Show();
        }
        NativeMethods.PositionTopmost(_hwnd, left, top, size, size);
        // A result of 0 falls back to 96. For example, 144 dpi gives a scale of 1.5, so a 24-pixel
        // glyph becomes 16 units.
        var dpi = GetDpiForWindow(_hwnd);
        var scale = (dpi > 0 ? dpi : 96) / 96.0;
        _glyph.Update(
            string.Equals(options.Style, "Dot", StringComparison.OrdinalIgnoreCase),
            color,
            glyphSize / scale,
            thickness / scale,
            2 / scale);
        // WPF sizes are device-independent, so dividing by the scale makes the window match the
        // pixel size.
        Width = size / scale;
        Height = size / scale;
        UpdateLayout();
        // Reapplied after layout so the resize WPF just made does not leave the native bounds or
        // styles off.
        NativeMethods.ApplyOverlayStyles(_hwnd, clickThrough: true);
        NativeMethods.PositionTopmost(_hwnd, left, top, size, size);
    }

    internal static (int Left, int Top, int Size) CalculatePixelBounds(DisplaySpec display, int glyphSize)
    {
        // If ClampSize leaves 20 unchanged, size is 32; on a 1920x1080 display at the origin, that
        // gives left 944 and top 524. Integer division drops any odd remainder.
        var size = Settings.CrosshairSettingsValue.ClampSize(glyphSize) + (2 * GlyphPadding);
        var left = display.Left + ((display.Width - size) / 2);
        var top = display.Top + ((display.Height - size) / 2);
        return (left, top, size);
    }
}
