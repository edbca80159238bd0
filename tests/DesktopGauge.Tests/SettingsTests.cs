/*
 * Checks how user settings are stored and edited: ConfigStore saving and reloading the settings
 * file, repairing a corrupt file from its backup, and clamping out-of-range values on load;
 * SettingsTransaction's preview, commit and cancel; the view models behind the device, reading and
 * display pickers; and the value helpers that validate colours, names and crosshair thickness.
 * Store steps work on the real ConfigStore.Path, so they run in one ordered test. Reading view
 * models are built from SensorTests.Descriptor.
 */
using System.Text.Json;
using DesktopGauge.Configuration;
using DesktopGauge.Sensors;
using DesktopGauge.Settings;
using static DesktopGauge.Tests.SensorTests;

namespace DesktopGauge.Tests;

public class SettingsTests
{
    /// <summary>One test walks the settings file through its steps, since every step uses the same
    /// file.</summary>
    [Fact]
    public void SettingsAreKeptRepairedAndClamped()
    {
        // Top is never set, and it loads back as NaN, the marker for an unset position.
        var config = new AppConfig { RefreshMs = 2000, Left = 40, HiddenMetrics = ["/cpu/0/load/0"] };
        config.DeviceColors["cpu"] = "#112233";
        ConfigStore.Save(config);

        var loaded = ConfigStore.Load();
        Assert.Equal(2000, loaded.RefreshMs);
        Assert.Equal(40, loaded.Left);
        Assert.True(double.IsNaN(loaded.Top));
        Assert.Equal(["/cpu/0/load/0"], loaded.HiddenMetrics);
        Assert.Equal("#112233", loaded.DeviceColors["cpu"]);

        // The second save keeps the first as the backup; a corrupt file is then repaired from it.
        ConfigStore.Save(new AppConfig { RefreshMs = 5000 });
        // Load cannot parse this file, so it falls back to the backup. The backup holds the first
        // save (2000), not the later 5000.
        File.WriteAllText(ConfigStore.Path, "{ not json");
        Assert.Equal(2000, ConfigStore.Load().RefreshMs);
        // Reading the raw file shows that Load also rewrote it from the backup, not just returned
        // the backup's values.
        Assert.Equal(2000, JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigStore.Path), ConfigStore.Options)!.RefreshMs);

        // Every value here is out of range or of the wrong shape, to exercise each repair rule at
        // once.
        File.WriteAllText(ConfigStore.Path, """
            { "RefreshMs": 50, "Opacity": 5, "Scale": 0.1, "MaxColumns": 40, "Left": "Infinity",
              "HiddenMetrics": null, "DeviceColors": { "cpu": "red" },
              "CrosshairEnabled": true, "CrosshairRiskAcknowledged": true, "CrosshairSize": 4, "CrosshairThickness": 8 }
            """);
        // Traced: RefreshMs 50 → 250, Opacity 5 → 1.0, Scale 0.1 → 0.7, MaxColumns 40 → 12, Left
        // "Infinity" → NaN, and a null list → empty. The colour "red" is dropped because it is not
        // six-digit hex. Thickness 8 is cut to the size of 4. The crosshair stays off because no
        // display id is given.
        var clamped = ConfigStore.Load();
        Assert.Equal(250, clamped.RefreshMs);
        Assert.Equal(1.0, clamped.Opacity);
        Assert.Equal(0.7, clamped.Scale);
        Assert.Equal(12, clamped.MaxColumns);
        Assert.True(double.IsNaN(clamped.Left));
        Assert.Empty(clamped.HiddenMetrics);
        Assert.Empty(clamped.DeviceColors);
        Assert.Equal(4, clamped.CrosshairThickness);
        Assert.False(clamped.CrosshairEnabled);
    }

    [Fact]
    public void TransactionPreviewsCommitsAndCancels()
    {
        // The transaction takes Opacity 1 as its committed state. PreviewTo copies the draft onto
        // the target without committing, which leaves the transaction dirty.
        var transaction = new SettingsTransaction(new AppConfig { Opacity = 1 });
        var target = new AppConfig();

        transaction.Draft.Opacity = 0.5;
        transaction.PreviewTo(target);
        Assert.Equal(0.5, target.Opacity);
        Assert.True(transaction.IsDirty);

        // Cancel restores the last committed values to both the target and the draft.
        transaction.CancelTo(target);
        Assert.Equal(1, target.Opacity);
        Assert.Equal(1, transaction.Draft.Opacity);
        Assert.False(transaction.IsDirty);

        transaction.Draft.Scale = 2;
        // After the commit, Scale 2 becomes the baseline, so a later cancel returns to 2 rather
        // than to the starting value.
        transaction.CommitTo(target);
        Assert.False(transaction.IsDirty);
        transaction.Draft.Scale = 1.5;
        transaction.CancelTo(target);
        Assert.Equal(2, target.Scale);
        Assert.Equal(2, transaction.Draft.Scale);
    }

    [Fact]
    public void DeviceToggleKeepsOneReadingPerExclusiveGroup()
    {
        // Load and utility share the processor-load selection group, which is exclusive, so at
        // most one of them may be shown.
        var load = Reading(Descriptor("load", selectionGroup: SensorService.ProcessorLoadSelectionGroup), selected: true);
        var utility = Reading(Descriptor("utility", label: "UTILITY", defaultVisible: false, selectionGroup: SensorService.ProcessorLoadSelectionGroup), selected: false);
        var temperature = Reading(Descriptor("temp", label: "CPU TEMP", kind: MetricKind.Temperature), selected: false);
        var device = new DeviceSelectionViewModel("cpu", "Ryzen", DeviceGlyph.Cpu, "#F0842E", null, (_, _) => { }, null, (_, _) => { });
        device.ReplaceReadings([load, utility, temperature]);

        // IsSelected is null when only some readings are shown, as with 1 of 3 here.
        Assert.Null(device.IsSelected);
        Assert.Equal("1 of 3 shown", device.SelectionSummary);

        // Toggling from a partial selection shows everything, except that within the exclusive
        // group only the member already chosen (load) is kept.
        device.ToggleAll();
        Assert.True(device.IsSelected);
        Assert.True(load.IsSelected && temperature.IsSelected);
        Assert.False(utility.IsSelected);

        // Toggling from all shown hides everything.
        device.ToggleAll();
        Assert.False(device.IsSelected);
        Assert.Equal("Hidden", device.SelectionSummary);

        // After utility is picked while everything is hidden, toggling keeps utility as the
        // group's member and leaves load off.
        utility.IsSelected = true;
        device.ToggleAll();
        Assert.True(device.IsSelected);
        Assert.True(utility.IsSelected);
        Assert.False(load.IsSelected);
    }

    [Fact]
    public void CrosshairNeedsAcknowledgementAndADisplay()
    {
        // The setter refuses to turn the crosshair on until the risk is acknowledged and a display
        // is chosen. Clearing the display or withdrawing the acknowledgement turns it back off.
        var settings = new EditableSettings { CrosshairEnabled = true };
        Assert.False(settings.CrosshairEnabled);

        settings.CrosshairRiskAcknowledged = true;
        settings.CrosshairEnabled = true;
        Assert.False(settings.CrosshairEnabled);

        settings.CrosshairDisplayId = @"\\.\DISPLAY1";
        settings.CrosshairEnabled = true;
        Assert.True(settings.CrosshairEnabled);

        settings.CrosshairDisplayId = "";
        Assert.False(settings.CrosshairEnabled);
        settings.CrosshairDisplayId = @"\\.\DISPLAY1";
        settings.CrosshairEnabled = true;
        settings.CrosshairRiskAcknowledged = false;
        Assert.False(settings.CrosshairEnabled);
    }

    /// <summary>
    /// The display number comes from the device name when there is one (DISPLAY2 → "Display 2" at
    /// ordinal 0). Otherwise it is the ordinal plus one (2 → "Display 3"). A blank monitor name and
    /// a 0 × 0 size get fallback text.
    /// </summary>
    [Theory]
    [InlineData(@"\\.\DISPLAY2", "DELL U2720Q", 3840, 2160, 60, true, 0, "Display 2 — DELL U2720Q — 3840 × 2160 @ 60 Hz (Primary)")]
    [InlineData("", " ", 0, 0, 1, false, 2, "Display 3 — Unknown monitor — Resolution unavailable")]
    public void GamingDisplayIsNamedFromItsSpec(string deviceName, string monitor, int width, int height, int hz, bool primary, int ordinal, string expected)
    {
        var display = new DisplaySpec("stable", deviceName, monitor, "Adapter", primary, 0, 0, width, height, hz);

        Assert.Equal(expected, new GamingDisplayOptionViewModel("stable", display, ordinal).DisplayName);
    }

    [Fact]
    public void VisibilityIsStoredOnlyWhereItDiffersFromTheDefault()
    {
        var settings = new EditableSettings();

        // An id is stored only when it differs from its default: default-visible readings go to
        // HiddenMetrics and default-hidden ones to ShownMetrics. Setting a reading back to its
        // default removes its entry.
        settings.SetMetricVisible("shown-by-default", defaultVisible: true, visible: false);
        settings.SetMetricVisible("hidden-by-default", defaultVisible: false, visible: true);
        Assert.Equal(["shown-by-default"], settings.HiddenMetrics);
        Assert.Equal(["hidden-by-default"], settings.ShownMetrics);
        Assert.False(settings.IsMetricVisible("shown-by-default", true));
        Assert.True(settings.IsMetricVisible("hidden-by-default", false));

        settings.SetMetricVisible("shown-by-default", defaultVisible: true, visible: true);
        Assert.Empty(settings.HiddenMetrics);
        // A hidden entry only matters for readings that are visible by default.
        Assert.False(settings.IsMetricVisible("other", defaultVisible: false));
    }

    [Fact]
    public void ReadingGroupsComeInSourceKindPerCoreStaticOrder()
    {
        // The readings are given out of order so the test can show that Build reorders them. The
        // exclusive group comes first, then load, temperature, the collapsed per-core group with
        // its count, and static readings last. "CORE AVG" counts as plain load, while "CORE 1
        // LOAD" is per-core.
        var readings = new[]
        {
            Reading(Descriptor("count", label: "CORES", kind: MetricKind.Count), true),
            Reading(Descriptor("core1", label: "CORE 1 LOAD"), true),
            Reading(Descriptor("temp", label: "CPU TEMP", kind: MetricKind.Temperature), true),
            Reading(Descriptor("avg", label: "CORE AVG"), true),
            Reading(Descriptor("load", selectionGroup: "g"), true),
        };

        var groups = ReadingGroupViewModel.Build(readings);

        Assert.Equal(["Load source", "Load", "Temperature", "Per-core load (1)", "Static information"], groups.Select(group => group.HeaderText));
        Assert.True(groups[0].IsExclusive);
        Assert.False(groups[3].IsExpanded);
    }

    /// <summary>
    /// Only "#" followed by six hex digits is accepted, and it comes back upper-cased. Shorthand, a
    /// missing "#", non-hex digits and null all fail with an empty result.
    /// </summary>
    [Theory]
    [InlineData("#00ff7f", true, "#00FF7F")]
    [InlineData("#FFF", false, "")]
    [InlineData("00FF7F0", false, "")]
    [InlineData("#GG0000", false, "")]
    [InlineData(null, false, "")]
    public void DeviceColoursMustBeSixDigitHex(string? value, bool valid, string canonical)
    {
        Assert.Equal(valid, DeviceColorValue.TryCanonicalize(value, out var result));
        Assert.Equal(canonical, result);
    }

    /// <summary>
    /// Names are trimmed. A name that is only whitespace, contains a tab, or is longer than
    /// MaxLength is rejected.
    /// </summary>
    [Theory]
    [InlineData("  Main GPU  ", true, "Main GPU")]
    [InlineData("   ", false, "")]
    [InlineData("a\tb", false, "")]
    public void DeviceNamesAreTrimmedAndChecked(string value, bool valid, string sanitized)
    {
        Assert.Equal(valid, DeviceDisplayNameValue.TrySanitize(value, out var result));
        Assert.Equal(sanitized, result);
        Assert.False(DeviceDisplayNameValue.TrySanitize(new string('x', DeviceDisplayNameValue.MaxLength + 1), out _));
    }

    /// <summary>
    /// Rows: with size 5, thickness 10 is cut to 5. With size 40 it is capped at 8. Size 1 still
    /// allows 3. Thickness 0 is raised to 1.
    /// </summary>
    [Theory]
    [InlineData(10, 5, 5)]
    [InlineData(10, 40, 8)]
    [InlineData(10, 1, 3)]
    [InlineData(0, 12, 1)]
    public void CrosshairThicknessStaysWithinItsSize(int thickness, int size, int expected)
    {
        Assert.Equal(expected, CrosshairSettingsValue.ClampThickness(thickness, size));
    }

    /// <summary>
    /// A selection view model with a change callback that does nothing.
    /// </summary>
    private static ReadingSelectionViewModel Reading(MetricDescriptor descriptor, bool selected)
        => new(descriptor, selected, (_, _) => { });
}
