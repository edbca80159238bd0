/*
 * Exercises the sensor layer: the background pump that polls hardware and publishes snapshots, the
 * text and scaling attached to each metric, the tracker that decides how fresh a published
 * snapshot is, a one-shot request that hands work to another party, and pure helpers that parse
 * sensor names and classify GPUs, memory and network adapters. Only the two pump tests touch real
 * hardware. They wait on the pump's Ready task before reading its metrics, and every such wait is
 * bounded by Patience. The remaining tests call static helpers or build descriptors through the
 * shared Descriptor factory, which SettingsTests also imports.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using DesktopGauge.Sensors;
using LibreHardwareMonitor.Hardware;

namespace DesktopGauge.Tests;

public class SensorTests
{
    /// <summary>
    /// One generous bound for every wait on the live pump, so a pump that never becomes ready or
    /// never publishes ends the test with a failure instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    [Fact]
    public async Task SensorPumpPublishesLiveCpuLoad()
    {
        using var pump = new SensorPump(250);
        // Published snapshots are queued so the test thread can block on TryTake with a timeout.
        // The handler is attached before Ready is awaited, so a snapshot raised straight after
        // startup is still captured.
        var published = new BlockingCollection<SensorSnapshot>();
        pump.SnapshotReady += published.Add;

        var startup = await pump.Ready.WaitAsync(Patience);
        var metrics = startup.Service.Metrics;
        // Single both finds the processor-time load in the cpu group and asserts there is exactly
        // one. Its Id later indexes the published snapshot.
        var load = metrics.Single(metric => metric.GroupId == "cpu" && metric.Label == SensorService.ProcessorTimeLabel);
        // Per-core load metrics, labelled like "CORE 3 LOAD", must exist alongside the overall
        // load.
        Assert.Contains(metrics, metric => metric.GroupId == "cpu" && metric.Label.StartsWith("CORE ") && metric.Label.EndsWith(" LOAD"));

        Assert.True(published.TryTake(out var snapshot, Patience));
        Assert.Equal(SnapshotFreshness.Fresh, snapshot.Freshness);
        // The reading's Value is nullable, and `!.Value` throws when it is empty, so an
        // unavailable reading fails the test. A present reading must be a percentage between 0 and
        // 100.
        Assert.InRange(snapshot[load.Id].Value!.Value, 0, 100);
    }

    [Fact]
    public async Task ComputerSpecsComeFromTheSensorThread()
    {
        using var pump = new SensorPump(250);
        await pump.Ready.WaitAsync(Patience);

        // Specs are requested through the pump only after Ready has completed, and the result is
        // bounded by the same Patience.
        var specs = await pump.LoadComputerSpecsAsync().WaitAsync(Patience);

        Assert.Contains(specs, spec => spec.Category == "System" && spec.Label == "Operating system");
        // The processor line must end with the logical processor count seen by the runtime. On a
        // machine with 16 threads, for example, it ends in "/ 16 threads".
        Assert.Contains(specs, spec => spec.Category == "Processor"
            && spec.Value.EndsWith($"/ {Environment.ProcessorCount} threads"));
    }

    /// <summary>
    /// All texts are expected to end with the same hardware-sensor sentence because every row
    /// passes Provenance.HardwareSensor. The rows show that the group id is weighed before the
    /// label: the same "CPU TEMP" gets motherboard text under "board" and CPU text under "cpu".
    /// </summary>
    [Theory]
    // A GPU group's "CORE" label stays with the GPU text although IsCpu matches "CORE ".
    [InlineData("/gpu-nvidia/0", "NVIDIA GeForce RTX 4070", "CORE TEMP", MetricKind.Temperature, "How hot the main graphics chip is.")]
    // A motherboard "CPU TEMP" stays with the motherboard text.
    [InlineData("board", "Motherboard (NCT6798D)", "CPU TEMP", MetricKind.Temperature, "How hot the named area of the motherboard is.")]
    [InlineData("cpu", "Ryzen 7 7800X3D", "CPU TEMP", MetricKind.Temperature, "The overall temperature reported for the CPU.")]
    [InlineData("storage-volume:C:", "Drive C:", "FREE", MetricKind.Memory, "How much empty space is left on this drive.")]
    [InlineData("storage-volume:C:", "Drive C:", "USED", MetricKind.Percent, "What percentage of this drive is currently filled.")]
    [InlineData("storage-volume:C:", "Drive C:", "CAPACITY", MetricKind.Memory, "The total amount of data this drive can hold.")]
    [InlineData("storage-sensor/nvme/0", "SAMSUNG 990 PRO", "TEMP", MetricKind.Temperature, "How hot the physical drive is.")]
    public void ExplanationFollowsTheOrderedCases(string groupId, string groupLabel, string label, MetricKind kind, string meaning)
    {
        var text = SensorExplanation.Describe(groupId, groupLabel, label, kind, Provenance.HardwareSensor);

        // The provenance sentence is appended to the meaning after a single space.
        Assert.Equal(meaning + " It comes directly from a sensor inside the hardware.", text);
    }

    /// <summary>
    /// Normalise turns a value into a 0 to 1 level of concern. Traced rows: HigherIsWorse on 0..100
    /// gives 50 → 0.5. A value of 150 clamps to 1, and 10 below a minimum of 20 clamps to 0.
    /// LowerIsWorse on 0..1000 gives 100 → 1 − 0.1 = 0.9. Neutral stays at 0 even at its maximum.
    /// An empty 0..0 range gives 0.
    /// </summary>
    [Theory]
    [InlineData(MetricScaleBehavior.HigherIsWorse, 0, 100, 50, 0.5)]
    [InlineData(MetricScaleBehavior.HigherIsWorse, 0, 100, 150, 1)]
    [InlineData(MetricScaleBehavior.HigherIsWorse, 20, 100, 10, 0)]
    [InlineData(MetricScaleBehavior.LowerIsWorse, 0, 1000, 100, 0.9)]
    [InlineData(MetricScaleBehavior.Neutral, 0, 16, 16, 0)]
    [InlineData(MetricScaleBehavior.HigherIsWorse, 0, 0, 5, 0)]
    public void NormaliseGivesTheLevelOfConcern(MetricScaleBehavior behavior, double min, double max, double value, double expected)
    {
        var descriptor = Descriptor("m", min: min, max: max, scaleBehavior: behavior);

        // The comparison uses 6 decimal places, so floating-point error in results such as 0.9
        // does not fail it.
        Assert.Equal(expected, descriptor.Normalise(value), 6);
    }

    [Fact]
    public void ProvenanceNotePrefersTheReadingsOwnExplanation()
    {
        // An explanation given on the descriptor wins. Without one, ProvenanceNote equals
        // Describe's text for the descriptor's group, label and kind, using OperatingSystem
        // provenance, which is the provenance Descriptor always passes.
        Assert.Equal("Own words.", Descriptor("m", explanation: "Own words.").ProvenanceNote);
        Assert.Equal(
            SensorExplanation.Describe("ram", "Memory", "RAM", MetricKind.Percent, Provenance.OperatingSystem),
            Descriptor("m", groupId: "ram", groupLabel: "Memory", label: "RAM").ProvenanceNote);
    }

    [Fact]
    public void FreshnessTrackerRetainsThenGoesStale()
    {
        var metrics = new[] { Descriptor("a"), Descriptor("b") };
        // With 2, the trace below is: after a good poll, failures one and two keep the last values
        // as RetainedAfterPollFailure, and the third turns the snapshot Stale.
        var tracker = new SensorSnapshotFreshnessTracker(2);
        var good = tracker.RecordSuccess(new SensorSnapshot(new Dictionary<string, MetricReading> { ["a"] = MetricReading.Ok(7) }));
        // Five seconds ahead keeps the publish time apart from the good poll's capture time. A
        // retained snapshot keeps the old CapturedAtUtc but takes this PublishedAtUtc.
        var now = DateTimeOffset.UtcNow.AddSeconds(5);

        var retained = tracker.RecordFailure(metrics, now, "poll threw X");
        Assert.Equal(SnapshotFreshness.RetainedAfterPollFailure, retained.Freshness);
        Assert.Equal(7, retained["a"].Value);
        Assert.Equal(good.CapturedAtUtc, retained.CapturedAtUtc);
        Assert.Equal(now, retained.PublishedAtUtc);
        Assert.Equal(1, retained.ConsecutiveFailures);

        Assert.Equal(SnapshotFreshness.RetainedAfterPollFailure, tracker.RecordFailure(metrics, now, "poll threw X").Freshness);
        // The failure count keeps rising past the limit: it is 3 here after three failures.
        var stale = tracker.RecordFailure(metrics, now, "poll threw X");
        Assert.Equal(SnapshotFreshness.Stale, stale.Freshness);
        Assert.Equal(3, stale.ConsecutiveFailures);
        // Metric "b" was absent from the good poll, yet the failure snapshot still holds a reading
        // for it that carries the failure reason.
        Assert.True(stale.TryGetReading("b", out var reading));
        Assert.Equal("poll threw X", reading.UnavailableReason);

        // A single success resets the failure count to 0 and the freshness to Fresh, even with an
        // empty reading set.
        var fresh = tracker.RecordSuccess(new SensorSnapshot(new Dictionary<string, MetricReading>()));
        Assert.Equal(SnapshotFreshness.Fresh, fresh.Freshness);
        Assert.Equal(0, fresh.ConsecutiveFailures);
    }

    [Fact]
    public void FreshnessTrackerWithoutAGoodPollHasNoData()
    {
        // With no earlier success there is nothing to retain. The result is NoData with no capture
        // time, and each listed metric's reading has no value.
        var snapshot = new SensorSnapshotFreshnessTracker(3).RecordFailure([Descriptor("a")], DateTimeOffset.UtcNow, "poll threw X");

        Assert.Equal(SnapshotFreshness.NoData, snapshot.Freshness);
        Assert.Null(snapshot.CapturedAtUtc);
        Assert.False(snapshot["a"].HasValue);
    }

    [Fact]
    public async Task OneShotRequestIsSharedWhilePending()
    {
        var request = new OneShotWorkRequest<int>();
        var signals = 0;

        // The boolean is a disposed flag (see the next test). Each call runs its signal even when
        // it joins the pending task, so two calls give the same task and two signals.
        var first = request.Request(false, () => signals++);
        var second = request.Request(false, () => signals++);
        Assert.Same(first, second);
        Assert.Equal(2, signals);
        Assert.False(first.IsCompleted);

        // TryComplete runs the work once and completes the shared task. With nothing pending it
        // returns false, and the throwing delegate shows the work is not run.
        Assert.True(request.TryComplete(() => 42));
        Assert.Equal(42, await first);
        Assert.False(request.TryComplete(() => throw new InvalidOperationException("not pending, not run")));
    }

    [Fact]
    public async Task OneShotRequestEndsWhenDisposedOrFailing()
    {
        var request = new OneShotWorkRequest<int>();
        var signalled = false;

        // When disposed, the request returns an already cancelled task and skips the signal.
        var disposed = request.Request(true, () => signalled = true);
        Assert.True(disposed.IsCanceled);
        Assert.False(signalled);

        var failing = request.Request(false, () => { });
        // An exception thrown by the work surfaces when the task is awaited. A new Request
        // afterwards starts a fresh pending task.
        request.TryComplete(() => throw new TimeoutException());
        await Assert.ThrowsAsync<TimeoutException>(() => failing);

        var cancelled = request.Request(false, () => { });
        Assert.True(request.TryCancel());
        Assert.True(cancelled.IsCanceled);
    }

    /// <summary>
    /// Rows show that "Core #n" is read with or without a leading "CPU " or a trailing thread
    /// marker. A name without a number, core 0 and a GPU-prefixed name are all rejected, and a
    /// rejected name leaves 0 in the out value.
    /// </summary>
    [Theory]
    [InlineData("CPU Core #4", true, 4)]
    [InlineData("Core #2 Thread #1", true, 2)]
    [InlineData("CPU Core Max", false, 0)]
    [InlineData("Core #0", false, 0)]
    [InlineData("GPU Core #1", false, 0)]
    public void CoreNumberIsReadFromTheSensorName(string name, bool found, int core)
    {
        Assert.Equal(found, SensorService.TryGetCoreNumber(name, out var number));
        Assert.Equal(core, number);
    }

    /// <summary>
    /// The number is read after "Thread #". A missing marker, or a marker with no digits after it,
    /// gives false and 0.
    /// </summary>
    [Theory]
    [InlineData("CPU Core #2 Thread #1", true, 1)]
    [InlineData("CPU Core #2", false, 0)]
    [InlineData("Core #3 Thread #", false, 0)]
    public void ThreadNumberFollowsTheThreadMarker(string name, bool found, int thread)
    {
        Assert.Equal(found, SensorService.TryGetThreadNumber(name, out var number));
        Assert.Equal(thread, number);
    }

    /// <summary>
    /// Each row pairs a GPU vendor type with a model name and a dedicated memory size in MB. The
    /// dedicated size alone does not decide the answer: 512 counts as integrated while 16384 does
    /// not, and 0 appears on both outcomes.
    /// </summary>
    [Theory]
    [InlineData(HardwareType.GpuIntel, "Intel(R) UHD Graphics 770", 0, true)]
    [InlineData(HardwareType.GpuIntel, "Intel(R) Arc(TM) A770 Graphics", 16384, false)]
    [InlineData(HardwareType.GpuAmd, "AMD Radeon(TM) Graphics", 0, true)]
    [InlineData(HardwareType.GpuAmd, "AMD Radeon RX 7900 XTX Graphics", 0, false)]
    [InlineData(HardwareType.GpuNvidia, "NVIDIA GeForce GT 710", 512, true)]
    [InlineData(HardwareType.GpuNvidia, "NVIDIA GeForce RTX 4090", 0, false)]
    public void IntegratedGpusAreRecognised(HardwareType type, string name, double dedicatedMb, bool integrated)
    {
        Assert.Equal(integrated, SensorService.IsLikelyIntegratedGpu(type, name, dedicatedMb));
    }

    [Fact]
    public void MemoryModulesAreGroupedLargestFirst()
    {
        // Trace: the zero entry is dropped, the two 16384 entries become "2 × 16 GiB", and the
        // 8192 entry becomes "1 × 8 GiB". The larger size is listed first whatever the input
        // order. When only zeros are given, the layout is unknown.
        Assert.Equal("2 × 16 GiB + 1 × 8 GiB", SensorService.FormatMemoryModuleSizes([8192, 16384, 0, 16384]));
        Assert.Equal("Unknown module layout", SensorService.FormatMemoryModuleSizes([0]));
    }

    /// <summary>
    /// For an Up adapter, a speed of 1_000_000_000 is shown as a "1 Gbps" link and a speed of 0
    /// adds nothing. For a Down adapter the speed is ignored.
    /// </summary>
    [Theory]
    [InlineData(OperationalStatus.Up, 1_000_000_000, "Connected · 1 Gbps link")]
    [InlineData(OperationalStatus.Up, 0, "Connected")]
    [InlineData(OperationalStatus.Down, 1_000_000_000, "Down (not connected)")]
    public void NetworkConnectionIsDescribed(OperationalStatus status, long speed, string expected)
    {
        Assert.Equal(expected, SensorService.FormatNetworkConnection(status, speed));
    }

    /// <summary>
    /// Only the first row passes. The same adapter with a blank address, a virtual adapter, a
    /// miniport and a loopback interface are all kept out.
    /// </summary>
    [Theory]
    [InlineData(NetworkInterfaceType.Ethernet, "Ethernet", "Intel(R) Ethernet Controller I225-V", new byte[] { 0, 1, 2, 3, 4, 5 }, true)]
    [InlineData(NetworkInterfaceType.Ethernet, "Ethernet", "Intel(R) Ethernet Controller I225-V", new byte[] { 0, 0, 0, 0, 0, 0 }, false)]
    [InlineData(NetworkInterfaceType.Wireless80211, "vEthernet", "Hyper-V Virtual Ethernet Adapter", new byte[] { 0, 1, 2, 3, 4, 5 }, false)]
    [InlineData(NetworkInterfaceType.Ethernet, "Ethernet 3", "WAN Miniport (IP)", new byte[] { 0, 1, 2, 3, 4, 5 }, false)]
    [InlineData(NetworkInterfaceType.Loopback, "Loopback", "Software Loopback Interface 1", new byte[] { 0, 1, 2, 3, 4, 5 }, false)]
    public void OnlyPhysicalAdaptersEnterTheInventory(NetworkInterfaceType type, string name, string description, byte[] address, bool expected)
    {
        Assert.Equal(expected, SensorService.IsPhysicalNetworkInventoryCandidate(type, name, description, address));
    }

    /// <summary>
    /// This factory is shared with SettingsTests through `using static`. By default it describes a
    /// visible cpu LOAD percentage on 0..100 with unit "%", HigherIsWorse scaling and
    /// OperatingSystem provenance, and tests override only the fields they check.
    /// </summary>
    internal static MetricDescriptor Descriptor(
        string id,
        string groupId = "cpu",
        string groupLabel = "Ryzen 7 7800X3D",
        string label = "LOAD",
        MetricKind kind = MetricKind.Percent,
        double min = 0,
        double max = 100,
        bool defaultVisible = true,
        MetricScaleBehavior scaleBehavior = MetricScaleBehavior.HigherIsWorse,
        string? explanation = null,
        string? selectionGroup = null)
        => new(id, groupId, groupLabel, label, "%", min, max, kind, Provenance.OperatingSystem, defaultVisible,
            scaleBehavior, explanation, selectionGroup);
}
