namespace DesktopGauge.Timers;

/// <summary>Whether Windows accepted a power request, and a short message when it did not.</summary>
public sealed record PowerActionResult(bool Succeeded, string Message);
