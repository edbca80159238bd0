/*
 * Shows live hardware sensor readings as gauge cells grouped into device rows, in an overlay
 * window fed by a SensorPump. Startup awaits the pump's Ready task, builds the gauges from the
 * descriptor list, restores the saved position and then applies the first snapshot. Later
 * snapshots and descriptor changes are posted onto the dispatcher. Edit mode is toggled by a
 * global hotkey or a mouse chord; it turns off click-through and enables dragging and the settings
 * menu. Settings and position live in the shared AppConfig and are saved through a one-second
 * debounce, flushed at once on key exits, and held back during a settings preview session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DesktopGauge.Configuration;
using DesktopGauge.Controls;
using DesktopGauge.Design;
using DesktopGauge.Interop;
using DesktopGauge.Sensors;
using Microsoft.Win32;

namespace DesktopGauge.Views;

public partial class OverlayWindow : Window
{
    /// <summary>
    /// Binds one visible metric to its cell and the row hosting it, so a snapshot can repaint only
    /// the rows whose cells actually changed.
    /// </summary>
    private sealed record GaugeSlot(MetricDescriptor Descriptor, MetricCell Cell, DeviceRow Row)
    {
        /// <summary>null until the first snapshot — forces the initial tooltip even while unavailable.</summary>
        public bool? LastAvailable { get; set; }
    }

    /// <summary>
    /// Read and mutated in place by every setter here; ConfigStore.Save writes this same instance.
    /// </summary>
    private readonly AppConfig _config;
    private readonly SensorPump _pump;
    /// <summary>
    /// Each SaveSoon restarts this timer, so a burst of changes produces a single save one second
    /// after the last one.
    /// </summary>
    private readonly DispatcherTimer _saveDebounce;
    /// <summary>
    /// One entry per visible metric, cleared and refilled by RebuildGauges; ApplySnapshot and
    /// BuildSummary iterate it in display order.
    /// </summary>
    private readonly List<GaugeSlot> _slots = new();
    /// <summary>
    /// Rows in display order; ShowDeviceIcons updates them in place, and its count decides whether
    /// a new row gets the top device gap.
    /// </summary>
    private readonly List<DeviceRow> _rows = new();
    private SensorSnapshot? _latestSnapshot;
    private Brush _idleBackground = Brushes.Transparent;
    private Brush _editBackground = Brushes.Transparent;
    private GlobalHotKey? _hotKey;
    private MouseChord? _chord;
    /// <summary>
    /// Zero until OnSourceInitialized runs, so native calls made earlier receive IntPtr.Zero.
    /// </summary>
    private IntPtr _hwnd;
    private bool _editMode;
    private bool _dragging;
    /// <summary>
    /// Becomes true once the current press has moved past DragThresholdPx; until then the press
    /// moves nothing.
    /// </summary>
    private bool _dragArmed;
    /// <summary>
    /// Until set, ApplyInputStyles forces click-through and the chord's target delegate reports no
    /// window.
    /// </summary>
    private bool _startupComplete;
    /// <summary>
    /// While true, both SaveSoon and SaveNow return without saving.
    /// </summary>
    private bool _settingsPreviewActive;

    private IReadOnlyList<MetricDescriptor> _descriptors = Array.Empty<MetricDescriptor>();

    /// <summary>Distance the pointer must travel before a press counts as a move; below this it is treated as a click.</summary>
    private const double DragThresholdPx = 3;

    /// <summary>
    /// Press point relative to the window; the window moves with the pointer, so later positions
    /// are compared against this same point.
    /// </summary>
    private Point _dragOrigin;
    /// <summary>
    /// Set around programmatic moves so the LocationChanged handler does not record them as user
    /// positions.
    /// </summary>
    private bool _suppressPositionSave;
    private DispatcherTimer? _restoreRetry;
    // Last good position; NaN meaning unset. Doubles as the work-area rescue target when off screen.
    private double _preferredLeft = double.NaN;
    private double _preferredTop = double.NaN;
    private string _lastSummary = string.Empty;

    /// <summary>
    /// Null until InitialiseAsync receives the startup result from the pump.
    /// </summary>
    public SensorService? Service { get; private set; }
    public SensorSnapshot? LatestSnapshot => _latestSnapshot;

    public event Action? MetricsChanged;
    public event Action<IReadOnlyList<MetricDescriptor>>? HardwareDescriptorsChanged;
    public event Action? SettingsMenuRequested;
    public event Action? ExitRequested;
    public event Action<string>? SummaryChanged;

    /// <summary>
    /// Only wiring happens here; sensor-dependent work waits for Loaded, because the pump's Ready
    /// task may not have completed yet.
    /// </summary>
    public OverlayWindow(AppConfig config, SensorPump pump)
    {
        _config = config;
        _pump = pump;

        InitializeComponent();

        Opacity = _config.Opacity;
        ApplyScrim();
        Root.BorderBrush = Theme.Hairline;
        Root.CornerRadius = new CornerRadius(Theme.PanelCorner);
        EditHint.Foreground = Theme.EditEdge;

        _saveDebounce = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _saveDebounce.Tick += (_, _) =>
        {
            _saveDebounce.Stop();
            ConfigStore.Save(_config);
        };

        // Layout can move the window; persist only real user moves.
        LocationChanged += (_, _) =>
        {
            // IsLoaded excludes moves made before the window has loaded.
            if (!IsLoaded || _suppressPositionSave) return;
            _preferredLeft = Left;
            _preferredTop = Top;
            _config.Left = Left;
            _config.Top = Top;
            SaveSoon();
        };

        SizeChanged += (_, _) =>
        {
            // A rebuild or scale change can grow the window past the monitor edge, so each resize
            // pulls it back into the work area.
            if (IsLoaded) KeepInsideMonitor();
        };

        // SystemEvents is static and keeps a reference to this handler, so OnClosed must
        // unsubscribe it.
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

        MouseLeftButtonDown += OnDragStart;
        MouseMove += OnDragMove;
        MouseLeftButtonUp += OnDragEnd;
        // A capture lost mid-drag means the button-up will not arrive here.
        LostMouseCapture += (_, _) => CancelDrag();
        // Handling the press here stops it bubbling into OnDragStart, so a click on the close
        // button never starts a drag.
        CloseButton.MouseLeftButtonDown += (_, e) => e.Handled = true;
        CloseButton.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            CancelDrag();
            ExitRequested?.Invoke();
        };
        MouseRightButtonUp += (_, e) =>
        {
            if (!_editMode) return; // click-through: right-click falls through to the desktop
            if (_chord?.FiredRecently(500) ?? false) return; // that right button was half of a chord
            e.Handled = true;
            SettingsMenuRequested?.Invoke();
        };

        _pump.SnapshotReady += OnSnapshotFromPump;
        _pump.DescriptorsChanged += OnDescriptorsFromPump;

        Loaded += async (_, _) => await InitialiseAsync();
    }

    /// <summary>
    /// Runs once after Loaded. The order matters: gauges are built and laid out before positioning,
    /// so the window has its real size when it is fitted to a monitor. The root content is revealed
    /// only after the first snapshot has been applied.
    /// </summary>
    private async Task InitialiseAsync()
    {
        SensorStartup startup;
        try
        {
            startup = await _pump.Ready;
        }
        catch (Exception ex)
        {
            // A failed Ready task is fatal: the error is shown and the application shuts down,
            // because the overlay has no sensor service to display.
            MessageBox.Show("Hardware sensor initialisation failed:\n\n" + ex.Message,
                AppIdentity.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            return;
        }

        var service = startup.Service;
        Service = service;
        _descriptors = service.Metrics;
        _latestSnapshot = startup.FirstSnapshot;

        RebuildGauges();
        UpdateLayout();

        // Monitor bounds are final only after layout; restore before first display when possible.
        RestorePosition();
        if (_latestSnapshot is not null) ApplySnapshot(_latestSnapshot);

        // The startup sequence still completes when the overlay is configured hidden, so listeners
        // receive the metric and descriptor events.
        if (!_config.OverlayVisible) Hide();
        service.RecordOverlayReveal();
        // The chord checks Root.Visibility, so chord toggles are ignored until this point.
        Root.Visibility = Visibility.Visible;

        _startupComplete = true;
        // With _startupComplete now true, click-through follows edit mode and the config instead
        // of being forced on.
        ApplyInputStyles();

        MetricsChanged?.Invoke();
        HardwareDescriptorsChanged?.Invoke(_descriptors);
    }

    /// <summary>
    /// Runs before Loaded, as soon as the native handle exists; ApplyInputStyles here makes the
    /// window click-through from its first display.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var source = (System.Windows.Interop.HwndSource)PresentationSource.FromVisual(this)!;
        _hwnd = source.Handle;
        ApplyInputStyles();

        _hotKey = new GlobalHotKey(source, () => EditMode = !EditMode);

        // The first delegate gives the chord this window's handle only while the overlay is really
        // showing, and IntPtr.Zero otherwise. The toggle is posted at Input priority rather than
        // run inside the chord's own callback.
        _chord = new MouseChord(
            () => _startupComplete && IsVisible && Root.Visibility == Visibility.Visible ? _hwnd : IntPtr.Zero,
            () => Dispatcher.BeginInvoke(new Action(() => EditMode = !EditMode), DispatcherPriority.Input));
    }

    // --- rendering ----------------------------------------------------------

    private void RestorePosition()
    {
        // When the saved spot cannot be used, the window is parked on the primary display without
        // persisting, so the saved coordinates survive and the retries can still apply them later.
        _preferredLeft = _config.Left;
        _preferredTop = _config.Top;
        if (TryApplyPreferred()) return;

        PlaceOnPrimary(persist: false);
        StartRestoreRetries();
    }

    /// <summary>
    /// Returns false for an unset (NaN) position. Otherwise it tries the preferred spot, reverts to
    /// the prior coordinates if the window then lies on no display, and on success clamps it inside
    /// its monitor. Saving stays suppressed throughout, so neither the trial move nor the revert is
    /// recorded.
    /// </summary>
    private bool TryApplyPreferred()
    {
        if (double.IsNaN(_preferredLeft) || double.IsNaN(_preferredTop)) return false;

        var priorLeft = Left;
        var priorTop = Top;
        _suppressPositionSave = true;
        try
        {
            Left = _preferredLeft;
            Top = _preferredTop;
            UpdateLayout();

            if (!NativeMethods.IsWindowOnADisplay(_hwnd))
            {
                Left = priorLeft;
                Top = priorTop;
                return false;
            }

            KeepInsideMonitor();
            return true;
        }
        finally
        {
            _suppressPositionSave = false;
        }
    }

    /// <summary>
    /// Works in native pixels from the window rect and its monitor's work area; a null result from
    /// FitInside means no move is made.
    /// </summary>
    private void KeepInsideMonitor()
    {
        if (!NativeMethods.TryGetWindowRect(_hwnd, out var window)) return;
        if (!NativeMethods.TryGetWindowMonitorWorkArea(_hwnd, out var work)) return;

        var fit = NativeMethods.FitInside(window, work);
        if (fit is null) return;

        _suppressPositionSave = true;
        try
        {
            NativeMethods.MoveWindowTo(_hwnd, fit.Value.Item1, fit.Value.Item2);
        }
        finally
        {
            _suppressPositionSave = false;
        }
    }

    private void PlaceOnPrimary(bool persist)
    {
        // With persist false the move is not recorded; with persist true LocationChanged may
        // record it, and the position is also copied below explicitly.
        _suppressPositionSave = !persist;
        try
        {
            PositionOnPrimaryWorkArea();
        }
        finally
        {
            _suppressPositionSave = false;
        }

        if (!persist) return;

        _preferredLeft = Left;
        _preferredTop = Top;
        _config.Left = Left;
        _config.Top = Top;
        SaveSoon();
    }

    private void PositionOnPrimaryWorkArea()
    {
        if (_hwnd != IntPtr.Zero
            && NativeMethods.TryGetPrimaryWorkArea(out var work)
            && NativeMethods.TryGetWindowRect(_hwnd, out var window))
        {
            // Converts WPF's device-independent work-area width into the native pixel ratio; for
            // example 3840 px over 1920 DIP gives 2, so the 24-DIP margin becomes 48 pixels.
            var scaleX = SystemParameters.WorkArea.Width > 0
                ? (work.Right - work.Left) / SystemParameters.WorkArea.Width
                : 1;
            var marginPixels = (int)Math.Round(24 * scaleX);
            var width = Math.Max(1, window.Right - window.Left);
            // Places the window's right edge one margin in from the work area's right side, and
            // its top one margin below the work area's top.
            NativeMethods.MoveWindowTo(_hwnd, work.Right - width - marginPixels, work.Top + marginPixels);
            return;
        }

        // Without a handle or native rects, the same placement is done in WPF units using
        // ActualWidth.
        Left = SystemParameters.WorkArea.Right - ActualWidth - 24;
        Top = SystemParameters.WorkArea.Top + 24;
    }

    /// <summary>
    /// Any earlier retry timer is stopped first. Ticks come every two seconds, so at most 30
    /// attempts run (about a minute); the 31st tick stops the timer without trying.
    /// </summary>
    private void StartRestoreRetries()
    {
        _restoreRetry?.Stop();

        var attempts = 0;
        _restoreRetry = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
        _restoreRetry.Tick += (_, _) =>
        {
            if (++attempts > 30 || TryApplyPreferred())
                _restoreRetry?.Stop();
        };
        _restoreRetry.Start();
    }

    /// <summary>
    /// Deferred to Background priority so the new display layout is settled first. If the preferred
    /// spot fails but the window is still on some display, it is left where it is.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (TryApplyPreferred()) return;
            if (!NativeMethods.IsWindowOnADisplay(_hwnd)) PlaceOnPrimary(persist: false);
        }, DispatcherPriority.Background);
    }

    /// <summary>Fixed device order: processor, system memory, GPUs, network, DIMMs, board, storage.</summary>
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
    /// An explicit show wins over a hide; otherwise a metric follows its default unless it is
    /// listed in HiddenMetrics.
    /// </summary>
    public bool IsMetricVisible(MetricDescriptor d)
        => _config.ShownMetrics.Contains(d.Id) || (d.DefaultVisible && !_config.HiddenMetrics.Contains(d.Id));

    /// <summary>
    /// Unknown ids are ignored. Both lists are cleared and only a deviation from the default is
    /// recorded, so hiding a default-visible metric adds it to HiddenMetrics, and showing it again
    /// leaves it in neither list.
    /// </summary>
    public void SetMetricVisible(string id, bool visible)
    {
        var d = _descriptors.FirstOrDefault(x => x.Id == id);
        if (d is null) return;

        _config.HiddenMetrics.Remove(id);
        _config.ShownMetrics.Remove(id);
        if (visible != d.DefaultVisible) (visible ? _config.ShownMetrics : _config.HiddenMetrics).Add(id);

        RebuildGauges();
        SaveSoon();
        MetricsChanged?.Invoke();
    }

    public IReadOnlyList<MetricDescriptor> Descriptors => _descriptors;

    /// <summary>Rebuilds gauges from the stabilised descriptor list; called once after warmup and when hide/size changes.</summary>
    private void RebuildGauges()
    {
        Groups.Children.Clear();
        _slots.Clear();
        _rows.Clear();

        var scale = _config.Scale;

        foreach (var group in _descriptors.Where(IsMetricVisible).ToList()
            .GroupBy(d => d.GroupId).OrderBy(g => GroupRank(g.Key)).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            var accent = ResolveDeviceAccent(group.Key);
            // A row's label comes from the first descriptor in its group unless a custom display
            // name is configured.
            var name = ResolveDeviceDisplayName(group.Key, group.First().GroupLabel);
            var row = new DeviceRow
            {
                DeviceName = name.ToUpperInvariant(),
                Accent = accent,
                Scale = scale,
                MaxColumns = _config.MaxColumns,
                Glyph = DeviceGlyphs.For(group.Key),
                ShowGlyph = _config.ShowDeviceIcons,
                Margin = new Thickness(0, _rows.Count == 0 ? 0 : Theme.DeviceGap * scale, 0, 0),
            };
            foreach (var descriptor in group)
            {
                var cell = new MetricCell { Descriptor = descriptor, Accent = accent, Scale = scale };
                var slot = new GaugeSlot(descriptor, cell, row);
                _slots.Add(slot);
                ApplyTooltip(slot, MetricReading.Unavailable("waiting for first sample"));
                row.Children.Add(cell);
            }
            _rows.Add(row);
            Groups.Children.Add(row);
        }

        if (_slots.Count == 0)
        {
            // An empty overlay is an invisible hole — the user needs a visible way back in.
            Groups.Children.Add(new TextBlock
            {
                Text = "All readings hidden — right-click for settings.",
                Foreground = Theme.NumeralMuted,
                FontFamily = new FontFamily("Bahnschrift Light SemiCondensed"),
                FontSize = 11,
                Margin = new Thickness(4),
            });
        }

        // Measuring with unbounded space gives the gauges' natural width; the edit hint then wraps
        // at that width, but never below 140.
        Groups.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        EditHint.MaxWidth = Math.Max(140, Groups.DesiredSize.Width);
    }

    /// <summary>
    /// Posted to the window's dispatcher, so WPF elements are touched only on their own thread,
    /// whatever thread the pump raises the event on.
    /// </summary>
    private void OnSnapshotFromPump(SensorSnapshot snapshot)
        => Dispatcher.InvokeAsync(() => ApplySnapshot(snapshot), DispatcherPriority.Background);

    private void OnDescriptorsFromPump(IReadOnlyList<MetricDescriptor> descriptors)
        => Dispatcher.InvokeAsync(() =>
        {
            // The comparison is order-sensitive, so reordered visible metrics also trigger a
            // rebuild. Both events fire even when nothing is rebuilt.
            var before = _descriptors.Where(IsMetricVisible).ToArray();
            _descriptors = descriptors;
            var after = _descriptors.Where(IsMetricVisible).ToArray();
            // A late-detected metric changes the list — restructure once, never per sample.
            if (!before.SequenceEqual(after))
            {
                RebuildGauges();
                UpdateLayout();
                if (_latestSnapshot is not null) ApplySnapshot(_latestSnapshot, preserveMissing: true);
            }
            MetricsChanged?.Invoke();
            HardwareDescriptorsChanged?.Invoke(_descriptors);
        }, DispatcherPriority.Background);

    /// <summary>
    /// TryUpdate reports whether a cell changed, and the HashSet repaints each affected row once.
    /// SummaryChanged fires only when the text differs from the last one raised, and topmost is
    /// reasserted on every snapshot.
    /// </summary>
    private void ApplySnapshot(SensorSnapshot snapshot, bool preserveMissing = false)
    {
        _latestSnapshot = snapshot;

        var updatedRows = new HashSet<DeviceRow>();
        foreach (var slot in _slots)
        {
            // After a descriptor change, skip metrics the snapshot does not carry yet.
            if (preserveMissing && !snapshot.TryGetReading(slot.Descriptor.Id, out _)) continue;
            // Without preserveMissing, every slot reads through the indexer, including ids the
            // snapshot may not carry.
            var reading = snapshot[slot.Descriptor.Id];
            if (slot.Cell.TryUpdate(reading)) updatedRows.Add(slot.Row);
            // Tooltip only changes with availability — re-creating it per snapshot would be constant GC churn.
            if (slot.LastAvailable != reading.HasValue)
            {
                slot.LastAvailable = reading.HasValue;
                ApplyTooltip(slot, reading);
            }
        }

        foreach (var row in updatedRows) row.InvalidateVisual();

        var summary = BuildSummary(snapshot);
        if (summary != _lastSummary)
        {
            _lastSummary = summary;
            SummaryChanged?.Invoke(summary);
        }

        NativeMethods.AssertTopmost(_hwnd);
    }

    /// <summary>Per-device headline for the tray icon tooltip — explicitly labelled, no bare percentages.</summary>
    private string BuildSummary(SensorSnapshot snapshot)
    {
        // Takes the first non-null value of the given kind among a device's slots, in display
        // order.
        double? FirstValue(IEnumerable<GaugeSlot> slots, MetricKind kind)
            => slots.Where(s => s.Descriptor.Kind == kind)
                    .Select(s => snapshot[s.Descriptor.Id].Value)
                    .FirstOrDefault(v => v is not null);

        // Order is fixed so the summary reads the same way every poll.
        var parts = new List<string>();
        // OrderBy is stable and the slots are already in display order, so equally ranked groups
        // keep the rows' key order.
        foreach (var group in _slots.GroupBy(s => s.Descriptor.GroupId).OrderBy(g => GroupRank(g.Key)))
        {
            var readings = new List<string>(2);
            // For example, a CPU group with usage 12.4 and temperature 54.6 yields "CPU 12%
            // 55°C".
            if (FirstValue(group, MetricKind.Percent) is { } usage)
                readings.Add($"{usage:0}%");
            if (FirstValue(group, MetricKind.Temperature) is { } temperature)
                readings.Add($"{temperature:0}°C");
            if (readings.Count > 0)
                parts.Add($"{DeviceTag(group.Key)} {string.Join("  ", readings)}");
        }

        // The tray tooltip is capped at 63 characters — drop whole lines rather than cut one off.
        var summary = new List<string>();
        var length = 0;
        foreach (var part in parts)
        {
            // Each line after the first also costs its newline; with parts of 16, 20 and 30
            // characters the totals are 16 and 37, and the third would reach 68, so the loop stops
            // there. Later shorter parts are not tried.
            var cost = part.Length + (summary.Count > 0 ? 1 : 0);
            if (length + cost > 63) break;
            summary.Add(part);
            length += cost;
        }
        return string.Join('\n', summary);
    }

    /// <summary>Short device noun for the summary header (one line per device).</summary>
    internal static string DeviceTag(string groupId) => groupId switch
    {
        "cpu" => "CPU",
        "ram" => "Memory",
        "net" => "Network",
        "board" => "Board",
        "storage" => "Drives",
        _ when groupId.StartsWith("storage", StringComparison.Ordinal) => "Drive",
        "dimm" => "DIMM",
        _ when groupId.Contains("gpu-nvidia", StringComparison.OrdinalIgnoreCase) => "NVIDIA",
        _ when groupId.Contains("gpu-amd", StringComparison.OrdinalIgnoreCase) => "Radeon",
        _ when groupId.Contains("gpu-intel", StringComparison.OrdinalIgnoreCase) => "Intel",
        _ => "GPU",
    };

    /// <summary>
    /// The unavailable reason is added only when the reading has no value and carries a reason.
    /// </summary>
    private void ApplyTooltip(GaugeSlot slot, MetricReading reading)
    {
        var d = slot.Descriptor;
        var device = ResolveDeviceDisplayName(d.GroupId, d.GroupLabel);
        var text = $"{device} — {d.Label}\nSource: {d.ProvenanceNote}";
        if (!reading.HasValue && reading.UnavailableReason is { } reason)
            text += "\n\nUnavailable: " + reason;

        slot.Cell.ToolTip = text;
    }

    // --- device colours -----------------------------------------------------

    private Color ResolveDeviceAccent(string groupId)
    {
        // A configured colour is used only when it parses as RGB; otherwise the theme's accent for
        // that group applies.
        if (_config.DeviceColors.TryGetValue(groupId, out var customColor)
            && Settings.DeviceColorValue.TryParseRgb(customColor, out var r, out var g, out var b))
        {
            return Color.FromRgb(r, g, b);
        }
        return Theme.AccentFor(groupId);
    }

    /// <summary>User-chosen device name when one is set and valid, otherwise the detected name.</summary>
    private string ResolveDeviceDisplayName(string groupId, string defaultName)
    {
        if (_config.DeviceDisplayNames.TryGetValue(groupId, out var custom)
            && Settings.DeviceDisplayNameValue.TrySanitize(custom, out var value))
        {
            return value;
        }
        return defaultName;
    }

    // --- edit mode & input routing -----------------------------------------

    public bool EditMode
    {
        get => _editMode;
        // Setting the current value does nothing. Switching cancels any drag and updates
        // click-through and visuals; leaving edit mode saves immediately.
        set
        {
            if (_editMode == value) return;
            _editMode = value;
            CancelDrag();
            ApplyInputStyles();
            Root.Background = _editMode ? _editBackground : _idleBackground;
            Root.BorderBrush = _editMode ? Theme.EditEdge : Theme.Hairline;
            Cursor = _editMode ? Cursors.SizeAll : Cursors.Arrow;
            EditHint.Visibility = _editMode ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.Visibility = _editMode ? Visibility.Visible : Visibility.Collapsed;
            if (!_editMode) SaveNow();
        }
    }

    public bool ClickThrough
    {
        get => _config.ClickThrough;
        set
        {
            _config.ClickThrough = value;
            ApplyInputStyles();
            SaveSoon();
        }
    }

    private void ApplyInputStyles()
    {
        // Before startup completes, the window is always click-through; in edit mode it never is;
        // otherwise the config decides.
        var clickThrough = !_startupComplete || (!_editMode && _config.ClickThrough);
        NativeMethods.ApplyOverlayStyles(_hwnd, clickThrough);
    }

    // --- settings surface ---------------------------------------------------

    public int RefreshMs
    {
        get => _config.RefreshMs;
        // The value is not clamped here; the pump's interval changes at once.
        set { _config.RefreshMs = value; _pump.IntervalMs = value; SaveSoon(); }
    }

    public double Scale
    {
        get => _config.Scale;
        // Clamped, so 3 becomes 2.5 and 0.5 becomes 0.7; scale is fixed into rows and cells when
        // they are created, so they are rebuilt.
        set { _config.Scale = Math.Clamp(value, 0.7, 2.5); RebuildGauges(); SaveSoon(); }
    }

    private void ApplyScrim()
    {
        // For example, a scrim of 0.5 gives 127, because the cast truncates 127.5.
        var alpha = (byte)(Math.Clamp(_config.ScrimOpacity, 0, 1) * 255);
        _idleBackground = Theme.Frozen(Theme.WithAlpha(Theme.Panel, alpha));
        // Keep edit mode readable even at a very low scrim.
        _editBackground = Theme.Frozen(Theme.WithAlpha(Theme.Panel, alpha > 238 ? alpha : (byte)238));
        // Reapplied immediately so a change takes effect in whichever mode is current.
        Root.Background = _editMode ? _editBackground : _idleBackground;
    }

    public double ScrimOpacity
    {
        get => _config.ScrimOpacity;
        set { _config.ScrimOpacity = Math.Clamp(value, 0, 1); ApplyScrim(); SaveSoon(); }
    }

    public int MaxColumns
    {
        get => _config.MaxColumns;
        set
        {
            // For example, 0 becomes 1 and 20 becomes 12.
            _config.MaxColumns = Math.Clamp(value, 1, 12);
            RebuildGauges(); // re-wrap slots at the cap
            SaveSoon();
        }
    }

    public bool ShowDeviceIcons
    {
        get => _config.ShowDeviceIcons;
        set
        {
            _config.ShowDeviceIcons = value;
            // Only the glyph flag changes, so the existing rows are updated in place instead of
            // rebuilt.
            foreach (var row in _rows) row.ShowGlyph = value;
            SaveSoon();
        }
    }

    /// <summary>Begin a settings session: apply edits live, but don't save config per keystroke.</summary>
    public void BeginSettingsPreview()
    {
        _settingsPreviewActive = true;
        // Any pending debounced save is dropped; EndSettingsPreview writes everything at once.
        _saveDebounce.Stop();
    }

    /// <summary>Re-render from <see cref="_config"/> without saving; keeps the stabilised descriptor order.</summary>
    public void ApplySettingsFromConfig()
    {
        // Clamping comes first so every step below sees in-range values. The snapshot is reapplied
        // after the rebuild so the new cells show current readings.
        _config.Clamp();
        _pump.IntervalMs = _config.RefreshMs;
        Opacity = _config.Opacity;
        ApplyScrim();
        ApplyInputStyles();
        RebuildGauges();
        UpdateLayout();
        if (_latestSnapshot is not null) ApplySnapshot(_latestSnapshot);
        if (_config.OverlayVisible)
        {
            Show();
            NativeMethods.AssertTopmost(_hwnd);
        }
        else
            Hide();
        MetricsChanged?.Invoke();
    }

    /// <summary>End the settings preview and persist everything applied since <see cref="BeginSettingsPreview"/>.</summary>
    public void EndSettingsPreview()
    {
        // The flag is cleared before SaveNow, which would otherwise return without saving.
        _settingsPreviewActive = false;
        SaveNow();
    }

    public void SetGroupVisible(string groupId, bool visible)
    {
        // Applies the same deviation-from-default rule as SetMetricVisible to every descriptor in
        // the group, then rebuilds once.
        foreach (var d in _descriptors.Where(x => x.GroupId == groupId).ToList())
        {
            _config.HiddenMetrics.Remove(d.Id);
            _config.ShownMetrics.Remove(d.Id);
            if (visible != d.DefaultVisible) (visible ? _config.ShownMetrics : _config.HiddenMetrics).Add(d.Id);
        }
        RebuildGauges();
        SaveSoon();
        MetricsChanged?.Invoke();
    }

    /// <summary>
    /// A group with no descriptors counts as fully visible, because All is true on an empty
    /// sequence.
    /// </summary>
    public bool IsGroupFullyVisible(string groupId)
        => _descriptors.Where(d => d.GroupId == groupId).All(IsMetricVisible);

    // --- dragging & persistence --------------------------------------------

    private void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        // Drags start only in edit mode; capturing the mouse keeps moves and the release arriving
        // even when the pointer leaves the window.
        if (!_editMode) return;
        _dragging = true;
        _dragArmed = false;
        _dragOrigin = e.GetPosition(this);
        CaptureMouse();
    }

    private void OnDragMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(this);
        var dx = p.X - _dragOrigin.X;
        var dy = p.Y - _dragOrigin.Y;

        // A press is a click until the pointer crosses the threshold, so minor jitter doesn't move the window.
        if (!_dragArmed)
        {
            // Both axes must stay under the threshold for the press to remain a click; crossing it
            // on either axis arms the drag.
            if (Math.Abs(dx) < DragThresholdPx && Math.Abs(dy) < DragThresholdPx) return;
            _dragArmed = true;
        }
        // For example, a press at (10,10) followed by a move to (15,12) shifts the window by
        // (5,2), which brings the pointer back to the same relative point.
        Left += dx;
        Top += dy;
    }

    private void OnDragEnd(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        CancelDrag();
        // LocationChanged has already copied the position into the config, so this only flushes
        // it.
        SaveNow();
    }

    private void CancelDrag()
    {
        // The guard makes the repeat call harmless when ReleaseMouseCapture raises
        // LostMouseCapture, which calls back into this method.
        if (!_dragging) return;
        _dragging = false;
        _dragArmed = false;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    private void SaveSoon()
    {
        if (_settingsPreviewActive) return;
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    /// <summary>Explicit flush — exit and dialog paths must not lose the tail edit.</summary>
    private void SaveNow()
    {
        if (_settingsPreviewActive) return;
        _saveDebounce.Stop();
        ConfigStore.Save(_config);
    }

    public void ResetPosition()
    {
        // Forces the overlay visible and stops pending restore retries, so a retry cannot move it
        // off the new spot, then persists the primary-display position.
        _config.OverlayVisible = true;
        Show();
        UpdateLayout();
        _restoreRetry?.Stop();
        PlaceOnPrimary(persist: true);
        SaveNow();
        NativeMethods.AssertTopmost(_hwnd);
    }

    public void ShowOverlay()
    {
        _config.OverlayVisible = true;
        Show();
        NativeMethods.AssertTopmost(_hwnd);
        SaveSoon();
    }

    public void HideOverlay()
    {
        _config.OverlayVisible = false;
        Hide();
        SaveSoon();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribes from the pump and the static system event, disposes the hotkey and chord,
        // and flushes the config; that save is skipped if a settings preview is still active.
        _pump.SnapshotReady -= OnSnapshotFromPump;
        _pump.DescriptorsChanged -= OnDescriptorsFromPump;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _hotKey?.Dispose();
        _chord?.Dispose();
        _restoreRetry?.Stop();
        SaveNow();
        base.OnClosed(e);
    }
}
