/*
 * Names the kinds of device a glyph can show; None, the first member, is the default value.
 */
namespace DesktopGauge.Sensors;

public enum DeviceGlyph
{
    None,
    Cpu,
    Gpu,
    Memory,
    Network,
    Storage,
    Board,
}
