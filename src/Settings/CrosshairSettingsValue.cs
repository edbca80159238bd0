/*
 * Holds crosshair defaults and limits and forces loaded values into range, falling back to Dot or
 * to the default colour when a stored style or colour is invalid.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopGauge.Sensors;

namespace DesktopGauge.Settings;

internal static class CrosshairSettingsValue
{
    public const string DefaultColorHex = "#00FF00";
    public const int DefaultSize = 12;
    public const int DefaultThickness = 2;
    public const int MinSize = 3;
    public const int MaxSize = 64;
    public const int MinThickness = 1;
    public const int MaxThickness = 8;
    public const int MaxDisplayIdLength = 512;

    public static CrosshairStyle NormalizeStyle(CrosshairStyle value)
        => Enum.IsDefined(value) ? value : CrosshairStyle.Dot;

    public static string NormalizeColor(string? value)
        => DeviceColorValue.TryCanonicalize(value, out var canonical) ? canonical : DefaultColorHex;

    public static string NormalizeDisplayId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var printable = new string([.. value.Where(character => !char.IsControl(character))]).Trim();
        // An ID still longer than 512 characters after stripping becomes empty instead of being
        // cut short.
        return printable.Length <= MaxDisplayIdLength ? printable : string.Empty;
    }

    public static int ClampSize(int value) => Math.Clamp(value, MinSize, MaxSize);

    /// <summary>
    /// Thickness is capped by the clamped size as well as by MaxThickness: ClampThickness(6, 4)
    /// gives 4, while a size of 100 clamps to 64 and leaves the cap at 8.
    /// </summary>
    public static int ClampThickness(int value, int size) => Math.Clamp(value, MinThickness, Math.Min(MaxThickness, ClampSize(size)));
}
