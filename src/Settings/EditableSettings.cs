/*
 * Holds an editable copy of the overlay settings for a settings UI to bind to, and checks every
 * write and raises change notifications. Values come in through FromConfig or CopyFrom and are
 * edited through clamping property setters and the metric, device colour and device name methods.
 * They go back out through ApplyTo into an AppConfig. Metric visibility overrides and per-device
 * colours and names are kept in ordinal-keyed sets and dictionaries. A bulk replacement raises its
 * event with a null id, while a single edit passes the affected id. The crosshair properties
 * depend on one another, so copies set acknowledgement, monitor and size before the enabled flag
 * and thickness.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DesktopGauge.Configuration;
using DesktopGauge.Sensors;

namespace DesktopGauge.Settings;

public sealed class EditableSettings : ObservableObject
{
    /// <summary>
    /// Overrides of a metric's default visibility, keyed by id with ordinal comparison.
    /// SetMetricVisible adds an id only when the choice differs from the default, and both writers
    /// keep the two sets disjoint.
    /// </summary>
    private readonly HashSet<string> _hiddenMetrics = new(StringComparer.Ordinal);
    private readonly HashSet<string> _shownMetrics = new(StringComparer.Ordinal);
    /// <summary>
    /// Chosen colour per device group id, stored in the canonical form produced by
    /// DeviceColorValue.TryCanonicalize.
    /// </summary>
    private readonly Dictionary<string, string> _deviceColors = new(StringComparer.Ordinal);
    /// <summary>
    /// Chosen display name per device group id, stored only after
    /// DeviceDisplayNameValue.TrySanitize accepts it.
    /// </summary>
    private readonly Dictionary<string, string> _deviceDisplayNames = new(StringComparer.Ordinal);

    private bool _overlayVisible = true;
    private bool _clickThrough = true;
    private int _refreshMs = 1000;
    private double _opacity = 1.0;
    private double _scrimOpacity = 0.96;
    private double _scale = 1.0;
    private bool _showDeviceIcons = true;
    private int _maxColumns = 4;
    private string _crosshairColorHex = CrosshairSettingsValue.DefaultColorHex;
    private string _crosshairDisplayId = string.Empty;
    private int _crosshairSize = CrosshairSettingsValue.DefaultSize;
    private int _crosshairThickness = CrosshairSettingsValue.DefaultThickness;
    /// <summary>
    /// Starts false and can become true only through the setter, once an acknowledgement and a
    /// monitor id are present.
    /// </summary>
    private bool _crosshairEnabled;
    private CrosshairStyle _crosshairStyle;
    private bool _crosshairRiskAcknowledged;

    /// <summary>
    /// Each event's arguments carry a null id when the whole collection was replaced rather than
    /// one entry edited.
    /// </summary>
    public event EventHandler<MetricVisibilityChangedEventArgs>? MetricVisibilityChanged;
    public event EventHandler<DeviceColorChangedEventArgs>? DeviceColorChanged;
    public event EventHandler<DeviceDisplayNameChangedEventArgs>? DeviceDisplayNameChanged;

    public bool OverlayVisible
    {
        get => _overlayVisible;
        set => SetProperty(ref _overlayVisible, value);
    }

    public bool ClickThrough
    {
        get => _clickThrough;
        set => SetProperty(ref _clickThrough, value);
    }

    public int RefreshMs
    {
        get => _refreshMs;
        // Clamped to 250–10000 ms, so 100 is stored as 250. SetProperty compares the clamped
        // value, so a write that clamps to the current value raises nothing.
        set => SetProperty(ref _refreshMs, Math.Clamp(value, 250, 10000));
    }

    public double Opacity
    {
        get => _opacity;
        // Lower bound 0.20: an input of 0.05 is stored as 0.20, and 1.5 as 1.0.
        set => SetProperty(ref _opacity, Math.Clamp(value, 0.20, 1.0));
    }

    public double ScrimOpacity
    {
        get => _scrimOpacity;
        set => SetProperty(ref _scrimOpacity, Math.Clamp(value, 0.0, 1.0));
    }

    public double Scale
    {
        get => _scale;
        // Scale factor limited to 0.70–2.50, so 3.0 is stored as 2.50.
        set => SetProperty(ref _scale, Math.Clamp(value, 0.70, 2.50));
    }

    public bool ShowDeviceIcons
    {
        get => _showDeviceIcons;
        set => SetProperty(ref _showDeviceIcons, value);
    }

    public int MaxColumns
    {
        get => _maxColumns;
        // Column count limited to 1–12, so 0 becomes 1.
        set => SetProperty(ref _maxColumns, Math.Clamp(value, 1, 12));
    }

    // The risk acknowledgement gates enabling, but disabling is always possible.
    public bool CrosshairEnabled
    {
        get => _crosshairEnabled;
        // The stored value is the request ANDed with both prerequisites. Setting true without an
        // acknowledgement, or with an empty monitor id, stores false, and if the flag was already
        // false nothing is raised.
        set =>
            SetProperty(
                ref _crosshairEnabled,
                value && CrosshairRiskAcknowledged && CrosshairDisplayId.Length > 0);
    }

    public CrosshairStyle CrosshairStyle
    {
        get => _crosshairStyle;
        set => SetProperty(ref _crosshairStyle, CrosshairSettingsValue.NormalizeStyle(value));
    }

    public string CrosshairColorHex
    {
        get => _crosshairColorHex;
        set
        {
            // Unlike TrySetCrosshairColor, input that cannot be canonicalized throws here and
            // leaves the current colour untouched. Accepted input is stored in canonical form.
            if (!DeviceColorValue.TryCanonicalize(value, out var canonical))
            {
                throw new ArgumentException(
                    "Crosshair colours must use #RRGGBB format.",
                    nameof(value));
            }
            SetProperty(ref _crosshairColorHex, canonical);
        }
    }

    public string CrosshairDisplayId
    {
        get => _crosshairDisplayId;
        set
        {
            // Normalizing first means the equality check and the length test below both see the
            // normalized id. An unchanged id returns early without notifying CanEnableCrosshair.
            var normalized = CrosshairSettingsValue.NormalizeDisplayId(value);
            if (!SetProperty(ref _crosshairDisplayId, normalized))
            {
                return;
            }
            // CanEnableCrosshair is computed from this id, so bindings to it are told to re-read.
            OnPropertyChanged(nameof(CanEnableCrosshair));
            // Without a monitor choice the crosshair cannot be shown, so the
            // enabled flag is cleared as well.
            if (normalized.Length == 0)
            {
                CrosshairEnabled = false;
            }
        }
    }

    public int CrosshairSize
    {
        get => _crosshairSize;
        set
        {
            if (!SetProperty(
                ref _crosshairSize,
                CrosshairSettingsValue.ClampSize(value)))
            {
                return;
            }
            // Expose the currently valid thickness range for UI refresh.
            OnPropertyChanged(nameof(MaxCrosshairThickness));
            // Re-assigning the stored thickness runs it through ClampThickness against the new
            // size, so shrinking the size can lower the thickness and raise its own notification.
            CrosshairThickness = _crosshairThickness;
        }
    }

    /// <summary>
    /// Upper bound a UI can offer for thickness: the smaller of the global maximum and the clamped
    /// current size.
    /// </summary>
    public int MaxCrosshairThickness =>
        Math.Min(
            CrosshairSettingsValue.MaxThickness,
            CrosshairSettingsValue.ClampSize(CrosshairSize));

    public int CrosshairThickness
    {
        get => _crosshairThickness;
        set
        {
            // Clamped against the current size, which is why size must be set before thickness
            // when copying.
            var clamped = CrosshairSettingsValue.ClampThickness(value, CrosshairSize);
            // A changed value has already been notified by SetProperty. If nothing changed but the
            // input was out of range, a notification is still raised so a bound control showing
            // the rejected value re-reads the stored one. For example, with 6 stored and a clamp
            // that maps 9 to 6, nothing changes but the UI is told to refresh.
            if (SetProperty(ref _crosshairThickness, clamped))
            {
                return;
            }
            if (clamped != value)
            {
                OnPropertyChanged(nameof(CrosshairThickness));
            }
        }
    }

    public bool CrosshairRiskAcknowledged
    {
        get => _crosshairRiskAcknowledged;
        set
        {
            // Only a real change notifies. Revoking the acknowledgement also turns the crosshair
            // off, while granting it does not turn it on.
            if (!SetProperty(ref _crosshairRiskAcknowledged, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanEnableCrosshair));
            if (!value)
            {
                CrosshairEnabled = false;
            }
        }
    }

    /// <summary>
    /// This is the same condition that the CrosshairEnabled setter and ApplyTo apply to the enabled
    /// flag.
    /// </summary>
    public bool CanEnableCrosshair =>
        CrosshairRiskAcknowledged && CrosshairDisplayId.Length > 0;

    /// <summary>
    /// Non-throwing counterpart of the CrosshairColorHex setter. The property name is passed
    /// explicitly because CallerMemberName would otherwise supply this method's name.
    /// </summary>
    public bool TrySetCrosshairColor(string colorHex)
    {
        if (!DeviceColorValue.TryCanonicalize(colorHex, out var canonical))
        {
            return false;
        }
        SetProperty(ref _crosshairColorHex, canonical, nameof(CrosshairColorHex));
        return true;
    }

    /// <summary>
    /// Each read builds a new array in ordinal order, so callers get a snapshot that later edits do
    /// not change.
    /// </summary>
    public IReadOnlyList<string> HiddenMetrics => Ordered(_hiddenMetrics);

    public IReadOnlyList<string> ShownMetrics => Ordered(_shownMetrics);

    /// <summary>
    /// Rebuilt on each read from the internal dictionary after ordering by key, so editing the
    /// returned dictionary does not affect this object.
    /// </summary>
    public IReadOnlyDictionary<string, string> DeviceColors => OrderedColors(_deviceColors);

    public IReadOnlyDictionary<string, string> DeviceDisplayNames => OrderedValues(_deviceDisplayNames);

    /// <summary>
    /// Routes every config value through the validating setters, so out-of-range numbers are
    /// clamped and invalid list entries dropped.
    /// </summary>
    public static EditableSettings FromConfig(AppConfig source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var settings = new EditableSettings();
        settings.CopyFromConfig(source);
        return settings;
    }

    /// <summary>
    /// The copy is independent: collections are filled entry by entry through the Replace methods,
    /// not shared.
    /// </summary>
    public EditableSettings Clone()
    {
        var clone = new EditableSettings();
        clone.CopyFrom(this);
        return clone;
    }

    public void CopyFrom(EditableSettings source)
    {
        ArgumentNullException.ThrowIfNull(source);

        OverlayVisible = source.OverlayVisible;
        ClickThrough = source.ClickThrough;
        RefreshMs = source.RefreshMs;
        Opacity = source.Opacity;
        ScrimOpacity = source.ScrimOpacity;
        Scale = source.Scale;
        ShowDeviceIcons = source.ShowDeviceIcons;
        MaxColumns = source.MaxColumns;
        // Acknowledgement precedes the dependent enabled flag.
        CrosshairRiskAcknowledged = source.CrosshairRiskAcknowledged;
        CrosshairStyle = source.CrosshairStyle;
        CrosshairColorHex = source.CrosshairColorHex;
        CrosshairDisplayId = source.CrosshairDisplayId;
        // Size goes before thickness so thickness is clamped against the copied size. Enabled
        // comes last so its prerequisites are already in place.
        CrosshairSize = source.CrosshairSize;
        CrosshairThickness = source.CrosshairThickness;
        CrosshairEnabled = source.CrosshairEnabled;
        // Reads the source's private collections directly. The Replace methods still re-validate
        // the entries and do nothing when the contents already match.
        ReplaceMetricChoices(source._hiddenMetrics, source._shownMetrics);
        ReplaceDeviceColors(source._deviceColors);
        ReplaceDeviceDisplayNames(source._deviceDisplayNames);
    }

    /// <summary>
    /// Collections are assigned as new sorted lists and dictionaries, so the target config holds no
    /// reference to this object's internal state.
    /// </summary>
    public void ApplyTo(AppConfig target)
    {
        ArgumentNullException.ThrowIfNull(target);

        target.OverlayVisible = OverlayVisible;
        target.ClickThrough = ClickThrough;
        target.RefreshMs = RefreshMs;
        target.Opacity = Opacity;
        target.ScrimOpacity = ScrimOpacity;
        target.Scale = Scale;
        target.ShowDeviceIcons = ShowDeviceIcons;
        target.MaxColumns = MaxColumns;
        target.HiddenMetrics = Ordered(_hiddenMetrics).ToList();
        target.ShownMetrics = Ordered(_shownMetrics).ToList();
        target.DeviceColors = OrderedColors(_deviceColors);
        target.DeviceDisplayNames = OrderedValues(_deviceDisplayNames);
        target.CrosshairRiskAcknowledged = CrosshairRiskAcknowledged;
        target.CrosshairStyle = CrosshairStyle;
        target.CrosshairColorHex = CrosshairColorHex;
        target.CrosshairDisplayId = CrosshairDisplayId;
        target.CrosshairSize = CrosshairSize;
        target.CrosshairThickness = CrosshairThickness;
        // The enabled flag is written only together with its prerequisites, the same condition as
        // CanEnableCrosshair.
        target.CrosshairEnabled =
            CrosshairEnabled
            && CrosshairRiskAcknowledged
            && CrosshairDisplayId.Length > 0;
    }

    public bool IsMetricVisible(MetricDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return IsMetricVisible(descriptor.Id, descriptor.DefaultVisible);
    }

    public bool IsMetricVisible(string metricId, bool defaultVisible)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(metricId);
        // An explicit show wins. With defaultVisible false, an id is visible only when it is in
        // the shown set. With defaultVisible true, it is visible unless it is in the hidden set.
        return _shownMetrics.Contains(metricId)
            || (defaultVisible && !_hiddenMetrics.Contains(metricId));
    }

    public void SetMetricVisible(MetricDescriptor descriptor, bool visible)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        SetMetricVisible(descriptor.Id, descriptor.DefaultVisible, visible);
    }

    public void SetMetricVisible(string metricId, bool defaultVisible, bool visible)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(metricId);

        // Clears any previous override first, then records one only when the choice differs from
        // the default. Example: with a visible default, hiding adds the id to hidden. Showing it
        // again removes it and adds nothing, which still counts as a change.
        var changed = _hiddenMetrics.Remove(metricId);
        changed |= _shownMetrics.Remove(metricId);
        if (visible != defaultVisible)
        {
            changed |= (visible ? _shownMetrics : _hiddenMetrics).Add(metricId);
        }
        // Nothing was removed or added, so the sets already express this choice and no event
        // fires.
        if (!changed)
        {
            return;
        }

        OnPropertyChanged(nameof(HiddenMetrics));
        OnPropertyChanged(nameof(ShownMetrics));
        MetricVisibilityChanged?.Invoke(
            this,
            new MetricVisibilityChangedEventArgs(metricId));
    }

    public bool TryGetDeviceColor(string groupId, out string colorHex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        // When the lookup fails, colorHex is null despite the non-null type, so callers must check
        // the return value first.
        return _deviceColors.TryGetValue(groupId, out colorHex!);
    }

    public void SetDeviceColor(string groupId, string colorHex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        if (!DeviceColorValue.TryCanonicalize(colorHex, out var canonical))
        {
            throw new ArgumentException(
                "Device colours must use #RRGGBB format.",
                nameof(colorHex));
        }
        SetCanonicalDeviceColor(groupId, canonical);
    }

    public bool TrySetDeviceColor(string groupId, string colorHex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        if (!DeviceColorValue.TryCanonicalize(colorHex, out var canonical))
        {
            return false;
        }
        SetCanonicalDeviceColor(groupId, canonical);
        return true;
    }

    public bool ResetDeviceColor(string groupId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        // Returns false and raises nothing when the group had no stored colour.
        if (!_deviceColors.Remove(groupId))
        {
            return false;
        }

        OnPropertyChanged(nameof(DeviceColors));
        DeviceColorChanged?.Invoke(this, new DeviceColorChangedEventArgs(groupId));
        return true;
    }

    public bool TryGetDeviceDisplayName(string groupId, out string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        return _deviceDisplayNames.TryGetValue(groupId, out displayName!);
    }

    public void SetDeviceDisplayName(string groupId, string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        // Only the sanitized output is stored. Rejected input throws and leaves existing names
        // untouched.
        if (!DeviceDisplayNameValue.TrySanitize(displayName, out var sanitized))
        {
            throw new ArgumentException(
                "Device names must be 1-64 characters with no control characters.",
                nameof(displayName));
        }
        SetSanitizedDeviceDisplayName(groupId, sanitized);
    }

    public bool TrySetDeviceDisplayName(string groupId, string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        if (!DeviceDisplayNameValue.TrySanitize(displayName, out var sanitized))
        {
            return false;
        }
        SetSanitizedDeviceDisplayName(groupId, sanitized);
        return true;
    }

    public bool ResetDeviceDisplayName(string groupId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        // Returns false and raises nothing when the group had no stored name.
        if (!_deviceDisplayNames.Remove(groupId))
        {
            return false;
        }

        OnPropertyChanged(nameof(DeviceDisplayNames));
        DeviceDisplayNameChanged?.Invoke(this, new DeviceDisplayNameChangedEventArgs(groupId));
        return true;
    }

    /// <summary>
    /// Clears per-reading visibility and device colour and name choices.
    /// Appearance and general layout fields deliberately remain unchanged.
    /// </summary>
    public void ResetReadingsToDefaults()
    {
        // Each Replace call compares against the current contents, so resetting already-empty
        // collections raises no events.
        ReplaceMetricChoices([], []);
        ReplaceDeviceColors([]);
        ReplaceDeviceDisplayNames([]);
    }

    internal bool ContentEquals(EditableSettings other)
    {
        // Collections are compared as sets or by key and value, so their order does not matter.
        // The argument is used without a null check.
        return OverlayVisible == other.OverlayVisible
            && ClickThrough == other.ClickThrough
            && RefreshMs == other.RefreshMs
            && Opacity.Equals(other.Opacity)
            && ScrimOpacity.Equals(other.ScrimOpacity)
            && Scale.Equals(other.Scale)
            && ShowDeviceIcons == other.ShowDeviceIcons
            && MaxColumns == other.MaxColumns
            && CrosshairEnabled == other.CrosshairEnabled
            && CrosshairStyle == other.CrosshairStyle
            && CrosshairColorHex == other.CrosshairColorHex
            && CrosshairDisplayId == other.CrosshairDisplayId
            && CrosshairSize == other.CrosshairSize
            && CrosshairThickness == other.CrosshairThickness
            && CrosshairRiskAcknowledged == other.CrosshairRiskAcknowledged
            && _hiddenMetrics.SetEquals(other._hiddenMetrics)
            && _shownMetrics.SetEquals(other._shownMetrics)
            && DictionariesEqual(_deviceColors, other._deviceColors)
            && DictionariesEqual(_deviceDisplayNames, other._deviceDisplayNames);
    }

    private void CopyFromConfig(AppConfig source)
    {
        OverlayVisible = source.OverlayVisible;
        ClickThrough = source.ClickThrough;
        RefreshMs = source.RefreshMs;
        Opacity = source.Opacity;
        ScrimOpacity = source.ScrimOpacity;
        Scale = source.Scale;
        ShowDeviceIcons = source.ShowDeviceIcons;
        MaxColumns = source.MaxColumns;
        // Acknowledgement precedes the dependent enabled flag.
        CrosshairRiskAcknowledged = source.CrosshairRiskAcknowledged;
        // A missing or corrupt persisted colour is normalized on its own while
        // the acknowledgement and monitor choice remain.
        CrosshairStyle = source.CrosshairStyle;
        CrosshairColorHex = CrosshairSettingsValue.NormalizeColor(source.CrosshairColorHex);
        CrosshairDisplayId = source.CrosshairDisplayId;
        CrosshairSize = source.CrosshairSize;
        CrosshairThickness = source.CrosshairThickness;
        CrosshairEnabled = source.CrosshairEnabled;
        // Null lists or dictionaries from the config are treated as empty, which clears any
        // existing choices.
        ReplaceMetricChoices(
            source.HiddenMetrics ?? [],
            source.ShownMetrics ?? []);
        ReplaceDeviceColors(source.DeviceColors ?? new Dictionary<string, string>(StringComparer.Ordinal));
        ReplaceDeviceDisplayNames(source.DeviceDisplayNames ?? new Dictionary<string, string>(StringComparer.Ordinal));
    }

    private void ReplaceMetricChoices(
        IEnumerable<string> hiddenMetrics,
        IEnumerable<string> shownMetrics)
    {
        // Blank ids are dropped and duplicates collapse. Ordinal comparison keeps ids that differ
        // only in case distinct.
        var hidden = ValidIds(hiddenMetrics).ToHashSet(StringComparer.Ordinal);
        var shown = ValidIds(shownMetrics).ToHashSet(StringComparer.Ordinal);
        // A reading listed both as hidden and as shown counts as shown.
        hidden.ExceptWith(shown);

        // Only an actual difference replaces the sets and raises the property notifications and
        // the null-id event.
        if (_hiddenMetrics.SetEquals(hidden) && _shownMetrics.SetEquals(shown))
        {
            return;
        }

        _hiddenMetrics.Clear();
        _hiddenMetrics.UnionWith(hidden);
        _shownMetrics.Clear();
        _shownMetrics.UnionWith(shown);
        OnPropertyChanged(nameof(HiddenMetrics));
        OnPropertyChanged(nameof(ShownMetrics));
        MetricVisibilityChanged?.Invoke(
            this,
            new MetricVisibilityChangedEventArgs(null));
    }

    private static IEnumerable<string> ValidIds(IEnumerable<string> ids)
    {
        return ids.Where(id => !string.IsNullOrWhiteSpace(id));
    }

    private void SetCanonicalDeviceColor(string groupId, string canonical)
    {
        // An equal existing value returns early, so repeated writes of the same colour raise no
        // events.
        if (_deviceColors.TryGetValue(groupId, out var existing)
            && existing == canonical)
        {
            return;
        }

        _deviceColors[groupId] = canonical;
        OnPropertyChanged(nameof(DeviceColors));
        DeviceColorChanged?.Invoke(this, new DeviceColorChangedEventArgs(groupId));
    }

    private void ReplaceDeviceColors(IEnumerable<KeyValuePair<string, string>> colors)
    {
        var validated = new Dictionary<string, string>(StringComparer.Ordinal);
        // Entries with blank group ids, or with colours that cannot be canonicalized, are skipped
        // rather than failing the whole load.
        foreach (var (groupId, colorHex) in colors)
        {
            if (!string.IsNullOrWhiteSpace(groupId)
                && DeviceColorValue.TryCanonicalize(colorHex, out var canonical))
            {
                // A later entry for the same device replaces an earlier one.
                validated[groupId] = canonical;
            }
        }

        // The contents are swapped only when they differ, so reloading identical settings raises
        // nothing.
        if (DictionariesEqual(_deviceColors, validated))
        {
            return;
        }

        // Cleared and refilled in place, because the readonly field must keep the same instance.
        _deviceColors.Clear();
        foreach (var (groupId, colorHex) in validated)
        {
            _deviceColors.Add(groupId, colorHex);
        }
        OnPropertyChanged(nameof(DeviceColors));
        DeviceColorChanged?.Invoke(this, new DeviceColorChangedEventArgs(null));
    }

    private void SetSanitizedDeviceDisplayName(string groupId, string sanitized)
    {
        if (_deviceDisplayNames.TryGetValue(groupId, out var existing)
            && existing == sanitized)
        {
            return;
        }

        _deviceDisplayNames[groupId] = sanitized;
        OnPropertyChanged(nameof(DeviceDisplayNames));
        DeviceDisplayNameChanged?.Invoke(this, new DeviceDisplayNameChangedEventArgs(groupId));
    }

    private void ReplaceDeviceDisplayNames(IEnumerable<KeyValuePair<string, string>> displayNames)
    {
        var validated = new Dictionary<string, string>(StringComparer.Ordinal);
        // Same filtering as ReplaceDeviceColors: blank ids and names that fail sanitizing are
        // skipped, and a later duplicate replaces an earlier one.
        foreach (var (groupId, displayName) in displayNames)
        {
            if (!string.IsNullOrWhiteSpace(groupId)
                && DeviceDisplayNameValue.TrySanitize(displayName, out var sanitized))
            {
                validated[groupId] = sanitized;
            }
        }

        if (DictionariesEqual(_deviceDisplayNames, validated))
        {
            return;
        }

        _deviceDisplayNames.Clear();
        foreach (var (groupId, displayName) in validated)
        {
            _deviceDisplayNames.Add(groupId, displayName);
        }
        OnPropertyChanged(nameof(DeviceDisplayNames));
        DeviceDisplayNameChanged?.Invoke(this, new DeviceDisplayNameChangedEventArgs(null));
    }

    private static bool DictionariesEqual(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right)
    {
        // Equal counts plus every left pair found in right with the same value means equal
        // content. Lookups use right's comparer, which is ordinal for every dictionary this class
        // passes in.
        return left.Count == right.Count
            && left.All(pair => right.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    private static string[] Ordered(HashSet<string> ids)
    {
        // Ordinal ordering gives the same sequence for the same set, whatever the culture or
        // insertion order.
        return ids.OrderBy(id => id, StringComparer.Ordinal).ToArray();
    }

    private static Dictionary<string, string> OrderedColors(
        IReadOnlyDictionary<string, string> colors)
    {
        return OrderedValues(colors);
    }

    private static Dictionary<string, string> OrderedValues(
        IReadOnlyDictionary<string, string> values)
    {
        // Builds a new dictionary with an ordinal comparer from the pairs sorted by key, so
        // callers never receive the internal instance.
        return values
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
    }
}

public sealed class MetricVisibilityChangedEventArgs : EventArgs
{
    public MetricVisibilityChangedEventArgs(string? metricId)
    {
        MetricId = metricId;
    }

    /// <summary>
    /// Null when the hidden and shown lists were replaced as a whole.
    /// </summary>
    public string? MetricId { get; }
}

public sealed class DeviceColorChangedEventArgs : EventArgs
{
    public DeviceColorChangedEventArgs(string? groupId)
    {
        GroupId = groupId;
    }

    /// <summary>
    /// Null when all device colours were replaced at once.
    /// </summary>
    public string? GroupId { get; }
}

public sealed class DeviceDisplayNameChangedEventArgs : EventArgs
{
    public DeviceDisplayNameChangedEventArgs(string? groupId)
    {
        GroupId = groupId;
    }

    /// <summary>
    /// Null when all device display names were replaced at once.
    /// </summary>
    public string? GroupId { get; }
}
