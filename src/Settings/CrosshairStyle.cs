/*
 * Names the two crosshair shapes; Dot, the first member, is the default value.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;

namespace DesktopGauge.Settings;

public enum CrosshairStyle
{
    Dot,
    Cross
}
