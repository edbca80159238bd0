using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using DesktopGauge.Configuration;
using DesktopGauge.Diagnostics;
using DesktopGauge.Gaming;
using DesktopGauge.Sensors;
using DesktopGauge.Settings;
using DesktopGauge.Timers;
using DesktopGauge.Views;
using Microsoft.Win32;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace DesktopGauge;

/// <summary>
/// Starts the program and wires its parts together: the overlay, the tray icon and its menu, the
/// settings window, the crosshair and the power timer.
/// </summary>
public partial class App : Application
{
    /// <summary>The same four intervals and labels as SettingsWindow.RefreshChoices, which needs a window instance.</summary>
    private static readonly (int Value, string Label)[] RefreshSteps =
    [
        (500, "Twice a second (500 ms)"),
        (1000, "Once a second (recommended)"),
        (2000, "Every 2 seconds"),
        (5000, "Every 5 seconds"),
    ];

    // A few steps within the ranges the overlay clamps to.
    private static readonly (double Value, string Label)[] ScaleSteps =
        [(0.8, "80%"), (1.0, "100%"), (1.25, "125%"), (1.5, "150%"), (2.0, "200%")];
    private static readonly (double Value, string Label)[] ScrimSteps =
        [(0.0, "None"), (0.5, "50%"), (0.8, "80%"), (0.96, "96%")];
    private static readonly (int Value, string Label)[] ColumnSteps =
        [(1, "1"), (2, "2"), (3, "3"), (4, "4"), (6, "6"), (8, "8")];

    private AppConfig _settings = null!;
    private SensorPump _pump = null!;
    private PowerTimerService _timer = null!;
    private OverlayWindow _overlay = null!;
    private WinForms.NotifyIcon _tray = null!;
    private readonly WinForms.ContextMenuStrip _menu = new();
    private SettingsWindow? _settingsWindow;
    private CrosshairWindow? _crosshair;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _settings = ConfigStore.Load();
        _pump = new SensorPump(_settings.RefreshMs);
        // One timer for the whole run, so a timer set in settings outlives the window.
        _timer = new PowerTimerService();
        _timer.WarningStarted += (_, _) => _tray.ShowBalloonTip(10000, AppIdentity.ProductName,
            $"{_timer.StatusText} You can cancel it in the settings window.", WinForms.ToolTipIcon.Warning);

        _overlay = new OverlayWindow(_settings, _pump);
        _overlay.SummaryChanged += summary => _tray.Text = summary.Length > 0 ? summary : AppIdentity.ProductName;
        _overlay.SettingsMenuRequested += () => _menu.Show(WinForms.Cursor.Position);
        _overlay.ExitRequested += ExitApplication;
        _overlay.Show();

        // The menu is rebuilt on every opening so its check marks show the overlay's current values.
        _menu.Opening += (_, args) =>
        {
            BuildMenu();
            // A menu that is empty when opened starts out cancelled.
            args.Cancel = false;
        };
        var icon = (Environment.ProcessPath is { } exe ? Drawing.Icon.ExtractAssociatedIcon(exe) : null)
            ?? Drawing.SystemIcons.Application;
        _tray = new WinForms.NotifyIcon
        {
            Icon = icon,
            Text = AppIdentity.ProductName,
            ContextMenuStrip = _menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => OpenSettings();

        if (!_settings.OnboardingTipShown)
        {
            _tray.ShowBalloonTip(15000, AppIdentity.ProductName,
                "Press Ctrl+Alt+G, or both mouse buttons together on the overlay, to enter edit mode. " +
                "Then drag to move it, and right-click to open the menu.",
                WinForms.ToolTipIcon.Info);
            _settings.OnboardingTipShown = true;
            ConfigStore.Save(_settings);
        }

        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        UpdateCrosshair();
    }

