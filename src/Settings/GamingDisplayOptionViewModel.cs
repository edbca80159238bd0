/*
 * Presents one detected display as a bindable option, turning a DisplaySpec into readable text and
 * sanitized fields. The constructor fixes StableId and calls Synchronize, which can be called
 * again later with fresh display data. Each property goes through SetProperty, so only values that
 * differ raise notifications. BuildDisplayName builds the label from the number parsed out of the
 * device name, or else the position plus one. It adds the monitor name, resolution, refresh rate
 * and a primary marker.
 */
using System;
using System.Globalization;
using System.Linq;
using DesktopGauge.Sensors;

namespace DesktopGauge.Settings;

/// <summary>
/// UI model describing one currently detected display for the display choice.
/// </summary>
public sealed class GamingDisplayOptionViewModel : ObservableObject
{
    private bool _isPrimary;
    private int _width;
    private int _height;
    private int _refreshHz;
    private int _left;
    private int _top;
    private string _displayName = string.Empty;
    private string _monitorName = string.Empty;
    private string _deviceName = string.Empty;

    internal GamingDisplayOptionViewModel(
        string stableId,
        DisplaySpec display,
        int ordinal)
    {
        StableId = stableId;
        Synchronize(display, ordinal);
    }

    public string StableId { get; }

    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public string MonitorName
    {
        get => _monitorName;
        private set => SetProperty(ref _monitorName, value);
    }

    public string DeviceName
    {
        get => _deviceName;
        private set => SetProperty(ref _deviceName, value);
    }

    public bool IsPrimary
    {
        get => _isPrimary;
        private set => SetProperty(ref _isPrimary, value);
    }

    public int Width
    {
        get => _width;
        private set => SetProperty(ref _width, value);
    }

    public int Height
    {
        get => _height;
        private set => SetProperty(ref _height, value);
    }

    public int RefreshHz
    {
        get => _refreshHz;
        private set => SetProperty(ref _refreshHz, value);
    }

    public int Left
    {
        get => _left;
        private set => SetProperty(ref _left, value);
    }

    public int Top
    {
        get => _top;
        private set => SetProperty(ref _top, value);
    }

    internal void Synchronize(DisplaySpec display, int ordinal)
    {
        // Names have control characters removed and are trimmed, and blank results fall back. The
        // device fallback uses the one-based position, so ordinal 0 gives Display 1.
        MonitorName = Safe(display.MonitorName, "Unknown monitor");
        DeviceName = Safe(
            display.DeviceName,
            $"Display {ordinal + 1}");
        IsPrimary = display.IsPrimary;
        // Negative sizes and rates are stored as 0, while positions are kept as given, negatives
        // included.
        Width = Math.Max(0, display.Width);
        Height = Math.Max(0, display.Height);
        RefreshHz = Math.Max(0, display.RefreshHz);
        Left = display.Left;
        Top = display.Top;
        DisplayName = BuildDisplayName(display, ordinal);
    }

    private static string BuildDisplayName(DisplaySpec display, int ordinal)
    {
        var number = DisplayNumber(display.DeviceName) ?? (ordinal + 1).ToString(CultureInfo.InvariantCulture);
        var monitor = Safe(display.MonitorName, "Unknown monitor");
        var resolution = display.Width > 0 && display.Height > 0
            ? $"{display.Width} × {display.Height}"
            : "Resolution unavailable";
        // A rate of 0 or 1 is left out. Example: number 2, monitor X, 2560 × 1440 at 144 Hz on the
        // primary gives "Display 2 — X — 2560 × 1440 @ 144 Hz (Primary)".
        var refresh = display.RefreshHz > 1 ? $" @ {display.RefreshHz} Hz" : string.Empty;
        var primary = display.IsPrimary ? " (Primary)" : string.Empty;
        return $"Display {number} — {monitor} — {resolution}{refresh}{primary}";
    }

    private static string? DisplayNumber(string deviceName)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return null;
        }
        const string marker = "DISPLAY";
        // Uses the last DISPLAY marker, matched case-insensitively, and the run of ASCII digits
        // right after it, so a name ending in display3 yields 3. A marker with no digit after it
        // yields null, and the caller falls back to the position.
        var markerIndex = deviceName.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
        {
            return null;
        }
        var afterMarker = deviceName.AsSpan(markerIndex + marker.Length);
        var digits = 0;
        while (digits < afterMarker.Length && char.IsAsciiDigit(afterMarker[digits]))
        {
            digits++;
        }
        return digits > 0 ? afterMarker[..digits].ToString() : null;
    }

    private static string Safe(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Control characters are removed before trimming, so a value made only of them and spaces
        // also falls back.
        var safe = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        return safe.Length == 0 ? fallback : safe;
    }
}
