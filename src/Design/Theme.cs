/*
 * Gathers the overlay's shared visual pieces: frozen brushes and accent colors, Bahnschrift
 * typefaces, layout sizes, and the color and text helpers the controls call while rendering. Lerp
 * mixes colors, and it feeds both the severity ramp in SeverityFor and the search for a lighter
 * text color in IdentityTextColor. That search uses the sRGB relative-luminance contrast ratio
 * against the Panel color. The text helpers draw or measure strings one text element at a time,
 * with extra spacing between elements. MeasureTracked adds up the same widths DrawTracked advances
 * by, so layout and drawing agree.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DesktopGauge.Design;

public static class Theme
{
    public static readonly Color Panel = Color.FromRgb(0x0A, 0x0D, 0x12);
    /// <summary>
    /// Frozen brushes are immutable, so these shared static instances can be reused by every
    /// control and across threads.
    /// </summary>
    public static readonly Brush Hairline = Frozen(Color.FromArgb(0xFF, 0x1C, 0x24, 0x31));
    public static readonly Brush EditEdge = Frozen(Color.FromArgb(0xFF, 0x37, 0xC9, 0xD6));
    public static readonly Brush Numeral = Frozen(Color.FromRgb(0xF2, 0xF6, 0xFB));
    public static readonly Brush NumeralMuted = Frozen(Color.FromArgb(0x6E, 0xC6, 0xD2, 0xE2));
    public static readonly Brush Unit = Frozen(Color.FromArgb(0xBE, 0x9A, 0xA8, 0xBC));
    public static readonly Brush Halo = Frozen(Color.FromArgb(0x9E, 0x00, 0x00, 0x00));
    private static readonly Color CpuAccent = Color.FromRgb(0xF0, 0x84, 0x2E);
    private static readonly Color RadeonAccent = Color.FromRgb(0xE2, 0x45, 0x3F);
    private static readonly Color NvidiaAccent = Color.FromRgb(0x76, 0xB9, 0x00);
    private static readonly Color MemoryAccent = Color.FromRgb(0x8E, 0x7B, 0xF0);
    private static readonly Color NetworkAccent = Color.FromRgb(0x3B, 0x9E, 0xFF);
    private static readonly Color StorageAccent = Color.FromRgb(0x2F, 0xC6, 0xC6);
    private static readonly Color BoardAccent = Color.FromRgb(0x8A, 0x9C, 0xB0);

    public static readonly Typeface NumeralFace = new(
        new FontFamily("Bahnschrift SemiBold Condensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Condensed);
    public static readonly Typeface UnitFace = new(
        new FontFamily("Bahnschrift Light"), FontStyles.Normal, FontWeights.Light, FontStretches.Normal);
    public static readonly Typeface CaptionFace = new(
        new FontFamily("Bahnschrift SemiBold Condensed"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Condensed);
    public static readonly Typeface DeviceFace = new(
        new FontFamily("Bahnschrift Light SemiCondensed"), FontStyles.Normal, FontWeights.Light, FontStretches.SemiCondensed);

    /// <summary>
    /// A cell whose normalised fraction reaches this value draws its numeral in the severity color
    /// instead of the plain numeral brush.
    /// </summary>
    public const double AlarmThreshold = 0.85;
    public const double CellWidth = 74;
    public const double CellHeight = 40;
    public const double NumeralSize = 25;
    public const double UnitSize = 10;
    public const double CaptionSize = 8.5;
    public const double DeviceSize = 11;
    public const double CaptionTracking = 1.15;
    public const double DeviceTracking = 1.4;
    public const double GlyphSize = 15;
    public const double GlyphGap = 6;
    public const double RailWidth = 3.5;
    public const double RailGap = 11;
    public const double DeviceNameHeight = 15;
    public const double DeviceGap = 12;
    public const double PanelCorner = 13;

    /// <summary>
    /// Exact ids are matched first, then the storage prefix case-sensitively, then the GPU
    /// substrings case-insensitively. The order decides overlaps, so an id such as
    /// "storage-gpu-amd" gets the storage accent. Unknown ids fall back to the board gray.
    /// </summary>
    public static Color AccentFor(string groupId) => groupId switch
    {
        "cpu" => CpuAccent,
        "ram" or "dimm" => MemoryAccent,
        "net" => NetworkAccent,
        "board" => BoardAccent,
        _ when groupId.StartsWith("storage", StringComparison.Ordinal) => StorageAccent,
        _ when groupId.Contains("gpu-nvidia", StringComparison.OrdinalIgnoreCase) => NvidiaAccent,
        _ when groupId.Contains("gpu-amd", StringComparison.OrdinalIgnoreCase) => RadeonAccent,
        // Integrated Intel graphics have no hue of their own and use the chassis gray.
        _ when groupId.Contains("gpu-intel", StringComparison.OrdinalIgnoreCase) => BoardAccent,
        _ => BoardAccent
    };

    /// <summary>
    /// A piecewise ramp over five color stops, with breakpoints at 0.45, 0.72 and 0.88. Example:
    /// 0.8 falls in the third segment with t = (0.8 − 0.72) / 0.16 = 0.5, halfway between its two
    /// stops. Values below 0 clamp to the first stop through Lerp, and the last segment caps t at
    /// 1.
    /// </summary>
    public static Color SeverityFor(double ratio) => ratio switch
    {
        < 0.45 => Lerp(Color.FromRgb(0x37, 0xC9, 0xD6), Color.FromRgb(0x59, 0xD9, 0x6B), ratio / 0.45),
        < 0.72 => Lerp(Color.FromRgb(0x59, 0xD9, 0x6B), Color.FromRgb(0xF2, 0xC1, 0x3D), (ratio - 0.45) / 0.27),
        < 0.88 => Lerp(Color.FromRgb(0xF2, 0xC1, 0x3D), Color.FromRgb(0xEF, 0x6C, 0x2E), (ratio - 0.72) / 0.16),
        _ => Lerp(Color.FromRgb(0xEF, 0x6C, 0x2E), Color.FromRgb(0xE3, 0x3B, 0x3B), Math.Min(1, (ratio - 0.88) / 0.12))
    };

    public static Color Lerp(Color a, Color b, double t)
    {
        // Clamping t keeps each channel between its two endpoints. The byte cast then truncates,
        // so halfway between 0 and 255 gives 127.
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }

    public static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);

    public static Color IdentityTextColor(Color accent)
    {
        // Alpha is dropped so the contrast check measures the opaque color.
        var source = Color.FromRgb(accent.R, accent.G, accent.B);
        if (ContrastRatio(source, Panel) >= 4.75) return source;

        // Binary search for the smallest mix toward white that reaches a 4.75 contrast ratio with
        // Panel. high always holds a passing mix, and after 12 halvings the search interval is
        // 1/4096 wide.
        var low = 0.0;
        var high = 1.0;
        for (var i = 0; i < 12; i++)
        {
            var mid = (low + high) / 2;
            if (ContrastRatio(Lerp(source, Colors.White, mid), Panel) >= 4.75)
                high = mid;
            else
                low = mid;
        }

        return Lerp(source, Colors.White, high);
    }

    internal static double ContrastRatio(Color first, Color second)
    {
        var lighter = Math.Max(RelativeLuminance(first), RelativeLuminance(second));
        var darker = Math.Min(RelativeLuminance(first), RelativeLuminance(second));
        // The 0.05 offsets keep the ratio finite for pure black. They give values from 1 (equal
        // luminance) to 21 (black against white).
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double RelativeLuminance(Color color)
        => 0.2126 * LinearChannel(color.R) + 0.7152 * LinearChannel(color.G) + 0.0722 * LinearChannel(color.B);

    private static double LinearChannel(byte channel)
    {
        var value = channel / 255.0;
        // Undoes the sRGB transfer curve: the linear segment below 0.04045 and the 2.4 power above
        // it.
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    public static Brush Frozen(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    public static FormattedText Text(string s, Typeface face, double size, Brush brush, double dpi) =>
        new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, brush, dpi);

    public static double DrawTracked(DrawingContext dc, string text, Typeface face, double size,
                                     Brush brush, Point origin, double tracking, double dpi)
    {
        var x = origin.X;
        foreach (var element in TextElements(text))
        {
            var ft = Text(element, face, size, brush, dpi);
            dc.DrawText(ft, new Point(x, origin.Y));
            // Advances by the element's width including trailing whitespace, so spaces still take
            // room, then adds the tracking gap.
            x += ft.WidthIncludingTrailingWhitespace + tracking;
        }

        // The final tracking gap is subtracted so the returned width ends at the last element; an
        // empty string yields 0.
        return Math.Max(0, x - origin.X - tracking);
    }

    /// <summary>
    /// Splits on text elements rather than chars, so surrogate pairs and combining sequences are
    /// handled as one unit.
    /// </summary>
    private static IEnumerable<string> TextElements(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            yield return (string)enumerator.Current;
    }

    public static double MeasureTracked(string text, Typeface face, double size, double tracking, double dpi)
    {
        var width = 0.0;
        foreach (var element in TextElements(text))
            width += Text(element, face, size, Numeral, dpi).WidthIncludingTrailingWhitespace + tracking;
        return Math.Max(0, width - tracking);
    }
}
