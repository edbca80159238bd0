/*
 * Backs the settings window: it exposes window-level bindable values (startup and shortcut
 * toggles, power-timer inputs, discovery text, this process's CPU and memory text) next to a
 * SettingsViewModel used as DataContext, and turns button clicks into events for the owner to
 * handle. It hooks PropertyChanged on the draft, on every device and on every reading, and raises
 * PreviewRequested on relevant changes; the hooks are rebuilt whenever the device collection
 * changes. Apply and OK first commit any device name being edited, then write shortcut and startup
 * changes to Windows, and raise ApplyRequested only when both writes succeed. Closing without OK
 * raises CancelRequested at most once. A two-second timer samples CPU and memory on a pool thread
 * and posts the text back through the dispatcher; closing stops it.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using ColorTranslator = System.Drawing.ColorTranslator;
using DesktopGauge.Configuration;
using DesktopGauge.Settings;
using DesktopGauge.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

namespace DesktopGauge.Views;

public partial class SettingsWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Lets the WinForms ColorDialog be modal to this WPF window, because ShowDialog takes an
    /// IWin32Window and only needs its Handle.
    /// </summary>
    private sealed class Win32WindowOwner : WinForms.IWin32Window
    {
        public Win32WindowOwner(nint handle)
        {
            Handle = handle;
        }

        public nint Handle { get; }
    }

    /// <summary>
    /// One entry of RefreshChoices, pairing an interval in milliseconds with the text shown for it.
    /// </summary>
    public sealed record RefreshChoice(int Milliseconds, string Label);

    private readonly SettingsViewModel _viewModel;
    /// <summary>
    /// Every object currently hooked to PreviewSource_PropertyChanged; being a set, it keeps any
    /// object from being hooked twice and lets all hooks be removed in one pass.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> _previewSources = [];
    private Process? _resourceProcess;
    /// <summary>
    /// Created in StartResourceSampler and released in StopResourceSampler; null means sampling is
    /// not running.
    /// </summary>
    private System.Timers.Timer? _resourceTimer;
    /// <summary>
    /// CPU time of this process at the previous sample, the baseline for the next difference.
    /// </summary>
    private TimeSpan _lastProcessorTime;
    /// <summary>
    /// Stopwatch ticks at the previous sample, used with _lastProcessorTime to measure the wall
    /// time between samples.
    /// </summary>
    private long _lastResourceTimestamp;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so an Elapsed callback that arrives while another is still
    /// sampling returns at once.
    /// </summary>
    private int _resourceSampleInProgress;
    /// <summary>
    /// Set when sampling stops and checked by both the timer callback and the queued dispatcher
    /// updates, so no text changes after StopResourceSampler.
    /// </summary>
    private bool _resourceSamplerClosed;
    /// <summary>
    /// The device-name TextBox that has keyboard focus, kept so Apply and OK can commit text that
    /// has not yet lost focus.
    /// </summary>
    private TextBox? _focusedDisplayNameEditor;
    /// <summary>
    /// Holds the pending choice; Windows changes only in TryCommitWindowsIntegration, and this
    /// field is re-read from Windows afterwards.
    /// </summary>
    private bool _startupEnabled;
    private bool _desktopShortcutEnabled;
    /// <summary>
    /// Ensures ComputerSpecsRequested fires only on the first visit to that tab.
    /// </summary>
    private bool _computerSpecsRequested;
    /// <summary>
    /// Set by OK just before Close so Window_Closing does not treat that close as a cancel.
    /// </summary>
    private bool _accepted;
    /// <summary>
    /// Cancel calls RaiseCancelOnce and then Close, whose handler calls it again; this flag keeps
    /// CancelRequested to one raise.
    /// </summary>
    private bool _cancelRaised;
    private bool _timerUsesClockTime;
    private bool _timerActionIsShutdown = true;
    private int _timerDelayHours = 1;
    private int _timerDelayMinutes;
    /// <summary>
    /// Defaults the clock target to the next hour; at 23:40 this gives (23 + 1) % 24 = 0.
    /// </summary>
    private int _timerClockHour = (DateTime.Now.Hour + 1) % 24;
    private int _timerClockMinute;
    private bool _timerForceOtherApps;
    private string _timerError = string.Empty;
    private string _startupError = string.Empty;
    private string _deviceDiscoveryTitle = "Detecting supported hardware…";
    private string _deviceDiscoveryDetail = "The list updates as Desktop Gauge finishes checking this PC. If nothing appears, open diagnostics from General.";
    private string _processCpuText = "Sampling…";
    private string _processMemoryText = "—";

    /// <summary>
    /// Windows startup and shortcut state is read before the UI is built, so both toggles start
    /// from the real state rather than from false.
    /// </summary>
    public SettingsWindow(SettingsViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        _viewModel = viewModel;
        _startupEnabled = WindowsIntegration.IsStartupEnabled();
        _desktopShortcutEnabled = WindowsIntegration.ShortcutExists();
        InitializeComponent();
        DataContext = viewModel;
        AttachPreviewSources();
        _viewModel.Devices.CollectionChanged += Devices_CollectionChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raised when a watched draft, device or reading property changes (other than the expansion
    /// and summary properties) or when the device list changes.
    /// </summary>
    public event EventHandler? PreviewRequested;
    public event EventHandler? ApplyRequested;
    public event EventHandler? CancelRequested;
    public event EventHandler? ResetPositionRequested;
    public event EventHandler? CopyDiagnosticsRequested;
    public event EventHandler? OpenDiagnosticsFolderRequested;
    public event EventHandler? ComputerSpecsRequested;
    public IReadOnlyList<RefreshChoice> RefreshChoices { get; } =
    [
        new(500, "Twice a second (500 ms)"),
        new(1000, "Once a second (recommended)"),
        new(2000, "Every 2 seconds"),
        new(5000, "Every 5 seconds")
    ];

    /// <summary>
    /// A real change clears StartupError, so a failure message from the last Apply goes away once
    /// the user changes the choice.
    /// </summary>
    public bool StartupEnabled
    {
        get => _startupEnabled;
        set
        {
            if (_startupEnabled == value)
            {
                return;
            }

            _startupEnabled = value;
            StartupError = string.Empty;
            OnPropertyChanged(nameof(StartupEnabled));
        }
    }

    public bool DesktopShortcutEnabled
    {
        get => _desktopShortcutEnabled;
        set
        {
            if (_desktopShortcutEnabled == value)
            {
                return;
            }

            _desktopShortcutEnabled = value;
            StartupError = string.Empty;
            OnPropertyChanged(nameof(DesktopShortcutEnabled));
        }
    }

    public string StartupError
    {
        get => _startupError;
        private set
        {
            if (_startupError == value)
            {
                return;
            }

            _startupError = value;
            OnPropertyChanged(nameof(StartupError));
        }
    }

    public string DeviceDiscoveryTitle
    {
        get => _deviceDiscoveryTitle;
        private set
        {
            if (_deviceDiscoveryTitle == value)
            {
                return;
            }

            _deviceDiscoveryTitle = value;
            OnPropertyChanged(nameof(DeviceDiscoveryTitle));
        }
    }

    public string DeviceDiscoveryDetail
    {
        get => _deviceDiscoveryDetail;
        private set
        {
            if (_deviceDiscoveryDetail == value)
            {
                return;
            }

            _deviceDiscoveryDetail = value;
            OnPropertyChanged(nameof(DeviceDiscoveryDetail));
        }
    }

    public string ProcessCpuText
    {
        get => _processCpuText;
        private set
        {
            if (_processCpuText == value)
            {
                return;
            }

            _processCpuText = value;
            OnPropertyChanged(nameof(ProcessCpuText));
        }
    }

    public string ProcessMemoryText
    {
        get => _processMemoryText;
        private set
        {
            if (_processMemoryText == value)
            {
                return;
            }

            _processMemoryText = value;
            OnPropertyChanged(nameof(ProcessMemoryText));
        }
    }

    /// <summary>
    /// Hours 0 through 23.
    /// </summary>
    public IReadOnlyList<int> TimerHourChoices { get; } = Enumerable.Range(0, 24).ToList();
    public IReadOnlyList<int> TimerMinuteChoices { get; } = [0, 5, 10, 15, 20, 25, 30, 35, 40, 45, 50, 55];

    /// <summary>
    /// Switching mode clears TimerError and also notifies TimerUsesDelay, which has no field of its
    /// own and is just the negation.
    /// </summary>
    public bool TimerUsesClockTime
    {
        get => _timerUsesClockTime;
        set
        {
            if (_timerUsesClockTime == value)
            {
                return;
            }

            _timerUsesClockTime = value;
            TimerError = string.Empty;
            OnPropertyChanged(nameof(TimerUsesClockTime));
            OnPropertyChanged(nameof(TimerUsesDelay));
        }
    }

    /// <summary>
    /// Inverse of TimerUsesClockTime for a radio-button pair; setting it true selects delay mode.
    /// </summary>
    public bool TimerUsesDelay
    {
        get => !_timerUsesClockTime;
        set => TimerUsesClockTime = !value;
    }

    public bool TimerActionIsShutdown
    {
        get => _timerActionIsShutdown;
        set
        {
            if (_timerActionIsShutdown == value)
            {
                return;
            }

            _timerActionIsShutdown = value;
            OnPropertyChanged(nameof(TimerActionIsShutdown));
            OnPropertyChanged(nameof(TimerActionIsSignOut));
        }
    }

    /// <summary>
    /// Inverse of TimerActionIsShutdown, so the two options can never both be true.
    /// </summary>
    public bool TimerActionIsSignOut
    {
        get => !_timerActionIsShutdown;
        set => TimerActionIsShutdown = !value;
    }

    /// <summary>
    /// Each timer input setter clears TimerError on a real change, so an old error does not stay
    /// next to new values.
    /// </summary>
    public int TimerDelayHours
    {
        get => _timerDelayHours;
        set
        {
            if (_timerDelayHours == value)
            {
                return;
            }

            _timerDelayHours = value;
            TimerError = string.Empty;
            OnPropertyChanged(nameof(TimerDelayHours));
        }
    }

    public int TimerDelayMinutes
    {
        get => _timerDelayMinutes;
        set
        {
            if (_timerDelayMinutes == value)
            {
                return;
            }

            _timerDelayMinutes = value;
            TimerError = string.Empty;
            OnPropertyChanged(nameof(TimerDelayMinutes));
        }
    }

    public int TimerClockHour
    {
        get => _timerClockHour;
        set
        {
            if (_timerClockHour == value)
            {
                return;
            }

            _timerClockHour = value;
            TimerError = string.Empty;
            OnPropertyChanged(nameof(TimerClockHour));
        }
    }

    public int TimerClockMinute
    {
        get => _timerClockMinute;
        set
        {
            if (_timerClockMinute == value)
            {
                return;
            }

            _timerClockMinute = value;
            TimerError = string.Empty;
            OnPropertyChanged(nameof(TimerClockMinute));
        }
    }

    public bool TimerForceOtherApps
    {
        get => _timerForceOtherApps;
        set
        {
            if (_timerForceOtherApps == value)
            {
                return;
            }

            _timerForceOtherApps = value;
            OnPropertyChanged(nameof(TimerForceOtherApps));
        }
    }

    public string TimerError
    {
        get => _timerError;
        private set
        {
            if (_timerError == value)
            {
                return;
            }

            _timerError = value;
            OnPropertyChanged(nameof(TimerError));
        }
    }

    /// <summary>
    /// Does not look at Devices itself; it only swaps the discovery text, and the caller decides
    /// when to call it.
    /// </summary>
    public void MarkDiscoveryComplete()
    {
        DeviceDiscoveryTitle = "No configurable readings found";
        DeviceDiscoveryDetail = "Desktop Gauge did not receive any supported readings. Open diagnostics from General to see what was detected and why a source may be unavailable.";
    }

    /// <summary>
    /// Computed on every read, so it has no change notification of its own;
    /// PreviewSource_PropertyChanged and ToggleAllDevices_Click raise one when expansion changes.
    /// </summary>
    public string DeviceExpansionActionText =>
        _viewModel.Devices.Any(device => device.IsExpanded) ? "Collapse all" : "Expand all";

    internal int SmokeTabCount => SettingsTabs.Items.Count;

    /// <summary>
    /// UpdateLayout runs layout at once, so the chosen tab's content is measured and arranged
    /// before the call returns.
    /// </summary>
    internal void SelectTabForSmoke(int index)
    {
        SettingsTabs.SelectedIndex = index;
        UpdateLayout();
    }

    /// <summary>
    /// Focus and scroll are queued at ContextIdle so they run after the pending work of loading,
    /// once the tab content exists.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SettingsTabs.SelectedIndex = 0;
        StartResourceSampler();
        Dispatcher.BeginInvoke(() =>
        {
            ReadingsTab.Focus();
            Keyboard.Focus(ReadingsTab);
            ReadingsScrollViewer.ScrollToTop();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// New devices or readings are not hooked yet, so the whole hook set is rebuilt; a preview is
    /// requested because the list itself changed.
    /// </summary>
    private void Devices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        AttachPreviewSources();
        PreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Removes every hook before adding the draft, each device and each of its readings, so objects
    /// that left the collection stop raising previews.
    /// </summary>
    private void AttachPreviewSources()
    {
        foreach (var source in _previewSources)
        {
            source.PropertyChanged -= PreviewSource_PropertyChanged;
        }

        _previewSources.Clear();
        AddPreviewSource(_viewModel.Draft);
        foreach (var device in _viewModel.Devices)
        {
            AddPreviewSource(device);
            foreach (var reading in device.Readings)
            {
                AddPreviewSource(reading);
            }
        }
    }

    /// <summary>
    /// HashSet.Add returns false for an object already present, which keeps it from getting a
    /// second handler.
    /// </summary>
    private void AddPreviewSource(INotifyPropertyChanged source)
    {
        if (!_previewSources.Add(source))
        {
            return;
        }

        source.PropertyChanged += PreviewSource_PropertyChanged;
    }

    /// <summary>
    /// An expansion change only updates the expand/collapse button text and a SelectionSummary
    /// change is ignored; any other property, such as a reading being switched on, requests a
    /// preview.
    /// </summary>
    private void PreviewSource_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DeviceSelectionViewModel.IsExpanded))
        {
            OnPropertyChanged(nameof(DeviceExpansionActionText));
            return;
        }

        if (e.PropertyName == nameof(DeviceSelectionViewModel.SelectionSummary))
        {
            return;
        }

        PreviewRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResetPosition_Click(object sender, RoutedEventArgs e)
    {
        ResetPositionRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        CopyDiagnosticsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenDiagnosticsFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenDiagnosticsFolderRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// SelectionChanged bubbles up from selectors inside the tabs, such as combo boxes, so only
    /// events raised by SettingsTabs itself are handled.
    /// </summary>
    private void SettingsTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, SettingsTabs))
        {
            return;
        }

        // Before Loaded, Window_Loaded handles focus and scrolling, so this is skipped;
        // afterwards, the new tab gets focus and its page starts at the top.
        if (IsLoaded &&
            SettingsTabs.SelectedItem is TabItem selectedTab)
        {
            Dispatcher.BeginInvoke(() =>
            {
                selectedTab.Focus();
                Keyboard.Focus(selectedTab);
                SelectedTabScrollViewer()?.ScrollToTop();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        if (_computerSpecsRequested ||
            !ReferenceEquals(SettingsTabs.SelectedItem, ComputerSpecsTab))
        {
            return;
        }

        _computerSpecsRequested = true;
        ComputerSpecsRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns null for any tab not listed, in which case no scrolling happens.
    /// </summary>
    private ScrollViewer? SelectedTabScrollViewer()
    {
        if (ReferenceEquals(SettingsTabs.SelectedItem, ReadingsTab)) return ReadingsScrollViewer;
        if (ReferenceEquals(SettingsTabs.SelectedItem, GeneralTab)) return GeneralScrollViewer;
        if (ReferenceEquals(SettingsTabs.SelectedItem, AppearanceTab)) return AppearanceScrollViewer;
        if (ReferenceEquals(SettingsTabs.SelectedItem, GamingTab)) return GamingScrollViewer;
        if (ReferenceEquals(SettingsTabs.SelectedItem, ComputerSpecsTab)) return ComputerSpecsScrollViewer;
        if (ReferenceEquals(SettingsTabs.SelectedItem, StartupTab)) return StartupScrollViewer;
        return null;
    }
    /// <summary>
    /// Starts from the device's current color; on OK the RGB parts are written as #RRGGBB in
    /// uppercase hex, e.g. R 255, G 128, B 0 gives #FF8000, and TrySetCustomColor decides whether
    /// to keep it.
    /// </summary>
    private void ChooseDeviceColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DeviceSelectionViewModel device })
        {
            return;
        }

        using var dialog = new WinForms.ColorDialog
        {
            AllowFullOpen = true,
            AnyColor = true,
            FullOpen = true,
            SolidColorOnly = true,
            Color = ColorTranslator.FromHtml(device.CurrentColorHex)
        };

        var owner = new Win32WindowOwner(new WindowInteropHelper(this).Handle);
        if (dialog.ShowDialog(owner) != WinForms.DialogResult.OK)
        {
            return;
        }

        var selectedColor = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        device.TrySetCustomColor(selectedColor);
    }

    /// <summary>
    /// Only a checked radio button whose Tag is a CrosshairStyle changes the draft; other clicks
    /// are ignored.
    /// </summary>
    private void CrosshairStyle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { IsChecked: true, Tag: CrosshairStyle style })
        {
            _viewModel.Draft.CrosshairStyle = style;
        }
    }

    /// <summary>
    /// Same flow as the device color picker, but the result goes to the draft's crosshair color.
    /// </summary>
    private void ChooseCrosshairColor_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new WinForms.ColorDialog
        {
            AllowFullOpen = true,
            AnyColor = true,
            FullOpen = true,
            SolidColorOnly = true,
            Color = ColorTranslator.FromHtml(_viewModel.Draft.CrosshairColorHex)
        };

        var owner = new Win32WindowOwner(new WindowInteropHelper(this).Handle);
        if (dialog.ShowDialog(owner) != WinForms.DialogResult.OK)
        {
            return;
        }

        var selectedColor = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        _viewModel.Draft.TrySetCrosshairColor(selectedColor);
    }

    private void DeviceDisplayName_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox editor)
        {
            _focusedDisplayNameEditor = editor;
        }
    }

    /// <summary>
    /// Leaving the editor commits its text; the field is cleared only if it still points at this
    /// editor, so a newer editor that was recorded is kept.
    /// </summary>
    private void DeviceDisplayName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitDeviceDisplayName(sender);
        if (ReferenceEquals(_focusedDisplayNameEditor, sender))
        {
            _focusedDisplayNameEditor = null;
        }
    }

    /// <summary>
    /// Escape discards typed text and Enter commits it; marking the key handled stops it from being
    /// routed on to other handlers.
    /// </summary>
    private void DeviceDisplayName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            RevertDeviceDisplayName(sender);
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            CommitDeviceDisplayName(sender);
        }
    }

    /// <summary>
    /// UpdateTarget reloads the bound value into the TextBox, dropping unsaved typing; the caret
    /// then goes to the end.
    /// </summary>
    private static void RevertDeviceDisplayName(object sender)
    {
        if (sender is not TextBox editor)
        {
            return;
        }

        editor.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        editor.Select(editor.Text.Length, 0);
    }

    /// <summary>
    /// Whether the device accepts the name or not, the TextBox is reloaded from the binding, so a
    /// rejected name visibly returns to the stored one.
    /// </summary>
    private static void CommitDeviceDisplayName(object sender)
    {
        if (sender is not TextBox editor ||
            editor.DataContext is not DeviceSelectionViewModel device)
        {
            return;
        }

        if (!device.TrySetCustomDisplayName(editor.Text))
        {
            AnnounceDisplayNameRejected(editor);
        }

        editor.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        editor.Select(editor.Text.Length, 0);
    }

    /// <summary>
    /// Raises a UI Automation notification so assistive tools can announce the rejection; a peer is
    /// created if none exists yet, and without a peer nothing is announced.
    /// </summary>
    private static void AnnounceDisplayNameRejected(TextBox editor)
    {
        var peer = UIElementAutomationPeer.FromElement(editor) ??
            UIElementAutomationPeer.CreatePeerForElement(editor);
        if (peer is null)
        {
            return;
        }

        peer.RaiseNotificationEvent(
            System.Windows.Automation.AutomationNotificationKind.ActionAborted,
            System.Windows.Automation.AutomationNotificationProcessing.MostRecent,
            "That device name was not accepted. Use 1 to 64 characters. The previous name was kept.",
            "DesktopGauge.DeviceDisplayNameRejected");
    }

    /// <summary>
    /// Falls back to the focused TextBox when nothing was recorded, but only if it belongs to a
    /// device, so no other text box is committed as a device name.
    /// </summary>
    private void CommitFocusedDeviceDisplayName()
    {
        var editor = _focusedDisplayNameEditor;
        if (editor is null &&
            Keyboard.FocusedElement is TextBox focusedEditor &&
            focusedEditor.DataContext is DeviceSelectionViewModel)
        {
            editor = focusedEditor;
        }

        if (editor is not null)
        {
            CommitDeviceDisplayName(editor);
        }
    }

    private void DeviceToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DeviceSelectionViewModel device })
        {
            device.ToggleAll();
        }
    }

    /// <summary>
    /// If any device is expanded all are collapsed, otherwise all are expanded, matching the text
    /// DeviceExpansionActionText shows.
    /// </summary>
    private void ToggleAllDevices_Click(object sender, RoutedEventArgs e)
    {
        var expand = !_viewModel.Devices.Any(device => device.IsExpanded);
        foreach (var device in _viewModel.Devices)
        {
            device.IsExpanded = expand;
        }

        OnPropertyChanged(nameof(DeviceExpansionActionText));
    }

    private void ResetDeviceDisplayName_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DeviceSelectionViewModel device })
        {
            device.ResetDisplayName();
        }
    }

    private void ResetDeviceColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DeviceSelectionViewModel device })
        {
            device.ResetToDefault();
        }
    }

    /// <summary>
    /// Delay mode adds the chosen span to now, e.g. 1 hour 30 minutes at 22:00 gives 23:30; the
    /// action and target then go to TryArm, and its message is shown only when arming fails.
    /// </summary>
    private void SetTimer_Click(object sender, RoutedEventArgs e)
    {
        DateTimeOffset target;
        if (TimerUsesClockTime)
        {
            if (!TryResolveClockTime(TimerClockHour, TimerClockMinute, out target))
            {
                TimerError = "That clock time does not exist tonight because the clocks go forward. Choose another time.";
                return;
            }
        }
        else
        {
            target = DateTimeOffset.Now
                .AddHours(TimerDelayHours)
                .AddMinutes(TimerDelayMinutes);
        }

        var action = TimerActionIsShutdown ? PowerTimerAction.Shutdown : PowerTimerAction.LogOff;
        TimerError = _viewModel.PowerTimer.TryArm(
            action,
            target,
            TimerForceOtherApps,
            out var message)
            ? string.Empty
            : message;
    }

    /// <summary>
    /// Clears TimerError too, so an old arming error is not left next to a cancelled timer.
    /// </summary>
    private void CancelTimer_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.PowerTimer.Cancel();
        TimerError = string.Empty;
    }

    /// <summary>
    /// Uses today's date at the chosen time, moving to tomorrow when that moment is now or past,
    /// e.g. at 21:10 choosing 21:00 gives tomorrow 21:00 and choosing 23:00 gives today.
    /// </summary>
    private static bool TryResolveClockTime(int hour, int minute, out DateTimeOffset target)
    {
        var now = DateTime.Now;
        var local = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, DateTimeKind.Local);
        if (local <= now)
        {
            local = local.AddDays(1);
        }

        // A local time the clocks skip, or an ArgumentException from building the offset, is
        // reported to the caller as a clock time that does not exist, which matches the message
        // SetTimer shows.
        if (TimeZoneInfo.Local.IsInvalidTime(local))
        {
            target = default;
            return false;
        }

        try
        {
            target = new DateTimeOffset(local);
            return true;
        }
        catch (ArgumentException)
        {
            target = default;
            return false;
        }
    }

    /// <summary>
    /// No is the default button; the reset changes only the view model, so the settings outside
    /// readings and the Apply or Cancel outcome stay in the owner's hands.
    /// </summary>
    private void ResetReadings_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = MessageBox.Show(
            this,
            "Reset every reading to its recommended default and remove all custom device names and colors?\n\nGeneral, Appearance, Gaming, Startup, overlay position, and onboarding settings will not change. Apply keeps the reset; Cancel restores your current setup.",
            "Reset readings to defaults?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;

        if (confirmed)
        {
            _viewModel.ResetReadingsToDefaults();
        }
    }

    /// <summary>
    /// Unlike OK, Apply leaves the window open; if the Windows changes fail, ApplyRequested is not
    /// raised and the Startup tab shows the error.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedDeviceDisplayName();
        if (!TryCommitWindowsIntegration())
        {
            return;
        }

        ApplyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedDeviceDisplayName();
        if (!TryCommitWindowsIntegration())
        {
            return;
        }

        ApplyRequested?.Invoke(this, EventArgs.Empty);
        _accepted = true;
        Close();
    }

    /// <summary>
    /// Raises cancel before Close; Window_Closing calls RaiseCancelOnce again, which then does
    /// nothing.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        RaiseCancelOnce();
        Close();
    }

    /// <summary>
    /// Compares the real Windows state with the toggles and changes the shortcut first, then
    /// startup; a failed startup change undoes the shortcut change made here, so both end up where
    /// they started. E.g. enabling both when startup fails removes the new shortcut again.
    /// </summary>
    private bool TryCommitWindowsIntegration()
    {
        StartupError = string.Empty;
        var originalShortcut = WindowsIntegration.ShortcutExists();
        var originalStartup = WindowsIntegration.IsStartupEnabled();
        if (originalShortcut != DesktopShortcutEnabled)
        {
            var shortcutChanged = DesktopShortcutEnabled
                ? WindowsIntegration.CreateDesktopShortcut()
                : WindowsIntegration.RemoveDesktopShortcut();
            if (!shortcutChanged)
            {
                // The setters clear StartupError on change, which is why the error is set only
                // after the toggles are resynced from Windows.
                DesktopShortcutEnabled = WindowsIntegration.ShortcutExists();
                StartupError = DesktopShortcutEnabled
                    ? "The existing desktop shortcut could not be removed. Try Apply again, or remove it from the desktop in File Explorer."
                    : "Windows could not create the desktop shortcut. Make sure the desktop folder is available, then try Apply again.";
                SettingsTabs.SelectedItem = StartupTab;
                return false;
            }
        }

        if (originalStartup != StartupEnabled &&
            !WindowsIntegration.SetStartupEnabled(StartupEnabled))
        {
            if (originalShortcut != DesktopShortcutEnabled)
            {
                if (originalShortcut)
                {
                    WindowsIntegration.CreateDesktopShortcut();
                }
                else
                {
                    WindowsIntegration.RemoveDesktopShortcut();
                }
            }

            // Re-reading both values shows the user what Windows really holds after the failure
            // and rollback.
            DesktopShortcutEnabled = WindowsIntegration.ShortcutExists();
            StartupEnabled = WindowsIntegration.IsStartupEnabled();
            StartupError = StartupEnabled
                ? "Windows kept the existing startup task. Task Scheduler could not remove it; try Apply again."
                : "Windows could not create or validate the startup task. Task Scheduler may be unavailable; try Apply again.";
            SettingsTabs.SelectedItem = StartupTab;
            return false;
        }

        // On success the toggles are resynced too, so they match Windows rather than the request.
        DesktopShortcutEnabled = WindowsIntegration.ShortcutExists();
        StartupEnabled = WindowsIntegration.IsStartupEnabled();
        return true;
    }

    /// <summary>
    /// Runs for every close, including OK, Cancel and the title-bar button; it never cancels the
    /// close, and any close except OK counts as a cancel.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        StopResourceSampler();
        _viewModel.Devices.CollectionChanged -= Devices_CollectionChanged;

        foreach (var source in _previewSources)
        {
            source.PropertyChanged -= PreviewSource_PropertyChanged;
        }

        _previewSources.Clear();

        if (!_accepted)
        {
            RaiseCancelOnce();
        }
    }

    private void RaiseCancelOnce()
    {
        if (_cancelRaised)
        {
            return;
        }

        _cancelRaised = true;
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns if a timer already exists; otherwise it records a CPU and time baseline and shows
    /// memory at once, while CPU text stays "Sampling…" until the first tick. Working set bytes
    /// divided by 1,048,576 gives MB, e.g. 157,286,400 bytes shows 150 MB.
    /// </summary>
    private void StartResourceSampler()
    {
        if (_resourceTimer is not null) return;
        try
        {
            _resourceSamplerClosed = false;
            _resourceProcess = Process.GetCurrentProcess();
            _resourceProcess.Refresh();
            _lastProcessorTime = _resourceProcess.TotalProcessorTime;
            _lastResourceTimestamp = Stopwatch.GetTimestamp();
            ProcessMemoryText = $"{_resourceProcess.WorkingSet64 / 1048576D:0} MB";
            _resourceTimer = new System.Timers.Timer(TimeSpan.FromSeconds(2)) { AutoReset = true };
            _resourceTimer.Elapsed += ResourceTimer_Elapsed;
            _resourceTimer.Start();
        }
        catch
        {
            StopResourceSampler();
            ProcessCpuText = "Unavailable";
            ProcessMemoryText = "Unavailable";
        }
    }

    /// <summary>
    /// Runs on a thread-pool thread. CPU percent is CPU seconds used divided by wall seconds and by
    /// the core count, times 100, clamped to 0–100; e.g. 0.4 s over 2 s on 8 cores gives 2.5%.
    /// Values are computed here and only the text update is posted to the dispatcher.
    /// </summary>
    private void ResourceTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (_resourceSamplerClosed || Interlocked.Exchange(ref _resourceSampleInProgress, 1) != 0) return;
        try
        {
            var process = _resourceProcess;
            if (process is null) return;
            process.Refresh();
            var processorTime = process.TotalProcessorTime;
            var timestamp = Stopwatch.GetTimestamp();
            var elapsedSeconds = Stopwatch.GetElapsedTime(_lastResourceTimestamp, timestamp).TotalSeconds;
            var usedSeconds = (processorTime - _lastProcessorTime).TotalSeconds;
            _lastProcessorTime = processorTime;
            _lastResourceTimestamp = timestamp;
            var cpuPercent = elapsedSeconds <= 0
                ? 0
                : Math.Clamp(usedSeconds / elapsedSeconds / Math.Max(1, Environment.ProcessorCount) * 100, 0, 100);
            var memory = $"{process.WorkingSet64 / 1048576D:0} MB";
            // The posted update re-checks the closed flag, because it may run after
            // StopResourceSampler.
            Dispatcher.InvokeAsync(() =>
            {
                if (_resourceSamplerClosed) return;
                ProcessCpuText = $"{cpuPercent:0.0}%";
                ProcessMemoryText = memory;
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (_resourceSamplerClosed) return;
                ProcessCpuText = "Unavailable";
                ProcessMemoryText = "Unavailable";
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            // Clearing the flag in finally lets the next tick sample even after an early return or
            // an exception.
            Interlocked.Exchange(ref _resourceSampleInProgress, 0);
        }
    }

    /// <summary>
    /// Sets the closed flag first so running callbacks and queued updates back out, then stops,
    /// unhooks and disposes the timer and the Process; a second call only sets the flag again.
    /// </summary>
    private void StopResourceSampler()
    {
        _resourceSamplerClosed = true;
        if (_resourceTimer is not null)
        {
            _resourceTimer.Stop();
            _resourceTimer.Elapsed -= ResourceTimer_Elapsed;
            _resourceTimer.Dispose();
            _resourceTimer = null;
        }
        _resourceProcess?.Dispose();
        _resourceProcess = null;
    }
}
