/*
 * Maps sensor group ids to a few glyph kinds and draws each kind as WPF vector shapes inside a
 * given box. For picks the kind from an id, and Draw builds one frozen pen and a fill from the
 * accent colour, then hands off to a per-kind helper. Every helper sizes its shapes as fractions
 * of the box, so a glyph renders the same at any size.
 */
using System.Windows;
using System.Windows.Media;
using DesktopGauge.Sensors;

namespace DesktopGauge.Design;

/// <summary>
/// Small deterministic vector glyphs for component headers. They are drawn, not
/// fetched as bitmaps or fonts.
/// </summary>
public static class DeviceGlyphs
{
    /// <summary>
    /// Exact ids are checked before the prefix arms. An id starting with "storage" (such as
    /// "storage0") or "/gpu" maps by prefix, and any other id gives None, which Draw treats as
    /// nothing to draw.
    /// </summary>
    public static DeviceGlyph For(string groupId)
    {
        return groupId switch
        {
            "cpu" => DeviceGlyph.Cpu,
            "ram" or "dimm" => DeviceGlyph.Memory,
            "net" => DeviceGlyph.Network,
            "board" => DeviceGlyph.Board,
            _ when groupId.StartsWith("storage", StringComparison.Ordinal) => DeviceGlyph.Storage,
            _ when groupId.StartsWith("/gpu", StringComparison.Ordinal) => DeviceGlyph.Gpu,
            _ => DeviceGlyph.None,
        };
    }

    public static void Draw(DrawingContext dc, DeviceGlyph glyph, Rect box, Color accent)
    {
        // None returns before any brush or pen is created.
        if (glyph == DeviceGlyph.None) return;
        // Stroke and fill both come from the accent, with 230 and 58 passed to Theme.WithAlpha;
        // the fill gets the smaller value.
        var stroke = Theme.Frozen(Theme.WithAlpha(accent, 230));
        var fill = Theme.Frozen(Theme.WithAlpha(accent, 58));
        // The pen width is 8.5% of the box width, with a floor of 1. A 16-wide box gives 1.36, and
        // a 10-wide box gives 0.85, which is raised to 1.
        var pen = new Pen(stroke, Math.Max(1.0, box.Width * 0.085))
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        // A frozen pen is immutable, so WPF can skip change tracking while the helpers reuse it
        // for every shape.
        pen.Freeze();
        switch (glyph)
        {
            case DeviceGlyph.Cpu: DrawCpu(dc, box, pen, fill); break;
            case DeviceGlyph.Gpu: DrawGpu(dc, box, pen, fill, stroke); break;
            case DeviceGlyph.Memory: DrawMemory(dc, box, pen, fill); break;
            case DeviceGlyph.Network: DrawNetwork(dc, box, pen, stroke); break;
            case DeviceGlyph.Storage: DrawStorage(dc, box, pen, fill, stroke); break;
            case DeviceGlyph.Board: DrawBoard(dc, box, pen, fill); break;
        }
    }

    /// <summary>
    /// Draws a package inset 18%, a die inset 36%, and two pins on each side at 36% and 64%,
    /// running from the box edge to the package. For a 20-wide box the package is 12.8 wide from
    /// 3.6, the die is 5.6 wide from 7.2, and the pins sit at 7.2 and 12.8.
    /// </summary>
    private static void DrawCpu(DrawingContext dc, Rect b, Pen pen, Brush fill)
    {
        double inset = b.Width * 0.18;
        var package = new Rect(b.X + inset, b.Y + inset, b.Width - inset * 2, b.Height - inset * 2);
        dc.DrawRoundedRectangle(fill, pen, package, b.Width * 0.08, b.Width * 0.08);
        double die = b.Width * 0.36;
        dc.DrawRectangle(null, pen, new Rect(b.X + die, b.Y + die, b.Width - die * 2, b.Height - die * 2));
        for (int i = 0; i < 2; i++)
        {
            double offset = 0.36 + i * 0.28;
            double x = b.X + b.Width * offset;
            double y = b.Y + b.Height * offset;
            dc.DrawLine(pen, new Point(x, b.Y), new Point(x, package.Top));
            dc.DrawLine(pen, new Point(x, package.Bottom), new Point(x, b.Bottom));
            dc.DrawLine(pen, new Point(b.X, y), new Point(package.Left, y));
            dc.DrawLine(pen, new Point(package.Right, y), new Point(b.Right, y));
        }
    }

