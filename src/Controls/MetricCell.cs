using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DesktopGauge.Design;
using DesktopGauge.Sensors;

namespace DesktopGauge.Controls;

/// <summary>A metric: numeral, unit and tracked caption, drawn directly with Bahnschrift
/// faces.</summary>
public sealed class MetricCell : FrameworkElement
{
    private MetricDescriptor? _descriptor;
    /// <summary>
    /// Starts unavailable so the first render shows a muted "--".
    /// </summary>
    private MetricReading _reading = MetricReading.Unavailable("waiting");
    private Color _accent = Colors.Gray;
    private double _scale = 1;

    public MetricDescriptor? Descriptor { get => _descriptor; set { _descriptor = value; InvalidateMeasure(); InvalidateVisual(); } }
    public Color Accent { get => _accent; set { _accent = value; InvalidateVisual(); } }
    public double Scale
    {
        get => _scale;
        set
        {
            // Changes under 0.01 are ignored to avoid a re-layout with no visible difference.
            if (Math.Abs(_scale - value) < 0.01) return;
            _scale = value;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>0..1 load/heat fraction, or null when there is no descriptor or reading.</summary>
    public double? Normalised => _descriptor is { } d && _reading.HasValue
        ? d.Normalise(_reading.Value.Value)
        : null;

    public bool IsTemperature => _descriptor?.Kind == MetricKind.Temperature;

    /// <summary>Redraws only when the value actually changed by a visible amount.</summary>
    public bool TryUpdate(MetricReading reading)
    {
        // Returns true only when it redraws. Live to live needs a change of 0.05 or more. A switch
        // between live and unavailable always redraws. Unavailable to unavailable keeps the stored
        // reading.
        var wasLive = _reading.HasValue;
        var live = reading.HasValue;
        if (wasLive && live && Math.Abs(_reading.Value.Value - reading.Value.Value) < 0.05) return false;
        if (!wasLive && !live) return false;
        _reading = reading;
        InvalidateVisual();
        return true;
    }

    protected override Size MeasureOverride(Size availableSize) =>
        new(Theme.CellWidth * _scale, Theme.CellHeight * _scale);

    protected override void OnRender(DrawingContext dc)
    {
        if (_descriptor is null) return;
        var scale = _scale;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var fraction = Normalised;
        var value = FormatValue();

        // Values longer than three characters step the numeral size down to fit the cell.
        var numeralSize = Theme.NumeralSize * scale;
        // For example, five characters at scale 1 give 25 × 3.3 / 5 = 16.5.
        if (value.Length > 3) numeralSize *= 3.3 / value.Length;

        // A null fraction fails the threshold comparison, so the null-forgiving access only runs
        // with a value.
        var numeralBrush = !_reading.HasValue ? Theme.NumeralMuted
            : fraction >= Theme.AlarmThreshold ? Theme.Frozen(Theme.SeverityFor(fraction!.Value))
            : Theme.Numeral;
        var numeral = Theme.Text(value, Theme.NumeralFace, numeralSize, numeralBrush, dpi);
        const double numeralTop = -2;
        dc.DrawText(numeral, new Point(0, numeralTop * scale));

        // The unit sits beside the numeral, near its baseline.
        if (_reading.HasValue && !string.IsNullOrEmpty(_descriptor.Unit))
        {
            var unit = Theme.Text(_descriptor.Unit, Theme.UnitFace, Theme.UnitSize * scale, Theme.Unit, dpi);
            // Bottom-aligns the unit with the numeral box, raised 2.5 units. Offsets scale with
            // the cell.
            dc.DrawText(unit, new Point(numeral.Width + 1.5 * scale,
                numeralTop * scale + numeral.Height - unit.Height - 2.5 * scale));
        }

        // Caption in the accent's identity color, kept readable against the panel.
        Theme.DrawTracked(dc, _descriptor.Label, Theme.CaptionFace, Theme.CaptionSize * scale,
            Theme.Frozen(Theme.IdentityTextColor(_accent)), new Point(0, Theme.CellHeight * scale * 0.63),
            Theme.CaptionTracking * scale, dpi);
    }

    private string FormatValue()
    {
        // This is two characters, so the numeral keeps its full size.
        if (!_reading.HasValue) return "--";
        var v = _reading.Value.Value;
        return _descriptor!.Kind switch
        {
            // Memory is GiB: one decimal below 10.
            MetricKind.Memory => v >= 10 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.0", CultureInfo.InvariantCulture),
            // Rates: whole numbers from 100, one decimal from 10, two below.
            MetricKind.Rate => v >= 100 ? v.ToString("0", CultureInfo.InvariantCulture)
                : v >= 10 ? v.ToString("0.0", CultureInfo.InvariantCulture)
                    : v.ToString("0.00", CultureInfo.InvariantCulture),
            _ => v.ToString("0", CultureInfo.InvariantCulture)
        };
    }
}