    /// <summary>Also reached when the overlay shuts the program down after a sensor start failure.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        // Hidden before disposal, so no dead icon lingers in the tray.
        _tray.Visible = false;
        _tray.Dispose();
        _menu.Dispose();
        _pump.Dispose();
        _timer.Dispose();
        base.OnExit(e);
    }

    /// <summary>WPF then closes the windows in the order they were made, the overlay first.</summary>
    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        base.OnSessionEnding(e);
        if (!e.Cancel) _settingsWindow?.Close();
    }

    /// <summary>
    /// The settings window closes first, so its preview has ended before the overlay's last save
    /// in OnClosed.
    /// </summary>
    private void ExitApplication()
    {
        _settingsWindow?.Close();
        _crosshair?.Close();
        _overlay.Close();
        Shutdown();
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e) => Dispatcher.InvokeAsync(UpdateCrosshair);

    // --- tray menu ----------------------------------------------------------

    private void BuildMenu()
    {
        var overlay = _overlay;
        var items = _menu.Items;
        items.Clear();
        items.Add(Item("Settings…", false, _ => OpenSettings()));
        items.Add(new WinForms.ToolStripSeparator());
        items.Add(Item("Edit mode", overlay.EditMode, on => overlay.EditMode = on));
        items.Add(Item("Click-through", overlay.ClickThrough, on => overlay.ClickThrough = on));
        items.Add(Item("Show overlay", overlay.IsVisible, on =>
        {
            if (on) overlay.ShowOverlay();
            else overlay.HideOverlay();
        }));

        var readings = new WinForms.ToolStripMenuItem("Readings");
        // GroupBy keeps the order in which the groups first appear.
        foreach (var group in overlay.Descriptors.GroupBy(d => d.GroupId))
        {
            var device = new WinForms.ToolStripMenuItem(group.First().GroupLabel);
            device.DropDownItems.Add(Item("All", overlay.IsGroupFullyVisible(group.Key),
                on => overlay.SetGroupVisible(group.Key, on)));
            device.DropDownItems.Add(new WinForms.ToolStripSeparator());
            foreach (var descriptor in group)
                device.DropDownItems.Add(Item(descriptor.Label, overlay.IsMetricVisible(descriptor),
                    on => overlay.SetMetricVisible(descriptor.Id, on)));
            readings.DropDownItems.Add(device);
        }
        readings.Enabled = readings.DropDownItems.Count > 0;
        items.Add(readings);

        items.Add(Choices("Refresh rate", RefreshSteps, overlay.RefreshMs, value => overlay.RefreshMs = value));
        items.Add(Choices("Size", ScaleSteps, overlay.Scale, value => overlay.Scale = value));
        items.Add(Choices("Background", ScrimSteps, overlay.ScrimOpacity, value => overlay.ScrimOpacity = value));
        items.Add(Choices("Columns", ColumnSteps, overlay.MaxColumns, value => overlay.MaxColumns = value));
        items.Add(Item("Device icons", overlay.ShowDeviceIcons, on => overlay.ShowDeviceIcons = on));
        items.Add(Item("Reset position", false, _ => overlay.ResetPosition()));
        items.Add(new WinForms.ToolStripSeparator());
        items.Add(Item("Exit", false, _ => ExitApplication()));
    }

    /// <summary>An item checked when <paramref name="isChecked"/>; a click passes the opposite state.</summary>
    private static WinForms.ToolStripMenuItem Item(string text, bool isChecked, Action<bool> onClick)
        => new(text, null, (_, _) => onClick(!isChecked)) { Checked = isChecked };

    /// <summary>A submenu of fixed steps, with the current value checked.</summary>
    private static WinForms.ToolStripMenuItem Choices<T>(
        string text, IEnumerable<(T Value, string Label)> steps, T current, Action<T> choose)
    {
        var menu = new WinForms.ToolStripMenuItem(text);
        foreach (var (value, label) in steps)
            menu.DropDownItems.Add(Item(label, EqualityComparer<T>.Default.Equals(value, current), _ => choose(value)));
        return menu;
    }

    // --- settings window ----------------------------------------------------

    private void OpenSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }

        var overlay = _overlay;
        overlay.BeginSettingsPreview();
        var viewModel = new SettingsViewModel(_settings, overlay.Descriptors, _timer);
        viewModel.ReconcileGamingDisplays(DisplayInventory.Discover());
        var window = new SettingsWindow(viewModel);
        _settingsWindow = window;
        // With the sensors started and nothing found, the window stops saying it is still detecting.
        if (overlay.Service is not null && overlay.Descriptors.Count == 0) window.MarkDiscoveryComplete();

        void OnDescriptorsChanged(IReadOnlyList<MetricDescriptor> descriptors)
        {
            viewModel.ReconcileDescriptors(descriptors);
            if (descriptors.Count == 0) window.MarkDiscoveryComplete();
        }
        void OnDisplaysChanged(object? sender, EventArgs e)
            => Dispatcher.InvokeAsync(() => viewModel.ReconcileGamingDisplays(DisplayInventory.Discover()));
        overlay.HardwareDescriptorsChanged += OnDescriptorsChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;

        window.PreviewRequested += (_, _) =>
        {
            viewModel.PreviewTo(_settings);
            ApplyToOverlay();
        };
        window.ApplyRequested += (_, _) =>
        {
            viewModel.ApplyTo(_settings);
            ApplyToOverlay();
            // Ending the preview saves; the window may stay open, so a new preview starts at once.
            overlay.EndSettingsPreview();
            overlay.BeginSettingsPreview();
        };
        window.CancelRequested += (_, _) =>
        {
            viewModel.CancelTo(_settings);
            ApplyToOverlay();
        };
        window.Closed += (_, _) =>
        {
            overlay.HardwareDescriptorsChanged -= OnDescriptorsChanged;
            SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
            overlay.EndSettingsPreview();
            _settingsWindow = null;
        };
        window.ResetPositionRequested += (_, _) => overlay.ResetPosition();
        window.CopyDiagnosticsRequested += (_, _) => WithReport(window, report => Clipboard.SetText(report.Text));
        window.OpenDiagnosticsFolderRequested += (_, _) => WithReport(window,
            report => Process.Start("explorer.exe", $"/select,\"{report.ReportPath}\"")?.Dispose());
        window.ComputerSpecsRequested += async (_, _) =>
        {
            viewModel.BeginComputerSpecsDetection();
            IReadOnlyList<ComputerSpecItem> specs;
            try
            {
                specs = await _pump.LoadComputerSpecsAsync();
            }
            catch (Exception)
            {
                // A failed or cancelled capture ends the detection with nothing to show.
                specs = [];
            }
            viewModel.ReconcileComputerSpecs(specs);
        };
        window.Show();
    }

    private void ApplyToOverlay()
    {
        _overlay.ApplySettingsFromConfig();
        UpdateCrosshair();
    }

    /// <summary>Writes the diagnostics report and hands it on; a failure is shown without its message or paths.</summary>
    private void WithReport(Window owner, Action<DiagnosticsReport> use)
    {
        try
        {
            use(SupportDiagnostics.Create(_overlay));
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, SupportDiagnostics.SafeErrorText(ex), AppIdentity.ProductName,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // --- crosshair ----------------------------------------------------------

    /// <summary>Shows the crosshair on its chosen display while enabled and that display is present; hides it otherwise.</summary>
    private void UpdateCrosshair()
    {
        var display = _settings.CrosshairEnabled
            ? DisplayInventory.Discover().FirstOrDefault(d => string.Equals(
                CrosshairDisplayId(d), _settings.CrosshairDisplayId, StringComparison.OrdinalIgnoreCase))
            : null;
        if (display is null)
        {
            _crosshair?.Hide();
            return;
        }

        _crosshair ??= new CrosshairWindow();
        _crosshair.ShowCrosshair(display, new CrosshairOptions(
            _settings.CrosshairStyle.ToString(),
            _settings.CrosshairColorHex,
            _settings.CrosshairSize,
            _settings.CrosshairThickness));
    }

    /// <summary>The id SettingsViewModel stores for a display: its stable id, else its device name.</summary>
    private static string CrosshairDisplayId(DisplaySpec display)
    {
        var id = CrosshairSettingsValue.NormalizeDisplayId(display.StableId);
        return id.Length > 0 ? id : CrosshairSettingsValue.NormalizeDisplayId(display.DeviceName);
    }
}