    private static void DrawGpu(DrawingContext dc, Rect b, Pen pen, Brush fill, Brush stroke)
    {
        var card = new Rect(b.X, b.Y + b.Height * 0.18, b.Width, b.Height * 0.64);
        dc.DrawRoundedRectangle(fill, pen, card, b.Width * 0.09, b.Width * 0.09);
        var fan = new Point(b.X + b.Width * 0.36, card.Top + card.Height / 2);
        dc.DrawEllipse(null, pen, fan, b.Width * 0.19, b.Width * 0.19);
        dc.DrawEllipse(stroke, null, fan, b.Width * 0.055, b.Width * 0.055);
        dc.DrawLine(pen, new Point(b.Right - b.Width * 0.12, card.Top), new Point(b.Right - b.Width * 0.12, card.Bottom));
    }

    /// <summary>
    /// The module covers 16% to 74% of the height, and four contacts at 20/40/60/80% of the width
    /// hang down to 94%.
    /// </summary>
    private static void DrawMemory(DrawingContext dc, Rect b, Pen pen, Brush fill)
    {
        var module = new Rect(b.X, b.Y + b.Height * 0.16, b.Width, b.Height * 0.58);
        dc.DrawRoundedRectangle(fill, pen, module, b.Width * 0.07, b.Width * 0.07);
        for (int i = 0; i < 4; i++)
        {
            double x = b.X + b.Width * (0.20 + i * 0.20);
            dc.DrawLine(pen, new Point(x, module.Bottom), new Point(x, b.Bottom - b.Height * 0.06));
        }
    }

    /// <summary>
    /// The left arrow, at 30%, points down and the right arrow, at 70%, points up. Each head is two
    /// strokes offset 17% of the width on both axes.
    /// </summary>
    private static void DrawNetwork(DrawingContext dc, Rect b, Pen pen, Brush stroke)
    {
        double inbound = b.X + b.Width * 0.30;
        double outbound = b.X + b.Width * 0.70;
        double top = b.Y + b.Height * 0.14;
        double bottom = b.Bottom - b.Height * 0.14;
        double arrow = b.Width * 0.17;
        dc.DrawLine(pen, new Point(inbound, top), new Point(inbound, bottom));
        dc.DrawLine(pen, new Point(inbound - arrow, bottom - arrow), new Point(inbound, bottom));
        dc.DrawLine(pen, new Point(inbound + arrow, bottom - arrow), new Point(inbound, bottom));
        dc.DrawLine(pen, new Point(outbound, bottom), new Point(outbound, top));
        dc.DrawLine(pen, new Point(outbound - arrow, top + arrow), new Point(outbound, top));
        dc.DrawLine(pen, new Point(outbound + arrow, top + arrow), new Point(outbound, top));
    }

    /// <summary>
    /// Three ellipses centred at 26%, 50% and 74% of the height, and only the top one is filled.
    /// </summary>
    private static void DrawStorage(DrawingContext dc, Rect b, Pen pen, Brush fill, Brush stroke)
    {
        double rx = b.Width * 0.42;
        double ry = b.Height * 0.14;
        for (int i = 0; i < 3; i++)
        {
            var center = new Point(b.X + b.Width / 2, b.Y + b.Height * (0.26 + i * 0.24));
            dc.DrawEllipse(i == 0 ? fill : null, pen, center, rx, ry);
        }
    }

    /// <summary>
    /// Unlike the CPU package, the outline is the whole box with no inset.
    /// </summary>
    private static void DrawBoard(DrawingContext dc, Rect b, Pen pen, Brush fill)
    {
        dc.DrawRoundedRectangle(fill, pen, b, b.Width * 0.08, b.Width * 0.08);
        double w = b.Width * 0.16;
        dc.DrawRectangle(null, pen, new Rect(b.X + b.Width * 0.18, b.Y + b.Height * 0.18, w, w));
        dc.DrawRectangle(null, pen, new Rect(b.X + b.Width * 0.56, b.Y + b.Height * 0.52, w, w));
    }
}
