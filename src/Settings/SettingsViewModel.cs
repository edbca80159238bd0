/*
 * Stages settings edits in a draft owned by a SettingsTransaction and keeps bindable collections
 * of device cards, readings, computer-spec groups and gaming displays in step with incoming
 * sensor, hardware and display data. Each Reconcile method rebuilds its collection from fresh
 * input but reuses existing child view models by key, so bindings, selections and expansion state
 * survive refreshes. Edits flow both ways: child callbacks and public setters write into Draft,
 * and Draft events push the result back into the children. The _isReconcilingGamingDisplays flag
 * breaks the loop between SelectedGamingDisplay and Draft.CrosshairDisplayId. Preview, commit and
 * cancel are delegated to the transaction.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using DesktopGauge.Configuration;
using DesktopGauge.Design;
using DesktopGauge.Sensors;
using DesktopGauge.Timers;

namespace DesktopGauge.Settings;

/// <summary>Sensor-agnostic shown/hidden draft that tracks descriptors as they arrive.</summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Owns the draft and its dirty tracking; every edit made here goes through its Draft.
    /// </summary>
    private readonly SettingsTransaction _transaction;
    /// <summary>
    /// Latest descriptor for every id ever received; entries are never removed, so visibility calls
    /// and selection-group peer hiding still see metrics missing from the current batch.
    /// </summary>
    private readonly Dictionary<string, MetricDescriptor> _descriptorHistory = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the readings of the latest descriptor batch; rebuilt on each ReconcileDescriptors.
    /// </summary>
    private readonly Dictionary<string, ReadingSelectionViewModel> _readingsById = new(StringComparer.Ordinal);
    /// <summary>
    /// Mirrors Devices, keyed by GroupId, for lookups from draft events.
    /// </summary>
    private readonly Dictionary<string, DeviceSelectionViewModel> _devicesById = new(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive to match the category grouping in ReconcileComputerSpecs, so "Cpu" and
    /// "CPU" reuse one group.
    /// </summary>
    private readonly Dictionary<string, ComputerSpecGroupViewModel> _computerSpecGroupsByCategory = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive to match the duplicate check in ReconcileGamingDisplays.
    /// </summary>
    private readonly Dictionary<string, GamingDisplayOptionViewModel> _gamingDisplaysById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ensures the first device card is auto-expanded once, on the first non-empty reconcile, and
    /// never again.
    /// </summary>
    private bool _initialExpansionApplied;
    /// <summary>
    /// Set while code rather than the user assigns SelectedGamingDisplay, so the setter does not
    /// write back into the draft.
    /// </summary>
    private bool _isReconcilingGamingDisplays;
    private GamingDisplayOptionViewModel _selectedGamingDisplay;
    /// <summary>
    /// Starts true so the UI reports detection in progress until the first ReconcileComputerSpecs.
    /// </summary>
    private bool _isComputerSpecsDetecting = true;

    /// <summary>Device cards in group rank order, one per hardware group.</summary>
    public ObservableCollection<DeviceSelectionViewModel> Devices { get; } = [];

    /// <summary>Hardware inventory grouped by category in category rank order.</summary>
    public ObservableCollection<ComputerSpecGroupViewModel> ComputerSpecGroups { get; } = [];

    /// <summary>Displays that staged gaming crosshair visibility can target.</summary>
    public ObservableCollection<GamingDisplayOptionViewModel> GamingDisplays { get; } = [];

    /// <summary>Available staged gaming crosshair graphics in displayed order.</summary>
    public IReadOnlyList<CrosshairStyle> CrosshairStyles { get; } = [CrosshairStyle.Dot, CrosshairStyle.Cross];

    /// <summary>Creates a settings model over an isolated draft transaction.</summary>
    /// <param name="powerTimer">Optional shared local timer; a new one is created when omitted.</param>
    public SettingsViewModel(
        AppConfig config,
        IEnumerable<MetricDescriptor> descriptors,
        PowerTimerService? powerTimer = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(descriptors);
        // A shared timer is used as given; otherwise this instance gets its own.
        PowerTimer = powerTimer ?? new PowerTimerService();
        _transaction = new SettingsTransaction(config);
        // Handlers are attached before the first reconcile so draft changes made while normalizing
        // selections are already observed.
        _transaction.PropertyChanged += OnTransactionPropertyChanged;
        Draft.MetricVisibilityChanged += OnMetricVisibilityChanged;
        Draft.DeviceColorChanged += OnDeviceColorChanged;
        Draft.DeviceDisplayNameChanged += OnDeviceDisplayNameChanged;
        Draft.PropertyChanged += OnDraftPropertyChanged;
        Devices.CollectionChanged += OnDevicesCollectionChanged;
        ComputerSpecGroups.CollectionChanged += OnComputerSpecGroupsCollectionChanged;
        GamingDisplays.CollectionChanged += OnGamingDisplaysCollectionChanged;
        // Builds the initial readings and device cards; also normalizes exclusive selection groups
        // in the draft.
        ReconcileDescriptors(descriptors);
    }

    /// <summary>Editable draft for controls.</summary>
    public EditableSettings Draft => _transaction.Draft;

    /// <summary>True when at least one device card exists.</summary>
    public bool HasDevices => Devices.Count > 0;

    /// <summary>The local timer shown by the settings.</summary>
    public PowerTimerService PowerTimer { get; }

    /// <summary>True when at least one eligible display can be selected.</summary>
    public bool HasGamingDisplays => GamingDisplays.Count > 0;

    /// <summary>Nullable display selection preserved across descriptors and display reconciliation.</summary>
    public GamingDisplayOptionViewModel? SelectedGamingDisplay
    {
        get => _selectedGamingDisplay;
        set
        {
            // Options not in the current list are ignored without notification; null is allowed
            // and clears the selection.
            if (value is not null && !GamingDisplays.Contains(value))
            {
                return;
            }

            // SetProperty returns false when the value is unchanged, and then nothing else is
            // raised or written.
            if (!SetProperty(ref _selectedGamingDisplay, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HasSelectedGamingDisplay));
            // Only outside assignments reach the draft; clearing stores an empty id, which the
            // next ReconcileGamingDisplays treats as no choice and replaces with the primary or
            // first display.
            if (!_isReconcilingGamingDisplays)
            {
                Draft.CrosshairDisplayId = value?.StableId ?? string.Empty;
            }
        }
    }
    /// <summary>True when a display is currently chosen.</summary>
    public bool HasSelectedGamingDisplay => SelectedGamingDisplay is not null;

    /// <summary>True until a computer-spec inventory has been reconciled.</summary>
    public bool IsComputerSpecsDetecting
    {
        get => _isComputerSpecsDetecting;
        // Only BeginComputerSpecsDetection sets this true and only ReconcileComputerSpecs sets it
        // false.
        private set => SetProperty(ref _isComputerSpecsDetecting, value);
    }

    /// <summary>True when the draft intentionally differs from the runtime baseline.</summary>
    public bool IsDirty => _transaction.IsDirty;

    /// <summary>Applies the preview draft to a separate storage object without persisting it.</summary>
    public void PreviewTo(AppConfig target) => _transaction.PreviewTo(target);

    /// <summary>Applies a defensive snapshot of the draft to a separate storage object.</summary>
    public void ApplyTo(AppConfig target) => _transaction.CommitTo(target);

    /// <summary>Reverts the draft to the runtime baseline.</summary>
    public void CancelTo(AppConfig target) => _transaction.CancelTo(target);

    /// <summary>Restores sensor-present readings to their accepted descriptor defaults.</summary>
    public void ResetReadingsToDefaults() => Draft.ResetReadingsToDefaults();

    /// <summary>Finds one reading by stable metric identifier.</summary>
    public bool TryGetReading(string metricId, out ReadingSelectionViewModel? reading)
    {
        // Throws on a blank id; finds only readings from the latest descriptor batch.
        ArgumentException.ThrowIfNullOrWhiteSpace(metricId);
        return _readingsById.TryGetValue(metricId, out reading);
    }

    /// <summary>Finds one device by stable group identifier.</summary>
    public bool TryGetDevice(string groupId, out DeviceSelectionViewModel? device)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);
        return _devicesById.TryGetValue(groupId, out device);
    }

    /// <summary>Applies explicit visibility directly from accepted available-descriptor memory.</summary>
    public bool SetMetricVisibility(string metricId, bool visible)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(metricId);
        // Any descriptor ever seen qualifies, even if absent now; a never-seen id returns false
        // and leaves the draft untouched.
        if (!_descriptorHistory.TryGetValue(metricId, out var descriptor))
        {
            return false;
        }

        ApplyMetricVisibility(descriptor, visible);
        return true;
    }

    /// <summary>Stages unavailable visibility for a later availability.</summary>
    public void SetPendingMetricVisibility(string metricId, bool defaultVisible, bool visible)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(metricId);
        // Once the descriptor is known, the defaultVisible argument is ignored and selection-group
        // exclusion applies.
        if (_descriptorHistory.TryGetValue(metricId, out var descriptor))
        {
            ApplyMetricVisibility(descriptor, visible);
            return;
        }

        // Unknown metrics are stored by id with the caller's default; no peers can be hidden
        // because the selection group is not yet known.
        Draft.SetMetricVisible(metricId, defaultVisible, visible);
    }

    /// <summary>Replaces descriptor defaults/availability while retaining selections, colors, reset metadata, and arrival order.</summary>
    public void ReconcileDescriptors(IEnumerable<MetricDescriptor> descriptors)
    {
        ArgumentNullException.ThrowIfNull(descriptors);
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        // Drops nulls and later duplicates by id, keeping the first; for example [A, null, A', B]
        // becomes [A, B]. ToArray runs the stateful filter exactly once.
        var incoming = descriptors.Where(descriptor => descriptor is not null && seenIds.Add(descriptor.Id)).ToArray();
        foreach (var descriptor in incoming)
        {
            // History is updated first so normalization and peer hiding see the newest descriptor
            // values.
            _descriptorHistory[descriptor.Id] = descriptor;
        }

        // Runs before readings are built so each reading starts from the already exclusive draft
        // state.
        NormalizeExclusiveSelections(incoming);

        var nextReadings = new Dictionary<string, ReadingSelectionViewModel>(StringComparer.Ordinal);
        foreach (var descriptor in incoming)
        {
            // Existing readings are reused to keep binding identity; readings missing from the
            // batch are dropped below.
            if (!_readingsById.TryGetValue(descriptor.Id, out var reading))
            {
                reading = new ReadingSelectionViewModel(descriptor, Draft.IsMetricVisible(descriptor), OnReadingSelectionChanged);
            }
            else
            {
                reading.Synchronize(descriptor, Draft.IsMetricVisible(descriptor));
            }

            nextReadings.Add(descriptor.Id, reading);
        }

        _readingsById.Clear();
        foreach (var (id, reading) in nextReadings)
        {
            _readingsById.Add(id, reading);
        }

        // Orders devices by GroupRank, then ordinal id; for example "storage1", "cpu", "/gpu/0"
        // become cpu (0), /gpu/0 (2), storage1 (6).
        var incomingGroupIds = incoming
            .Select(descriptor => descriptor.GroupId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(GroupRank)
            .ThenBy(groupId => groupId, StringComparer.Ordinal)
            .ToArray();

        var nextDevices = new List<DeviceSelectionViewModel>(incomingGroupIds.Length);
        foreach (var groupId in incomingGroupIds)
        {
            // Readings of one device in arrival order; never empty because groupId came from these
            // descriptors.
            var deviceReadings = incoming
                .Where(descriptor => descriptor.GroupId == groupId)
                .ToArray();
            // The first descriptor of the group supplies the card's label.
            var first = deviceReadings[0];
            var glyph = DeviceGlyphs.For(groupId);
            var accent = Theme.AccentFor(groupId);
            // The default color comes from the theme accent; the draft override is read next, and
            // the lookup results are ignored, so the out values are passed on as they are.
            var defaultColor = DeviceColorValue.FromRgb(accent.R, accent.G, accent.B);
            _ = Draft.TryGetDeviceColor(groupId, out var selectedColor);
            _ = Draft.TryGetDeviceDisplayName(groupId, out var displayName);
            if (!_devicesById.TryGetValue(groupId, out var device))
            {
                device = new DeviceSelectionViewModel(
                    groupId,
                    first.GroupLabel,
                    glyph,
                    defaultColor,
                    selectedColor,
                    OnDeviceColorSelected,
                    displayName,
                    OnDeviceDisplayNameSelected);
            }
            else
            {
                device.UpdatePresentation(first.GroupLabel, glyph);
                device.SynchronizeColor(defaultColor, selectedColor);
                device.SynchronizeDisplayName(displayName);
            }

            // The indexer cannot miss because every incoming id was just added to _readingsById.
            device.ReplaceReadings(deviceReadings.Select(descriptor => _readingsById[descriptor.Id]));
            nextDevices.Add(device);
        }

        _devicesById.Clear();
        // Clearing and refilling raises CollectionChanged, which also refreshes HasDevices through
        // OnDevicesCollectionChanged.
        Devices.Clear();
        foreach (var device in nextDevices)
        {
            _devicesById.Add(device.GroupId, device);
            Devices.Add(device);
        }

        // Expands only on the first non-empty batch, so later reconciles do not reopen cards the
        // user collapsed.
        if (!_initialExpansionApplied && Devices.Count > 0)
        {
            Devices[0].IsExpanded = true;
            _initialExpansionApplied = true;
        }

        OnPropertyChanged(nameof(HasDevices));
    }

    /// <summary>Marks computer specs as detecting again while keeping already-settled rows.</summary>
    public void BeginComputerSpecsDetection() => IsComputerSpecsDetecting = true;

    /// <summary>Replaces the selectable displays, reusing existing options and keeping the staged selection.</summary>
    internal void ReconcileGamingDisplays(IEnumerable<DisplaySpec> displays)
    {
        ArgumentNullException.ThrowIfNull(displays);

        // Display ids are compared case-insensitively, so ids differing only in case count as one
        // display.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nextOptions = new List<GamingDisplayOptionViewModel>();
        // Counts every non-null display, skipped duplicates included, so the ordinal reflects
        // input position and keeps fallback ids distinct.
        var ordinal = 0;
        foreach (var display in displays.Where(display => display is not null))
        {
            var stableId = StableDisplayId(display, ordinal);
            // A duplicate id keeps the first display and still advances the ordinal.
            if (!seenIds.Add(stableId))
            {
                ordinal++;
                continue;
            }

            // Existing options are reused by id and updated with the new display data and
            // position.
            if (!_gamingDisplaysById.TryGetValue(stableId, out var option))
            {
                option = new GamingDisplayOptionViewModel(stableId, display, ordinal);
            }
            else
            {
                option.Synchronize(display, ordinal);
            }

            nextOptions.Add(option);
            ordinal++;
        }

        // Keeps the draft's stored id when it matches an option; if it matches none, the selection
        // becomes null but the draft id is kept, so the display is reselected when it returns.
        var selectedId = Draft.CrosshairDisplayId;
        var nextSelection = nextOptions.FirstOrDefault(option =>
            string.Equals(option.StableId, selectedId, StringComparison.OrdinalIgnoreCase));
        // With no stored id, the primary display, or else the first, is chosen and written to the
        // draft.
        if (selectedId.Length == 0 && nextOptions.Count > 0)
        {
            nextSelection = nextOptions.FirstOrDefault(option => option.IsPrimary) ?? nextOptions[0];
            Draft.CrosshairDisplayId = nextSelection.StableId;
        }

        // Suppresses the setter's write-back so a null selection for a missing display does not
        // erase the stored draft id.
        _isReconcilingGamingDisplays = true;
        try
        {
            _gamingDisplaysById.Clear();
            GamingDisplays.Clear();
            foreach (var option in nextOptions)
            {
                _gamingDisplaysById.Add(option.StableId, option);
                GamingDisplays.Add(option);
            }

            // Assigned after the refill because the setter rejects options not in GamingDisplays.
            SelectedGamingDisplay = nextSelection;
        }
        finally
        {
            _isReconcilingGamingDisplays = false;
        }

        OnPropertyChanged(nameof(HasGamingDisplays));
        OnPropertyChanged(nameof(HasSelectedGamingDisplay));
    }

    /// <summary>
    /// Rebuilds the hardware inventory groups, dropping null items and items with a blank category
    /// or label, and ends the detecting state.
    /// </summary>
    public void ReconcileComputerSpecs(IEnumerable<ComputerSpecItem> specs)
    {
        ArgumentNullException.ThrowIfNull(specs);
        // Groups by trimmed category case-insensitively; "cpu " and "CPU" form one group whose key
        // is the first item's trimmed text. Groups are sorted by rank, then by name.
        var categories = specs
            .Where(spec => spec is not null && !string.IsNullOrWhiteSpace(spec.Category) && !string.IsNullOrWhiteSpace(spec.Label))
            .GroupBy(spec => spec.Category.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => ComputerSpecCategoryRank(group.Key))
            .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var nextGroups = new List<ComputerSpecGroupViewModel>(categories.Length);
        foreach (var category in categories)
        {
            var key = category.Key;
            // Removes exact duplicate labels, keeping the first, then sorts case-insensitively
            // with an ordinal tie-break; for example "b", "B", "a" become "a", "B", "b".
            var items = category
                .DistinctBy(spec => spec.Label, StringComparer.Ordinal)
                .OrderBy(spec => spec.Label, StringComparer.OrdinalIgnoreCase)
                .ThenBy(spec => spec.Label, StringComparer.Ordinal)
                .ToArray();
            // Groups are reused by case-insensitive key and reconciled with the current key text
            // and items.
            if (!_computerSpecGroupsByCategory.TryGetValue(key, out var group))
            {
                group = new ComputerSpecGroupViewModel(key);
            }

            group.Reconcile(key, items);
            nextGroups.Add(group);
        }

        _computerSpecGroupsByCategory.Clear();
        ComputerSpecGroups.Clear();
        foreach (var group in nextGroups)
        {
            _computerSpecGroupsByCategory.Add(group.Category, group);
            ComputerSpecGroups.Add(group);
        }

        // Cleared even when no items survive, so empty input shows as no specs rather than still
        // detecting.
        IsComputerSpecsDetecting = false;
        OnPropertyChanged(nameof(HasComputerSpecs));
    }

    public bool HasComputerSpecs => ComputerSpecGroups.Count > 0;

    /// <summary>
    /// Reading toggles from the UI follow the same selection-group rule as the public setters.
    /// </summary>
    private void OnReadingSelectionChanged(ReadingSelectionViewModel reading, bool visible) =>
        ApplyMetricVisibility(reading.Descriptor, visible);

    private void ApplyMetricVisibility(MetricDescriptor descriptor, bool visible)
    {
        // Showing one member of a named selection group hides its peers on the same device.
        if (visible && !string.IsNullOrWhiteSpace(descriptor.SelectionGroup))
        {
            // Peers come from the full history, so same-device members of the group are hidden
            // even if they are not in the current batch; for example showing B in a group holding
            // A and B hides A, then shows B.
            var peers = _descriptorHistory.Values.Where(peer =>
                peer.Id != descriptor.Id
                && peer.GroupId == descriptor.GroupId
                && peer.SelectionGroup == descriptor.SelectionGroup);
            foreach (var peer in peers)
            {
                Draft.SetMetricVisible(peer, visible: false);
            }
        }

        // Hiding never touches peers; only showing enforces exclusivity.
        Draft.SetMetricVisible(descriptor, visible);
    }

    private void NormalizeExclusiveSelections(IReadOnlyList<MetricDescriptor> descriptors)
    {
        // Groups by device and selection group together, so the same group name on two devices is
        // handled separately.
        var groups = descriptors.Where(descriptor => !string.IsNullOrWhiteSpace(descriptor.SelectionGroup))
            .GroupBy(descriptor => (descriptor.GroupId, descriptor.SelectionGroup));
        foreach (var group in groups)
        {
            var shown = group.Where(Draft.IsMetricVisible).ToArray();
            // Groups with one or no shown member already satisfy exclusivity.
            if (shown.Length < 2)
            {
                continue;
            }

            // Prefers an id in ShownMetrics, then a default-visible one; ties keep the earliest in
            // arrival order because the ordering is stable. For example, if A is default-visible
            // and B is in ShownMetrics, B stays and A is hidden.
            var preferred = shown
                .OrderByDescending(descriptor => Draft.ShownMetrics.Contains(descriptor.Id))
                .ThenByDescending(descriptor => descriptor.DefaultVisible)
                .First();
            foreach (var descriptor in shown.Where(candidate => candidate.Id != preferred.Id))
            {
                Draft.SetMetricVisible(descriptor, visible: false);
            }
        }
    }

    private void OnDeviceColorSelected(DeviceSelectionViewModel device, string? colorHex)
    {
        // A null color from the card means revert to the default accent.
        if (colorHex is null)
        {
            Draft.ResetDeviceColor(device.GroupId);
            return;
        }

        Draft.SetDeviceColor(device.GroupId, colorHex);
    }

    private void OnDeviceDisplayNameSelected(DeviceSelectionViewModel device, string? displayName)
    {
        // A null name from the card means revert to the default label.
        if (displayName is null)
        {
            Draft.ResetDeviceDisplayName(device.GroupId);
            return;
        }

        Draft.SetDeviceDisplayName(device.GroupId, displayName);
    }

    private void OnMetricVisibilityChanged(object? sender, MetricVisibilityChangedEventArgs e)
    {
        // A specific metric updates only its reading and that device's selection summary; a null
        // id resynchronizes every reading and device.
        if (e.MetricId is not null)
        {
            if (_readingsById.TryGetValue(e.MetricId, out var reading))
            {
                reading.Synchronize(reading.Descriptor, Draft.IsMetricVisible(reading.Descriptor));
                NotifyDeviceSelection(reading.GroupId);
            }

            return;
        }

        foreach (var reading in _readingsById.Values)
        {
            reading.Synchronize(reading.Descriptor, Draft.IsMetricVisible(reading.Descriptor));
        }

        foreach (var device in Devices)
        {
            device.NotifySelectionChanged();
        }
    }

    private void NotifyDeviceSelection(string groupId)
    {
        if (_devicesById.TryGetValue(groupId, out var device))
        {
            device.NotifySelectionChanged();
        }
    }

    private void OnDeviceColorChanged(object? sender, DeviceColorChangedEventArgs e)
    {
        // A null group id resynchronizes every device card.
        if (e.GroupId is not null)
        {
            SynchronizeDeviceColor(e.GroupId);
            return;
        }

        foreach (var device in Devices)
        {
            SynchronizeDeviceColor(device.GroupId);
        }
    }

    private void SynchronizeDeviceColor(string groupId)
    {
        if (!_devicesById.TryGetValue(groupId, out var device))
        {
            return;
        }

        _ = Draft.TryGetDeviceColor(groupId, out var colorHex);
        // Keeps the card's own default color and refreshes only the draft override.
        device.SynchronizeColor(device.DefaultColorHex, colorHex);
    }

    private void OnDeviceDisplayNameChanged(object? sender, DeviceDisplayNameChangedEventArgs e)
    {
        if (e.GroupId is not null)
        {
            SynchronizeDeviceDisplayName(e.GroupId);
            return;
        }

        foreach (var device in Devices)
        {
            SynchronizeDeviceDisplayName(device.GroupId);
        }
    }

    private void SynchronizeDeviceDisplayName(string groupId)
    {
        if (!_devicesById.TryGetValue(groupId, out var device))
        {
            return;
        }

        _ = Draft.TryGetDeviceDisplayName(groupId, out var displayName);
        device.SynchronizeDisplayName(displayName);
    }

    private void OnTransactionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Forwards only the transaction's dirty flag as this model's IsDirty.
        if (e.PropertyName == nameof(SettingsTransaction.IsDirty))
        {
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    private void OnDraftPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ignores other properties and changes made during display reconciliation, which sets the
        // selection itself.
        if (e.PropertyName != nameof(EditableSettings.CrosshairDisplayId) || _isReconcilingGamingDisplays)
        {
            return;
        }

        // Keep the live combo synchronized after non-control code assigns the draft property.
        var matching = GamingDisplays.FirstOrDefault(option => string.Equals(
            option.StableId,
            Draft.CrosshairDisplayId,
            StringComparison.OrdinalIgnoreCase));
        // Prevents the setter from writing back; when no option matches, the combo clears but the
        // draft keeps its id.
        _isReconcilingGamingDisplays = true;
        try
        {
            SelectedGamingDisplay = matching;
        }
        finally
        {
            _isReconcilingGamingDisplays = false;
        }
    }

    /// <summary>
    /// Keeps HasDevices current for every add, remove and clear, including those made during
    /// reconciles.
    /// </summary>
    private void OnDevicesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(HasDevices));

    private void OnComputerSpecGroupsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(HasComputerSpecs));

    private void OnGamingDisplaysCollectionChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => OnPropertyChanged(nameof(HasGamingDisplays));

    private static string StableDisplayId(DisplaySpec display, int ordinal)
    {
        // Fallback chain: normalized stable id, then normalized device name, then a composite of
        // geometry, names and ordinal.
        var id = CrosshairSettingsValue.NormalizeDisplayId(display.StableId);
        if (id.Length > 0)
        {
            return id;
        }

        id = CrosshairSettingsValue.NormalizeDisplayId(display.DeviceName);
        if (id.Length > 0)
        {
            return id;
        }

        // Invariant culture keeps the numbers free of locale formatting; for example
        // "display:0:0:1920:1080:Name:Adapter:2". The ordinal keeps two displays with identical
        // fields apart.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"display:{display.Left}:{display.Top}:{display.Width}:{display.Height}:{display.MonitorName}:{display.AdapterName}:{ordinal}");
    }

    /// <summary>
    /// Known groups sort first in the fixed order; GPU and storage match by prefix, and all other
    /// groups share the last rank and fall back to ordinal id order.
    /// </summary>
    private static int GroupRank(string groupId) => groupId switch
    {
        "cpu" => 0,
        "ram" => 1,
        _ when groupId.StartsWith("/gpu", StringComparison.Ordinal) => 2,
        "net" => 3,
        "dimm" => 4,
        "board" => 5,
        _ when groupId.StartsWith("storage", StringComparison.Ordinal) => 6,
        _ => 7,
    };

    /// <summary>
    /// Compares case-insensitively via upper-invariant text; aliases share a rank, and unknown
    /// categories rank last and are ordered by name.
    /// </summary>
    private static int ComputerSpecCategoryRank(string category) => category.ToUpperInvariant() switch
    {
        "SYSTEM" => 0,
        "PROCESSOR" or "CPU" => 1,
        "GPU" or "GRAPHICS" => 2,
        "DISPLAYS" or "MONITORS" => 3,
        "MEMORY" or "RAM" => 4,
        "MOTHERBOARD" or "BOARD" => 5,
        "PSU" or "POWER SUPPLY" => 6,
        "STORAGE" => 7,
        "NETWORK" => 8,
        _ => 9,
    };
}
