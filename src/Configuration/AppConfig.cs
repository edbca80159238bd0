/*
 * Holds the app's persisted settings as plain properties with defaults. Clamp repairs a loaded
 * instance in place so every value falls in a usable range. It bounds the numbers and rebuilds the
 * metric lists and device dictionaries through private normalizers that drop blank or invalid
 * entries. It hands the crosshair fields to CrosshairSettingsValue and returns the same instance,
 * so a caller can chain it after loading.
 */
using DesktopGauge.Settings;

namespace DesktopGauge.Configuration;

public sealed class AppConfig
{
    /// <summary>
    /// Left and Top default to NaN rather than a coordinate. Clamp maps infinities back to this
    /// same NaN, so a stored position is never left infinite.
    /// </summary>
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public int RefreshMs { get; set; } = 1000;
    public bool ClickThrough { get; set; } = true;
    public bool OverlayVisible { get; set; } = true;
    public double Opacity { get; set; } = 1.0;
    public double ScrimOpacity { get; set; } = 0.96;
    public double Scale { get; set; } = 1.0;
    public bool ShowDeviceIcons { get; set; } = true;
    public bool OnboardingTipShown { get; set; }
    public int MaxColumns { get; set; } = 4;
    public List<string> HiddenMetrics { get; set; } = [];
    // Explicit show list for metrics hidden by default, independent of HiddenMetrics.
    public List<string> ShownMetrics { get; set; } = [];
    // GroupId -> canonical color hex.
    public Dictionary<string, string> DeviceColors { get; set; } = new(StringComparer.Ordinal);
    // GroupId -> sanitized display name.
    public Dictionary<string, string> DeviceDisplayNames { get; set; } = new(StringComparer.Ordinal);
    public bool CrosshairEnabled { get; set; }
    public CrosshairStyle CrosshairStyle { get; set; }
    public bool CrosshairRiskAcknowledged { get; set; }
    public string CrosshairColorHex { get; set; } = CrosshairSettingsValue.DefaultColorHex;
    public string CrosshairDisplayId { get; set; } = string.Empty;
    public int CrosshairSize { get; set; } = CrosshairSettingsValue.DefaultSize;
    public int CrosshairThickness { get; set; } = CrosshairSettingsValue.DefaultThickness;

    /// <summary>
    /// The crosshair steps run in a fixed order: thickness is clamped against the already-clamped
    /// size, and the enabled flag is computed last from the normalized display id. Reordering these
    /// lines changes the results.
    /// </summary>
    public AppConfig Clamp()
    {
        if (double.IsInfinity(Left)) Left = double.NaN;
        if (double.IsInfinity(Top)) Top = double.NaN;
        // Example: a stored RefreshMs of 50 becomes 250, and 60000 becomes 10000.
        RefreshMs = Math.Clamp(RefreshMs, 250, 10000);
        Opacity = Math.Clamp(Opacity, 0.2, 1.0);
        ScrimOpacity = Math.Clamp(ScrimOpacity, 0.0, 1.0);
        Scale = Math.Clamp(Scale, 0.7, 2.5);
        MaxColumns = Math.Clamp(MaxColumns, 1, 12);
        HiddenMetrics = NormalizeMetricIds(HiddenMetrics);
        ShownMetrics = NormalizeMetricIds(ShownMetrics);
        DeviceColors = NormalizeDeviceColors(DeviceColors);
        DeviceDisplayNames = NormalizeDeviceDisplayNames(DeviceDisplayNames);
        CrosshairStyle = CrosshairSettingsValue.NormalizeStyle(CrosshairStyle);
        CrosshairColorHex = CrosshairSettingsValue.NormalizeColor(CrosshairColorHex);
        CrosshairDisplayId = CrosshairSettingsValue.NormalizeDisplayId(CrosshairDisplayId);
        CrosshairSize = CrosshairSettingsValue.ClampSize(CrosshairSize);
        CrosshairThickness = CrosshairSettingsValue.ClampThickness(CrosshairThickness, CrosshairSize);
        // The crosshair stays on only when it was requested, the risk was acknowledged and a
        // display id survived normalization. Clearing any of these turns it off on the next Clamp.
        CrosshairEnabled = CrosshairEnabled && CrosshairRiskAcknowledged && CrosshairDisplayId.Length > 0;
        return this;
    }

    /// <summary>
    /// Keeps the first occurrence of each id in its original order, comparing case-sensitively, and
    /// drops null, empty, whitespace and repeated ids. For example, ["cpu", " ", "cpu", "CPU"]
    /// becomes ["cpu", "CPU"]. A null list yields an empty one.
    /// </summary>
    private static List<string> NormalizeMetricIds(List<string>? ids)
    {
        if (ids is null) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var output = new List<string>(ids.Count);
        foreach (var id in ids)
            if (!string.IsNullOrWhiteSpace(id) && seen.Add(id)) output.Add(id);
        return output;
    }

    /// <summary>
    /// Builds a fresh ordinal dictionary instead of editing the input. Entries with a blank group
    /// id, or with a value DeviceColorValue cannot canonicalize, are dropped; kept values are
    /// replaced by their canonical form.
    /// </summary>
    private static Dictionary<string, string> NormalizeDeviceColors(IReadOnlyDictionary<string, string>? colors)
    {
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        if (colors is null) return normalized;
        foreach (var (groupId, value) in colors)
            if (!string.IsNullOrWhiteSpace(groupId) &&
                DeviceColorValue.TryCanonicalize(value, out var hex)) normalized[groupId] = hex;
        return normalized;
    }

    /// <summary>
    /// Follows the same pattern as the color normalizer, but values pass through
    /// DeviceDisplayNameValue.TrySanitize and only the sanitized names are stored.
    /// </summary>
    private static Dictionary<string, string> NormalizeDeviceDisplayNames(IReadOnlyDictionary<string, string>? displayNames)
    {
        var normalized = new Dictionary<string, string>(StringComparer.Ordinal);
        if (displayNames is null) return normalized;
        foreach (var (groupId, value) in displayNames)
            if (!string.IsNullOrWhiteSpace(groupId) &&
                DeviceDisplayNameValue.TrySanitize(value, out var name)) normalized[groupId] = name;
        return normalized;
    }
}
