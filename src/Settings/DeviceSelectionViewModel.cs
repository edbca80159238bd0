/*
 * Parses #RRGGBB strings into bytes and writes them back in one uppercase form, validates trimmed
 * device names, and keeps one device's custom colour and name overrides on top of its defaults.
 * User edits pass through the Core setters, which raise property changes and then hand the new
 * value, or null for a reset, to the constructor's callbacks. The Synchronize methods apply values
 * confirmed by the store with those callbacks switched off. The device also owns its readings and
 * listens to each one's IsSelected, so the tri-state IsSelected and the summary text follow every
 * toggle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using DesktopGauge.Sensors;

namespace DesktopGauge.Settings;

/// <summary>Parses and formats #RRGGBB colour strings.</summary>
public static class DeviceColorValue
{
    /// <summary>
    /// Succeeds only when TryParseRgb does, so accepted input comes back in FromRgb's uppercase
    /// form: "#00ff7f" becomes "#00FF7F". On failure canonical stays empty.
    /// </summary>
    public static bool TryCanonicalize(string? value, out string canonical)
    {
        canonical = string.Empty;
        if (!TryParseRgb(value, out var red, out var green, out var blue))
            return false;
        canonical = FromRgb(red, green, blue);
        return true;
    }

    public static bool TryParseRgb(string? value, out byte red, out byte green, out byte blue)
    {
        red = 0;
        green = 0;
        blue = 0;
        // Exactly seven characters with a leading '#' are required, so short forms such as "#0F0"
        // and colours with an alpha pair are rejected before any parsing.
        if (value is null || value.Length != 7 || value[0] != '#')
            return false;
        // Each two-character slice is read as hexadecimal in either letter case; one bad pair
        // fails the whole value and leaves every output at zero.
        if (!byte.TryParse(value.AsSpan(1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var r)
            || !byte.TryParse(value.AsSpan(3, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var g)
            || !byte.TryParse(value.AsSpan(5, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var b))
            return false;
        red = r;
        green = g;
        blue = b;
        return true;
    }

    /// <summary>
    /// X2 pads each channel to two uppercase digits, so (0, 255, 16) gives "#00FF10".
    /// </summary>
    public static string FromRgb(byte red, byte green, byte blue) => $"#{red:X2}{green:X2}{blue:X2}";
}

/// <summary>Validates user-facing device names without changing stable hardware/group IDs.</summary>
public static class DeviceDisplayNameValue
{
    public const int MaxLength = 64;

    public static bool TrySanitize(string? value, out string sanitized)
    {
        sanitized = string.Empty;
        if (value is null)
            return false;
        var trimmed = value.Trim();
        // Length is judged after trimming: whitespace-only input becomes length 0 and fails, more
        // than 64 characters fails, and any control character left inside fails the name rather
        // than being removed.
        if (trimmed.Length is 0 or > MaxLength || trimmed.Any(char.IsControl))
            return false;
        sanitized = trimmed;
        return true;
    }
}

/// <summary>
/// User-owned presentation and exposure state for one hardware device.
/// </summary>
public sealed class DeviceSelectionViewModel : ObservableObject
{
    private string _groupLabel;
    private string? _customDisplayName;
    private DeviceGlyph _glyph;
    private string _defaultColorHex;
    private string? _customColorHex;
    /// <summary>
    /// The callbacks receive the device and the new override, or null when it was cleared; they run
    /// only for real changes made while the matching suppress flag is off.
    /// </summary>
    private readonly Action<DeviceSelectionViewModel, string?> _colorChanged;
    private readonly Action<DeviceSelectionViewModel, string?> _displayNameChanged;
    /// <summary>
    /// This flag and _suppressDisplayNameCallback are set only while a Synchronize method runs, so
    /// values coming from the store are not reported back through the callbacks.
    /// </summary>
    private bool _suppressColorCallback;
    private bool _isExpanded;
    private bool _suppressDisplayNameCallback;

    /// <summary>
    /// Invalid colours or names throw here instead of being rejected quietly as the Try methods do;
    /// both the default colour and any custom colour are stored in canonical form.
    /// </summary>
    internal DeviceSelectionViewModel(string groupId, string groupLabel, DeviceGlyph glyph, string defaultColorHex, string? customColorHex, Action<DeviceSelectionViewModel, string?> colorChanged, string? customDisplayName, Action<DeviceSelectionViewModel, string?> displayNameChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        if (!DeviceColorValue.TryCanonicalize(defaultColorHex, out var defaultColor))
            throw new ArgumentException("Default colours must use #RRGGBB format.", nameof(defaultColorHex));
        GroupId = groupId;
        _groupLabel = groupLabel;
        _glyph = glyph;
        _defaultColorHex = defaultColor;
        _colorChanged = colorChanged ?? throw new ArgumentNullException(nameof(colorChanged));
        _displayNameChanged = displayNameChanged ?? throw new ArgumentNullException(nameof(displayNameChanged));
        if (customColorHex is not null)
        {
            if (!DeviceColorValue.TryCanonicalize(customColorHex, out var custom))
                throw new ArgumentException("Custom colours must use #RRGGBB format.", nameof(customColorHex));
            _customColorHex = custom;
        }

        if (customDisplayName is not null)
        {
            if (!DeviceDisplayNameValue.TrySanitize(customDisplayName, out var sanitized))
                throw new ArgumentException("The custom display name is invalid.", nameof(customDisplayName));
            _customDisplayName = sanitized;
        }
        // Any add, remove or clear on Readings re-raises HasReadings, IsSelected and
        // SelectionSummary through this handler.
        Readings.CollectionChanged += OnReadingsCollectionChanged;
    }

    public string GroupId { get; }
    public string GroupLabel => _groupLabel;
    public string DefaultDisplayName => _groupLabel;
    /// <summary>
    /// Falls back to the group label whenever no custom name is stored.
    /// </summary>
    public string DisplayName => _customDisplayName ?? _groupLabel;

    /// <summary>
    /// User-owned friendly name. Null and the group label are stored identically as "no
    /// custom name"; setting the label back clears the override.
    /// </summary>
    public string? CustomDisplayName
    {
        get => _customDisplayName;
        set
        {
            if (value is null)
            {
                SetCustomDisplayNameCore(null);
                return;
            }
            if (!DeviceDisplayNameValue.TrySanitize(value, out var sanitized))
                throw new ArgumentException($"Device names must be 1-{DeviceDisplayNameValue.MaxLength} characters with no control characters.", nameof(value));
            // The comparison is ordinal and made after trimming, so with the label "GPU" the value
            // "  GPU  " clears the override, while "gpu" is kept as a custom name.
            SetCustomDisplayNameCore(sanitized == _groupLabel ? null : sanitized);
        }
    }

    public bool HasCustomDisplayName => _customDisplayName is not null;
    public DeviceGlyph Glyph => _glyph;
    public string DefaultColorHex => _defaultColorHex;
    /// <summary>
    /// Falls back to the default whenever no override is stored, so a changed default shows through
    /// only on devices without a custom colour.
    /// </summary>
    public string CurrentColorHex => _customColorHex ?? _defaultColorHex;

    /// <summary>
    /// User-owned graph colour. Null means this device uses <see cref="DefaultColorHex"/>.
    /// </summary>
    public string? CustomColorHex
    {
        get => _customColorHex;
        set
        {
            if (value is null)
            {
                SetCustomColorCore(null);
                return;
            }
            if (!DeviceColorValue.TryCanonicalize(value, out var canonical))
                throw new ArgumentException("Custom colours must use #RRGGBB format.", nameof(value));
            SetCustomColorCore(canonical);
        }
    }

    public bool HasCustomColor => _customColorHex is not null;
    public ObservableCollection<ReadingSelectionViewModel> Readings { get; } = [];
    public ObservableCollection<ReadingGroupViewModel> ReadingGroups { get; } = [];
    public bool HasReadings => Readings.Count > 0;
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    /// <summary>Summary shown when this device row is collapsed.</summary>
    public string SelectionSummary
    {
        get
        {
            // Counts individual readings, while IsSelected counts each exclusive group once. With
            // one ungrouped reading and a two-reading group each showing one, IsSelected is true
            // but this reads "2 of 3 shown".
            var count = Readings.Count;
            if (count == 0)
                return "No readings";
            var selected = Readings.Count(reading => reading.IsSelected);
            if (selected == 0)
                return "Hidden";
            if (selected == count)
                return count == 1 ? "1 shown" : $"All {count} shown";
            return $"{selected} of {count} shown";
        }
    }

    /// <summary>Toggle all readings for this device, making hidden or mixed state visible.</summary>
    public void ToggleAll() => IsSelected = !(IsSelected ?? false);

    /// <summary>
    /// True when every ungrouped reading and every exclusive selection group has a shown
    /// reading; false when none has; null when mixed. Enabling shows every ungrouped reading
    /// and exactly one reading per exclusive group, keeping the current choice when there is one.
    /// </summary>
    public bool? IsSelected
    {
        get
        {
            // A device without readings reports false, never null.
            if (Readings.Count == 0)
                return false;

            // Each ungrouped reading is one unit, and each exclusive group is one unit however
            // many readings it holds. With two ungrouped readings and one group there are three
            // units; one ungrouped reading plus one group member shown gives 2 of 3, so the result
            // is null.
            var unitCount = 0;
            var selectedUnits = 0;

            foreach (var reading in Readings.Where(reading => string.IsNullOrWhiteSpace(reading.SelectionGroup)))
            {
                unitCount++;
                if (reading.IsSelected)
                    selectedUnits++;
            }

            foreach (var group in ExclusiveGroups())
            {
                unitCount++;
                if (group.Any(reading => reading.IsSelected))
                    selectedUnits++;
            }

            if (selectedUnits == 0)
                return false;
            if (selectedUnits != unitCount)
                return null;
            return true;
        }
        set
        {
            // A null assignment is ignored and raises nothing.
            if (value is not { } deviceEnabled)
                return;

            if (!deviceEnabled)
            {
                // Turning the device off clears every reading, grouped or not, so exclusive groups
                // are left with no choice at all.
                foreach (var reading in Readings)
                    reading.IsSelected = false;
            }
            else
            {
                foreach (var reading in Readings.Where(reading => string.IsNullOrWhiteSpace(reading.SelectionGroup)))
                    reading.IsSelected = true;

                foreach (var group in ExclusiveGroups())
                {
                    var current = group.FirstOrDefault(reading => reading.IsSelected);
                    // The choice goes to the first member already selected, then to the first one
                    // marked DefaultVisible, then to the first in the group; First cannot throw
                    // because GroupBy yields no empty groups.
                    var preferred = current ?? group.FirstOrDefault(reading => reading.DefaultVisible) ?? group.First();
                    // Every other member is cleared before the preferred one is set, leaving
                    // exactly one shown reading per group even if several were selected before.
                    foreach (var reading in group.Where(reading => !ReferenceEquals(reading, preferred)))
                        reading.IsSelected = false;
                    preferred.IsSelected = true;
                }
            }

            // Raised once more after the bulk change, on top of the per-reading notifications that
            // fire during the loops.
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(SelectionSummary));
        }
    }

    /// <summary>Returns false, without changing state, when the string is not #RRGGBB.</summary>
    public bool TrySetCustomColor(string? colorHex)
    {
        // Unlike the CustomColorHex setter, null counts as a failure here instead of clearing the
        // override; ResetToDefault is the way to clear it.
        if (!DeviceColorValue.TryCanonicalize(colorHex, out var canonical))
            return false;
        SetCustomColorCore(canonical);
        return true;
    }

    public void ResetToDefault() => SetCustomColorCore(null);

    /// <summary>Returns false, without changing state, when the string is not a valid name.</summary>
    public bool TrySetCustomDisplayName(string? displayName)
    {
        // As with the CustomDisplayName setter, a name equal to the group label clears the
        // override, but null returns false here instead of clearing it.
        if (!DeviceDisplayNameValue.TrySanitize(displayName, out var sanitized))
            return false;
        SetCustomDisplayNameCore(sanitized == _groupLabel ? null : sanitized);
        return true;
    }

    public void ResetDisplayName() => SetCustomDisplayNameCore(null);

    /// <summary>
    /// Only the label and glyph change. A custom name that now equals the new label stays as an
    /// override, because the label rule is applied only when a name is set.
    /// </summary>
    internal void UpdatePresentation(string groupLabel, DeviceGlyph glyph)
    {
        if (_groupLabel != groupLabel)
        {
            _groupLabel = groupLabel;
            OnPropertyChanged(nameof(GroupLabel));
            OnPropertyChanged(nameof(DefaultDisplayName));
            OnPropertyChanged(nameof(DisplayName));
        }
        if (_glyph != glyph)
        {
            _glyph = glyph;
            OnPropertyChanged(nameof(Glyph));
        }
    }

    /// <summary>Applies store-confirmed name state without raising the change callback.</summary>
    internal void SynchronizeDisplayName(string? customDisplayName)
    {
        string? sanitized = null;
        // The check runs before any state changes, so an invalid name throws with the stored
        // override untouched; null passes through as a cleared override.
        if (customDisplayName is not null && !DeviceDisplayNameValue.TrySanitize(customDisplayName, out sanitized))
            throw new ArgumentException("The custom display name is invalid.", nameof(customDisplayName));
        // try/finally resets the flag even if a PropertyChanged handler throws, so later user
        // edits still reach the callback.
        _suppressDisplayNameCallback = true;
        try
        {
            SetCustomDisplayNameCore(sanitized != null && sanitized == _groupLabel ? null : sanitized);
        }
        finally
        {
            _suppressDisplayNameCallback = false;
        }
    }

    internal void SynchronizeColor(string defaultColorHex, string? customColorHex)
    {
        // Both colours are validated before anything is assigned, so a bad custom colour also
        // leaves the old default in place.
        if (!DeviceColorValue.TryCanonicalize(defaultColorHex, out var defaultColor))
            throw new ArgumentException("Default colours must use #RRGGBB format.", nameof(defaultColorHex));
        string? custom = null;
        if (customColorHex is not null && !DeviceColorValue.TryCanonicalize(customColorHex, out custom))
            throw new ArgumentException("Custom colours must use #RRGGBB format.", nameof(customColorHex));

        _suppressColorCallback = true;
        try
        {
            // A new default raises CurrentColorHex even when an override hides it.
            if (_defaultColorHex != defaultColor)
            {
                _defaultColorHex = defaultColor;
                OnPropertyChanged(nameof(DefaultColorHex));
                OnPropertyChanged(nameof(CurrentColorHex));
            }
            // Runs with the callback suppressed, so a reset to null that the store has confirmed
            // is not sent back to it a second time.
            SetCustomColorCore(custom);
        }
        finally
        {
            _suppressColorCallback = false;
        }
    }

    internal void ReplaceReadings(IEnumerable<ReadingSelectionViewModel> readings)
    {
        // DistinctBy keeps the first reading for each Id, and ToArray reads the whole sequence
        // before Readings is cleared, so a sequence built from the current Readings still yields
        // its items.
        var newReadings = readings.DistinctBy(reading => reading.Id).ToArray();
        // Handlers come off the outgoing readings first, so a reading dropped from this device no
        // longer raises notifications here.
        foreach (var old in Readings)
            old.PropertyChanged -= OnReadingPropertyChanged;
        Readings.Clear();
        foreach (var reading in newReadings)
        {
            Readings.Add(reading);
            reading.PropertyChanged += OnReadingPropertyChanged;
        }
        // ReadingGroupViewModel.Build reads the refilled Readings, so this must come after the
        // loop.
        RebuildReadingGroups();
        OnPropertyChanged(nameof(HasReadings));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    /// <summary>
    /// Re-raises the two aggregate properties without changing any reading.
    /// </summary>
    internal void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    private void RebuildReadingGroups()
    {
        ReadingGroups.Clear();
        foreach (var group in ReadingGroupViewModel.Build(Readings))
            ReadingGroups.Add(group);
    }

    /// <summary>
    /// Expects an already canonical value or null. When SetProperty reports no change it returns
    /// early, so the dependent properties and the callback fire only on a real change.
    /// </summary>
    private void SetCustomColorCore(string? canonicalColor)
    {
        if (!SetProperty(ref _customColorHex, canonicalColor, nameof(CustomColorHex)))
            return;
        OnPropertyChanged(nameof(CurrentColorHex));
        OnPropertyChanged(nameof(HasCustomColor));
        if (!_suppressColorCallback)
            _colorChanged(this, canonicalColor);
    }

    /// <summary>
    /// Follows the same pattern for names; callers pass a sanitized name, or null, after applying
    /// the group-label rule.
    /// </summary>
    private void SetCustomDisplayNameCore(string? sanitizedDisplayName)
    {
        if (!SetProperty(ref _customDisplayName, sanitizedDisplayName, nameof(CustomDisplayName)))
            return;
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(HasCustomDisplayName));
        if (!_suppressDisplayNameCallback)
            _displayNameChanged(this, sanitizedDisplayName);
    }

    private void OnReadingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes affect the aggregate; other reading properties are ignored.
        if (e.PropertyName == nameof(ReadingSelectionViewModel.IsSelected))
        {
            OnPropertyChanged(nameof(IsSelected));
            OnPropertyChanged(nameof(SelectionSummary));
        }
    }

    private void OnReadingsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasReadings));
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    /// <summary>
    /// Blank or whitespace group names count as ungrouped. Names match ordinally, so "Fan" and
    /// "fan" form separate groups, and the grouping is recomputed on each call.
    /// </summary>
    private IEnumerable<IGrouping<string, ReadingSelectionViewModel>> ExclusiveGroups()
        => Readings
            .Where(reading => !string.IsNullOrWhiteSpace(reading.SelectionGroup))
            .GroupBy(reading => reading.SelectionGroup!, StringComparer.Ordinal);
}
