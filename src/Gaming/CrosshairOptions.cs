namespace DesktopGauge.Gaming;

/// <summary>How the crosshair is drawn. Style is "Dot" or "Cross".</summary>
public sealed record CrosshairOptions(string Style, string ColorHex, int Size, int Thickness);
