/*
 * Lays out one device group as a WPF panel whose children are expected to be MetricCell elements.
 * MeasureOverride and ArrangeOverride place the children in a row-major grid under a name band,
 * capped at MaxColumns columns. OnRender draws the rail, glyph and name itself. The rail height
 * comes from RailLevel, which reads each child cell's Normalised and IsTemperature values, so the
 * row's look follows the cells' current readings. Every length is a Theme constant times Scale,
 * and the setters invalidate measure or render so a change shows on the next layout pass.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopGauge.Design;
using DesktopGauge.Sensors;

namespace DesktopGauge.Controls;

/// <summary>One device group: an accent rail at the left edge, lit from the bottom by the
/// group's hottest value, followed by the glyph and device name on one row and a grid of
/// metric cells below.</summary>
public sealed class DeviceRow : Panel
{
    private DeviceGlyph _glyph;
    private string _deviceName = string.Empty;
    private Color _accent = Colors.Gray;
    private double _scale = 1;
    private int _maxColumns = 4;
    private bool _showGlyph = true;

    public DeviceGlyph Glyph { get => _glyph; set { _glyph = value; InvalidateMeasure(); InvalidateVisual(); } }
    public bool ShowGlyph { get => _showGlyph; set { _showGlyph = value; InvalidateMeasure(); InvalidateVisual(); } }
    public string DeviceName { get => _deviceName; set { _deviceName = value; InvalidateMeasure(); InvalidateVisual(); } }
    public Color Accent { get => _accent; set { _accent = value; InvalidateVisual(); } }
    public double Scale { get => _scale; set { _scale = value; InvalidateMeasure(); InvalidateVisual(); } }
    /// <summary>
    /// Values below 1 are raised to 1, so the column count used in layout never reaches zero.
    /// </summary>
    public int MaxColumns { get => _maxColumns; set { _maxColumns = Math.Max(1, value); InvalidateMeasure(); } }

    // Everything below shares one left origin: the rail opens the row; glyph and name follow.
    private double ContentLeft => (Theme.RailWidth + Theme.RailGap) * _scale;
    /// <summary>
    /// The name starts after the glyph only when a glyph is drawn; otherwise it begins at
    /// ContentLeft.
    /// </summary>
    private double NameLeft => ContentLeft + (_showGlyph && _glyph != DeviceGlyph.None
        ? (Theme.GlyphSize + Theme.GlyphGap) * _scale
        : 0);

    // Hottest in the group drives the rail (temperature outranks load/fill).
    private double? RailLevel
    {
        get
        {
            // Children with no Normalised level are skipped, and any temperature wins over all
            // loads. With loads 0.9 and 0.3 and one temperature at 0.4, the rail shows 0.4; with
            // no temperature it shows 0.9. The result is null when no child has a level.
            double? heat = null;
            double? load = null;
            foreach (UIElement child in Children)
            {
                if (child is not MetricCell { Normalised: { } level } cell) continue;
                if (cell.IsTemperature) heat = Math.Max(heat ?? 0, level);
                else load = Math.Max(load ?? 0, level);
            }

            return heat ?? load;
        }
    }

    /// <summary>
    /// Returns the text unchanged when it fits, allowing one unit of slack. Otherwise it cuts
    /// characters from the end, trims trailing spaces and appends an ellipsis, returning the
    /// longest such prefix that fits. If even a two-character prefix fails, it returns a bare
    /// ellipsis; a non-positive width returns an empty string.
    /// </summary>
    private static string Fit(string text, double size, double tracking, double available, double dpi)
    {
        if (available <= 0) return string.Empty;
        if (Theme.MeasureTracked(text, Theme.DeviceFace, size, tracking, dpi) <= available + 1) return text;
        for (var length = text.Length - 1; length > 1; length--)
        {
            var candidate = text[..length].TrimEnd() + "…";
            if (Theme.MeasureTracked(candidate, Theme.DeviceFace, size, tracking, dpi) <= available) return candidate;
        }

        return "…";
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var count = Children.Count;
        if (count == 0) return new Size();
        // Example: six cells with MaxColumns 4 give 4 columns and 2 rows, while three cells give 3
        // columns and 1 row.
        var columns = Math.Min(_maxColumns, count);
        var rows = (int)Math.Ceiling(count / (double)columns);
        var cell = new Size(Theme.CellWidth * _scale, Theme.CellHeight * _scale);
        foreach (UIElement child in Children) child.Measure(cell);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The desired width is the wider of the cell grid and the full name plus 3 units of
        // margin, so a long name can widen the row. If the parent grants less, OnRender shortens
        // the name with Fit.
        var nameWidth = NameLeft + Theme.MeasureTracked(_deviceName, Theme.DeviceFace, Theme.DeviceSize * _scale, Theme.DeviceTracking * _scale, dpi) + 3;
        return new Size(Math.Max(ContentLeft + columns * cell.Width, nameWidth),
            Theme.DeviceNameHeight * _scale + rows * cell.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Math.Max keeps the modulo and division below from dividing by zero when there are no
        // children.
        var columns = Math.Min(_maxColumns, Math.Max(1, Children.Count));
        var cellWidth = Theme.CellWidth * _scale;
        var cellHeight = Theme.CellHeight * _scale;
        var nameHeight = Theme.DeviceNameHeight * _scale;
        for (var index = 0; index < Children.Count; index++)
        {
            // Cells fill left to right, then wrap: with 4 columns, index 5 lands at column 1, row
            // 1.
            var column = index % columns;
            var row = index / columns;
            Children[index].Arrange(new Rect(ContentLeft + column * cellWidth,
                nameHeight + row * cellHeight, cellWidth, cellHeight));
        }

        return finalSize;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var railWidth = Theme.RailWidth * _scale;
        var height = ActualHeight;
        // Nothing is drawn before the panel has a positive height.
        if (height <= 0) return;

        // Faint full-height rail in the group's accent.
        var baseline = Theme.Frozen(Theme.WithAlpha(_accent, 20));
        var cornerRadius = railWidth / 2;
        dc.DrawRoundedRectangle(baseline, null, new Rect(0, 0, railWidth, height), cornerRadius, cornerRadius);

        // The lit segment rises from the bottom to the group's level, topped by a brighter cap.
        if (RailLevel is { } value)
        {
            // The lit segment is at least one rail width tall, so it always shows as a rounded
            // dot. Example: a height of 100 and a level of 0.3 give a 30-unit segment whose top is
            // at 70.
            var lit = Math.Max(railWidth, height * value);
            var litTop = height - lit;
            dc.DrawRoundedRectangle(Theme.Frozen(Theme.WithAlpha(_accent, 242)), null,
                new Rect(0, litTop, railWidth, lit), cornerRadius, cornerRadius);
            var capHeight = Math.Max(railWidth * 0.85, 2.0);
            dc.DrawRoundedRectangle(Theme.Frozen(Theme.Lerp(_accent, Colors.White, 0.62)), null,
                new Rect(0, litTop, railWidth, capHeight), cornerRadius, cornerRadius);
        }

        if (_showGlyph && _glyph != DeviceGlyph.None)
        {
            var size = Theme.GlyphSize * _scale;
            // Centres the glyph vertically within the name band.
            var offset = ((Theme.DeviceNameHeight * _scale) - size) / 2;
            DeviceGlyphs.Draw(dc, _glyph, new Rect(ContentLeft, offset, size, size), _accent);
        }

        var textLeft = NameLeft;
        // The name gets whatever width is left to the right of NameLeft, so it is fitted to the
        // arranged width rather than the measured one.
        var textWidth = Math.Max(0, ActualWidth - textLeft);
        var name = Fit(_deviceName, Theme.DeviceSize * _scale, Theme.DeviceTracking * _scale, textWidth, dpi);
        Theme.DrawTracked(dc, name, Theme.DeviceFace, Theme.DeviceSize * _scale,
            Theme.Frozen(Theme.IdentityTextColor(_accent)), new Point(textLeft, 0),
            Theme.DeviceTracking * _scale, dpi);
    }
}
