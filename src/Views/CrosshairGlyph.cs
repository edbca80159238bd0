/*
 * Draws a crosshair as a custom WPF element. Callers push style values through Update, which
 * stores them and invalidates the visual so OnRender redraws. Rendering draws either a filled dot
 * with a dark ring, or four arms painted twice: first with a wider dark pen, then with the colored
 * pen, so an outline shows around them. Brushes and pens are frozen before drawing.
 */
using System.Windows;
using System.Windows.Media;

namespace DesktopGauge.Views;

internal sealed class CrosshairGlyph : FrameworkElement
{
    private bool _dot;
    private Color _color = Colors.White;
    private double _size = 16;
    private double _thickness = 2;
    private double _outlineExtra = 2;

    public void Update(bool dot, Color color, double size, double thickness, double outlineExtra)
    {
        _dot = dot;
        _color = color;
        _size = size;
        _thickness = thickness;
        _outlineExtra = outlineExtra;
        InvalidateVisual();
    }

    /// <summary>
    /// When a dimension is unbounded (infinite available size), it asks for _size; otherwise it
    /// takes all the space it is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? _size : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? _size : availableSize.Height);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var stroke = FrozenBrush(_color);
        var outline = FrozenBrush(Color.FromArgb(216, 0, 0, 0));
        if (_dot)
        {
            var radius = _size / 2;
            // The ring thickness has a floor of 0.5 even when thickness plus extra is smaller.
            var outlinePen = new Pen(outline, Math.Max(0.5, _thickness + _outlineExtra));
            outlinePen.Freeze();
            drawingContext.DrawEllipse(stroke, outlinePen, center, radius, radius);
            return;
        }
        var half = _size / 2;
        // Keeps a hole at the center of at least 1.5 units; for example, thickness 2 gives a gap
        // of 2.5.
        var gap = Math.Max(1.5, _thickness * 1.25);
        var outlineArmPen = RoundedPen(outline, _thickness + _outlineExtra);
        var armPen = RoundedPen(stroke, _thickness);
        // The dark pass goes first so the colored arms paint over it, leaving _outlineExtra/2 of
        // dark border on each side.
        DrawArms(drawingContext, center, half, gap, outlineArmPen);
        DrawArms(drawingContext, center, half, gap, armPen);
    }

    private static void DrawArms(DrawingContext context, Point center, double half, double gap, Pen pen)
    {
        // Each arm runs from gap out to half, so size 16 with gap 2.5 gives arms spanning 2.5 to 8
        // from the center.
        context.DrawLine(pen, new Point(center.X - half, center.Y), new Point(center.X - gap, center.Y));
        context.DrawLine(pen, new Point(center.X + gap, center.Y), new Point(center.X + half, center.Y));
        context.DrawLine(pen, new Point(center.X, center.Y - half), new Point(center.X, center.Y - gap));
        context.DrawLine(pen, new Point(center.X, center.Y + gap), new Point(center.X, center.Y + half));
    }

    private static Pen RoundedPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        pen.Freeze();
        return pen;
    }

    private static Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
