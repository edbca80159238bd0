/*
 * Builds and serves a metric inventory from LibreHardwareMonitor hardware plus Windows memory,
 * drive-space, GPU scheduler, network-interface and CPU utility counters. The constructor opens
 * only CPU, GPU and network hardware, primes it and runs a first discovery. InitialiseDeferred
 * later enables motherboard, storage and DIMM hardware and rebuilds. Discovery turns sensors into
 * Binding entries, each a MetricDescriptor paired with a read delegate, and sorts hardware into
 * fast and slow update lists. Poll updates hardware, rebuilds whenever the shared _hardwareChanged
 * flag is set, and returns one reading per binding. CaptureComputerSpecs produces a separate,
 * sanitised specification report.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Principal;
using Microsoft.Win32;
using LibreHardwareMonitor.Hardware;

namespace DesktopGauge.Sensors;

/// <summary>
/// Reads CPU, GPU, memory, storage, motherboard and network sensors. CPU and motherboard
/// temperatures need the process to be running elevated and the PawnIO kernel driver to be
/// installed. PawnIO only exposes kernel sensor access to administrators, so without both
/// every CPU temperature reading comes back empty.
/// </summary>
public sealed class SensorService : IDisposable
{
    /// <summary>
    /// Labels for the two CPU load definitions. Both metrics carry ProcessorLoadSelectionGroup,
    /// which marks them as alternatives within one selection group.
    /// </summary>
    internal static readonly string ProcessorTimeLabel = "LOAD";
    internal static readonly string ProcessorUtilityLabel = "UTILITY";
    /// <summary>
    /// Passed as selectionGroup on the LOAD and UTILITY descriptors in DiscoverCpu; no other metric
    /// here uses it.
    /// </summary>
    internal static readonly string ProcessorLoadSelectionGroup = "cpu-load-definition";
    // NDIS filter suffixes that Windows appends to adapter names; stripped from the labels.
    private static readonly string[] NdisFilterSuffixes = ["-QoS", " - QoS", "-WFP", " - WFP", "-Native WiFi", "-Npcap", "-Virtual", "-Packet Scheduler", "-LightWeight Filter"];

    /// <summary>
    /// The dedicated-memory size below which a GPU is classed as integrated.
    /// </summary>
    private const double LikelyIntegratedDedicatedMemoryCeilingMb = 1024;
    /// <summary>
    /// Binary factor for every MB-to-GB conversion here: GPU dedicated memory, VRAM use and SMBIOS
    /// module sizes in MiB. For example, 8192 / 1024 = 8.
    /// </summary>
    private const double MegabytesPerGigabyte = 1024;

    /// <summary>
    /// Its enabled categories change after construction, through the deferred categories and the
    /// temporary PSU probe. Dispose closes it.
    /// </summary>
    private readonly Computer _computer;
    /// <summary>
    /// GPU scheduler data, looked up by hardware name as a temperature and fan fallback, and
    /// refreshed on every poll.
    /// </summary>
    private readonly GpuTelemetry _telemetry;
    /// <summary>
    /// Poll refreshes it first on every call, so Latest is current for both the RAM metrics and
    /// discovery.
    /// </summary>
    private readonly MemoryTelemetry _memoryTelemetry;
    /// <summary>
    /// Every priming, enabling and discovery step is wrapped in Measure or Mark, so its cost lands
    /// in this startup log.
    /// </summary>
    private readonly StartupDiagnostics _startup;
    /// <summary>
    /// Stays null until AdoptCpuUtilisationIfReady takes the background task's result.
    /// _cpuUtilisationResolved limits that adoption to once.
    /// </summary>
    private CpuUtilisation _cpuUtilisation;
    /// <summary>
    /// Started by InitialiseDeferred and null until then, so Poll and Dispose both handle the case
    /// where there is no task.
    /// </summary>
    private Task<CpuUtilisation> _cpuUtilisationTask;
    private bool _cpuUtilisationResolved;
    /// <summary>
    /// The live inventory. RebuildDiscovery swaps in fresh lists instead of clearing these, so a
    /// failed rebuild can put the previous ones back.
    /// </summary>
    private List<Binding> _bindings = [];
    /// <summary>
    /// Hardware here is updated on every poll. _slowHardware is updated only on every
    /// SlowHardwareDivisor-th poll.
    /// </summary>
    private List<IHardware> _fastHardware = [];
    private List<IHardware> _slowHardware = [];
    /// <summary>
    /// Descriptor snapshot of _bindings. It is replaced only after a discovery succeeds.
    /// </summary>
    private IReadOnlyList<MetricDescriptor> _metrics = [];
    /// <summary>
    /// Kept as an int so Interlocked can use it. A value of 1 means hardware or the CPU counter
    /// changed and the next Poll must rebuild; 0 means the inventory is current.
    /// </summary>
    private int _hardwareChanged;
    /// <summary>
    /// Poll counter. Polls 0, 10, 20 and so on also update the slow hardware.
    /// </summary>
    private int _tick;
    /// <summary>
    /// Makes InitialiseDeferred run only once. It is set before the work starts, so even a run that
    /// threw is not repeated.
    /// </summary>
    private bool _deferredInitialised;
    private bool _disposed;
    private const int SlowHardwareDivisor = 10;  // one slow pass per ten polls of the fast hardware
    private string _memoryVendor = string.Empty;  // set by Discover before any labels use it
    /// <summary>
    /// Fixed 0 to 100 Mbps gauge range shared by both network throughput metrics.
    /// </summary>
    private const double NetworkScaleMbps = 100;

    /// <summary>The currently discovered metrics.</summary>
    public IReadOnlyList<MetricDescriptor> Metrics => _metrics;

    /// <summary>Raised after the full hardware inventory changes.</summary>
    public event Action<IReadOnlyList<MetricDescriptor>> DescriptorsChanged;

    /// <summary>
    /// Set once in the constructor from CheckKernelAccess and never rechecked. Add uses it to
    /// choose the wording when a temperature reads zero.
    /// </summary>
    public bool KernelSensorsAvailable { get; }

    /// <summary>Human-readable prerequisite gap, or null when PawnIO is installed and the process is elevated.</summary>
    public string KernelSensorsMessage { get; }

    /// <summary>
    /// Does the startup-critical work synchronously and in order: Windows telemetry, the PawnIO and
    /// elevation check, opening core hardware, two priming updates, disabling history, then a first
    /// discovery without notification.
    /// </summary>
    public SensorService()
    {
        _startup = new StartupDiagnostics();
        _telemetry = _startup.Measure("construct Windows GPU telemetry", () => new GpuTelemetry());
        _memoryTelemetry = _startup.Measure("read Windows memory status", () => new MemoryTelemetry());

        // PawnIO (a signed successor to WinRing0) is what gives LibreHardwareMonitor
        // ring0 access to CPU MSRs. Without it there are no CPU or motherboard temperatures.
        (bool available, string message) = _startup.Measure("check PawnIO and elevation", CheckKernelAccess);
        KernelSensorsAvailable = available;
        KernelSensorsMessage = message;

        _computer = _startup.Measure("construct LibreHardwareMonitor computer", () => new Computer
        {
            IsCpuEnabled         = true,   // temps, load, clocks
            IsGpuEnabled         = true,   // temps, load, VRAM, clocks
            IsMemoryEnabled      = false,  // motherboard, storage and DIMM/SPD sensors are
            IsMotherboardEnabled = false,  // enabled later by InitialiseDeferred, off the
            IsStorageEnabled     = false,  // startup path.
            IsControllerEnabled  = false,
            IsNetworkEnabled     = true,
            IsPsuEnabled         = false,
            IsBatteryEnabled     = false
        });
        // Subscribed before Open, so hardware added while opening also sets the change flag. The
        // reset below clears it once discovery is about to cover that hardware.
        _computer.HardwareAdded += OnHardwareChanged;
        _computer.HardwareRemoved += OnHardwareChanged;
        _startup.Measure("open core hardware (CPU, GPU, network)", _computer.Open);

        // Discovery filters on live values: Super I/O fans above zero, network traffic totals and
        // GPU memory size. The hardware is therefore updated twice before discovery runs.
        UpdateAll("core priming pass 1");
        UpdateAll("core priming pass 2");
        // Runs after priming, so it covers the sensors that exist once the core hardware is open
        // and updated.
        _startup.Measure("disable core sensor history", DisableValueHistory);
        // Gives _telemetry.Find data before discovery decides whether scheduler data can stand in
        // for a missing GPU temperature or fan sensor.
        _startup.Measure("refresh Windows GPU telemetry", _telemetry.Refresh);
        // Hardware events can arrive during construction; the discovery below covers them.
        Interlocked.Exchange(ref _hardwareChanged, 0);
        // notify is false because no handler can be attached to DescriptorsChanged before the
        // constructor returns; callers read Metrics instead.
        _startup.Measure("discover core metrics", () =>
            RebuildDiscovery(false));
        _startup.Mark("core sensors ready; overlay may render");
        _startup.Flush();
    }

    /// <summary>
    /// Adds a reveal mark to the startup log and writes the log out. It touches no sensor state.
    /// </summary>
    public void RecordOverlayReveal()
    {
        _startup.Mark("overlay content revealed");
        _startup.Flush();
    }

    /// <summary>
    /// Brings up the slower sensor categories after startup. It starts the CPU utility counter on a
    /// background task, enables motherboard, storage and DIMM hardware one at a time, primes each
    /// type once, then rebuilds with notification. refreshCore is called between steps so the
    /// caller's own core refresh keeps running during the long stages. Cancellation stops between
    /// steps, and the finally still completes the startup log.
    /// </summary>
    public void InitialiseDeferred(CancellationToken cancellationToken, Action refreshCore)
    {
        // Returns without doing anything after a previous call or after Dispose.
        if (_deferredInitialised || _disposed)
        {
            return;
        }

        _deferredInitialised = true;
        try
        {
            // ??= keeps a task that already exists. Poll picks up the result later through
            // AdoptCpuUtilisationIfReady; nothing here waits for it.
            _cpuUtilisationTask ??= Task.Run(() =>
                _startup.Measure("construct CPU utilisation counter (background)", () => new CpuUtilisation()));

            // Each enable is isolated: a category that throws is logged and the next one is still
            // tried.
            EnableDeferredCategory("enable deferred motherboard sensors", () =>
                _computer.IsMotherboardEnabled = true);
            refreshCore();
            // Returning early here skips the final rebuild. Any HardwareAdded raised by the enable
            // above has already set the change flag, so the next Poll rebuilds instead.
            if (cancellationToken.IsCancellationRequested) return;

            EnableDeferredCategory("enable deferred storage sensors", () =>
                _computer.IsStorageEnabled = true);
            refreshCore();
            if (cancellationToken.IsCancellationRequested) return;

            EnableDeferredCategory("enable deferred DIMM/SPD sensors", () =>
                _computer.IsMemoryEnabled = true);
            refreshCore();
            if (cancellationToken.IsCancellationRequested) return;

            // Runs after all three categories are enabled, because their sensors did not exist
            // when the constructor disabled history.
            _startup.Measure("disable deferred sensor history", DisableValueHistory);
            // Each newly enabled type is updated once before the rebuild, so value-based filters
            // in discovery see real readings.
            UpdateWhere("prime deferred motherboard once", h => h.HardwareType == HardwareType.Motherboard);
            refreshCore();
            UpdateWhere("prime deferred storage once", h => h.HardwareType == HardwareType.Storage);
            refreshCore();
            UpdateWhere("prime deferred memory once", h => h.HardwareType == HardwareType.Memory);
            refreshCore();
            // Enabling categories can raise HardwareAdded. The rebuild below covers that hardware,
            // so the flag is cleared first to avoid a second rebuild on the next poll.
            Interlocked.Exchange(ref _hardwareChanged, 0);
            _startup.Measure("rebuild metrics with deferred hardware", () => RebuildDiscovery(true));
        }
        finally
        {
            // Runs whenever the deferred work has started, including on cancellation and
            // exceptions. The early guard return comes before the try and skips it.
            _startup.Complete();
        }
    }

    /// <summary>
    /// Wraps one category switch. The switch and its timing go through Measure, and any exception
    /// becomes a log mark with its type and message instead of propagating.
    /// </summary>
    private void EnableDeferredCategory(string label, Action enable)
    {
        try
        {
            _startup.Measure(label, enable);
        }
        catch (Exception ex)
        {
            _startup.Mark($"{label} failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Handles both HardwareAdded and HardwareRemoved. It only raises the flag and leaves the
    /// rebuild to the next Poll.
    /// </summary>
    private void OnHardwareChanged(IHardware _)
    {
        Interlocked.Exchange(ref _hardwareChanged, 1);
    }

    /// <summary>
    /// LibreHardwareMonitor keeps a time-window value history for every sensor by default, which
    /// retains every distinct value ever read. This app never reads history, and the overlay runs
    /// for days, so it is disabled on all sensors and sub-hardware after Open.
    /// </summary>
    private void DisableValueHistory()
    {
        // Recursive helper. It clears the window on each sensor, then descends into sub-hardware,
        // so nested nodes such as Super I/O chips under the motherboard are covered.
        void Disable(IHardware hw)
        {
            foreach (ISensor s in hw.Sensors)
            {
                // A sensor that rejects the setting is skipped without stopping the walk.
                try { s.ValuesTimeWindow = TimeSpan.Zero; }
                catch { }
            }
            foreach (IHardware sub in hw.SubHardware)
            {
                Disable(sub);
            }
        }
        // Covers the hardware present now. Hardware added later is handled by the calls in Poll
        // and InitialiseDeferred.
        foreach (IHardware hw in _computer.Hardware)
        {
            Disable(hw);
        }
    }

    /// <summary>
    /// Returns available only when the PawnIO service key exists and the process is in the
    /// Administrators role. A missing driver is reported before missing elevation, so a
    /// non-elevated process without PawnIO gets the install message.
    /// </summary>
    private static (bool available, string message) CheckKernelAccess()
    {
        bool elevated;
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // Any failure while getting the identity counts as not elevated.
            elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            elevated = false;
        }

        bool pawnIoInstalled;
        try
        {
            using RegistryKey service = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\PawnIO");
            // Presence of the service key is the whole test; its values are not read. A registry
            // error counts as not installed.
            pawnIoInstalled = service != null;
        }
        catch
        {
            pawnIoInstalled = false;
        }

        if (!pawnIoInstalled)
        {
            return (false, "PawnIO is not installed. CPU, motherboard, DIMM and drive temperatures will show N/A. Install it once from github.com/namazso/PawnIO.Setup.");
        }

        if (!elevated)
        {
            return (false, "Not running as administrator. PawnIO only grants sensor access to an elevated process, so CPU and motherboard temperatures will show N/A.");
        }

        // A null message marks the fully available state.
        return (true, null);
    }

    /// <summary>
    /// Produces the vendor text used in the RAM group label and in the specs, as vendor plus family
    /// when a family is known. SMBIOS memory devices are checked first, then memory hardware. The
    /// first entry whose family MemoryFamily recognises is returned at once. Otherwise the result
    /// is the first acceptable vendor, or an empty string.
    /// </summary>
    private string BuildMemoryVendorLabel()
    {
        // Accepts only non-empty printable ASCII (codes 32 to 126). This rejects firmware strings
        // that hold control or non-ASCII characters.
        bool IsCleanLabel(string id) => id.Length > 0
            && id.All(c => c >= 32 && c <= 126);

        // The SMBIOS table is the primary source; the SPD memory hardware names are the
        // fallback. The first clean vendor is used when no module family is recognised.
        string firstCleanVendor = string.Empty;
        foreach (MemoryDevice device in _computer.SMBios.MemoryDevices)
        {
            string vendor = (device.ManufacturerName ?? string.Empty).Trim();
            string part = (device.PartNumber ?? string.Empty).Trim();
            // A vendor shorter than 2 or longer than 24 characters skips the whole entry. An
            // unreadable part number is only blanked, so its vendor can still serve as the
            // fallback.
            if (!IsCleanLabel(vendor) || vendor.Length is < 2 or > 24)
            {
                continue;
            }
            if (!IsCleanLabel(part))
            {
                part = string.Empty;
            }

            string family = MemoryFamily(vendor, part);
            if (family != null)
            {
                return $"{vendor} {family}";
            }
            if (firstCleanVendor.Length == 0)
            {
                firstCleanVendor = vendor;
            }
        }

        // Memory-type hardware exists only once InitialiseDeferred sets IsMemoryEnabled.
        // Identifiers containing /ram or /vram are skipped, which leaves the entries named in the
        // vendor - part (#n) form.
        foreach (IHardware spd in _computer.Hardware.Where(h => h.HardwareType == HardwareType.Memory))
        {
            string identifier = spd.Identifier.ToString();
            if (identifier.Contains("/ram", StringComparison.OrdinalIgnoreCase)
                || identifier.Contains("/vram", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A " - " must follow at least one character. For example, "Vendor - PART123 (#1)"
            // gives vendor "Vendor" and, after the instance suffix is cut, part "PART123".
            int split = spd.Name.IndexOf(" - ", StringComparison.Ordinal);
            if (split <= 0)
            {
                continue;
            }

            string vendor = spd.Name[..split].Trim();
            string part = spd.Name[(split + 3)..].Trim();
            int instance = part.IndexOf(" (#", StringComparison.Ordinal);
            if (instance > 0)
            {
                part = part[..instance].Trim();
            }

            if (!IsCleanLabel(vendor) || vendor.Length is < 2 or > 24)
            {
                continue;
            }
            if (!IsCleanLabel(part))
            {
                part = string.Empty;
            }

            string family = MemoryFamily(vendor, part);
            if (family != null)
            {
                return $"{vendor} {family}";
            }
            if (firstCleanVendor.Length == 0)
            {
                firstCleanVendor = vendor;
            }
        }

        // Empty when no source gave a usable vendor. Callers then leave the vendor out of their
        // labels.
        return firstCleanVendor;
    }

    /// <summary>
    /// Maps a vendor and part number to a family name, or null. The single vendor-and-prefix rule
    /// below is the only mapping, and a part under 2 characters always gives null.
    /// </summary>
    private static string MemoryFamily(string vendor, string part)
    {
        if (part.Length < 2)
        {
            return null;
        }

        // Kingston FURY part numbers start with KF.
        if (vendor.StartsWith("Kingston", StringComparison.OrdinalIgnoreCase)
            && part.StartsWith("KF", StringComparison.OrdinalIgnoreCase))
        {
            return "FURY";
        }
        return null;
    }

    /// <summary>
    /// Rebuilds the inventory all-or-nothing. Discover fills fresh lists; on any exception the
    /// previous lists come back, the flag is set again so the rebuild is retried, and the exception
    /// is rethrown. Metrics, and DescriptorsChanged when notify is true, are updated only after
    /// success.
    /// </summary>
    private void RebuildDiscovery(bool notify)
    {
        List<Binding> previousBindings = _bindings;
        List<IHardware> previousFast = _fastHardware;
        List<IHardware> previousSlow = _slowHardware;
        _bindings = [];
        _fastHardware = [];
        _slowHardware = [];
        try
        {
            Discover();
        }
        catch
        {
            _bindings = previousBindings;
            _fastHardware = previousFast;
            _slowHardware = previousSlow;
            // A failed rebuild keeps the old inventory live and leaves the change flag set,
            // so the rebuild is retried on the next poll.
            Interlocked.Exchange(ref _hardwareChanged, 1);
            throw;
        }
        // Creates a new collection, so a list read earlier from Metrics or handed to subscribers
        // is not changed by later rebuilds.
        _metrics = [.. _bindings.Select(b => b.Descriptor)];
        if (!notify)
        {
            return;
        }
        try
        {
            // Handlers receive the same list that Metrics now returns.
            DescriptorsChanged?.Invoke(_metrics);
        }
        catch
        {
            // A subscriber failure must not undo the already-committed inventory.
        }
    }

    /// <summary>
    /// Fills the fresh binding and hardware lists. The memory vendor is computed first because the
    /// RAM group label uses it. Windows memory and drive-space metrics come next, then per-hardware
    /// sensors, then network. GPU visibility is decided across all GPUs up front: with an
    /// integrated and a discrete GPU only the discrete one starts visible, while a lone integrated
    /// GPU is shown.
    /// </summary>
    private void Discover()
    {
        _memoryVendor = BuildMemoryVendorLabel();
        DiscoverOperatingSystemMemory();
        DiscoverDriveSpace();
        IHardware[] gpus = _computer.Hardware.Where(IsGpu).ToArray();
        bool hasLikelyDiscreteGpu = gpus.Any(gpu => !IsLikelyIntegratedGpu(gpu));

        // Hardware types without a case here are neither tracked for updates nor turned into
        // metrics.
        foreach (IHardware hw in _computer.Hardware)
        {
            switch (hw.HardwareType)
            {
                case HardwareType.Cpu:
                    Track(hw, slow: false);
                    DiscoverCpu(hw);
                    break;

                case HardwareType.Memory:
                    // Only poll the memory hardware when it carries DIMM temperatures.
                    if (hw.Sensors.Any(IsDimmTemperature))
                    {
                        Track(hw, slow: false);
                    }
                    DiscoverMemory(hw);
                    break;

                case HardwareType.GpuNvidia:
                case HardwareType.GpuAmd:
                case HardwareType.GpuIntel:
                    Track(hw, slow: false);
                    DiscoverGpu(hw, defaultVisible: !hasLikelyDiscreteGpu || !IsLikelyIntegratedGpu(hw));
                    break;

                case HardwareType.Motherboard:
                    Track(hw, slow: false);
                    // Only Super I/O sub-hardware is discovered. SafeUpdate on the tracked
                    // motherboard recurses, so that sub-hardware is updated along with it.
                    foreach (IHardware sub in hw.SubHardware)
                    {
                        if (sub.HardwareType == HardwareType.SuperIO)
                        {
                            DiscoverSuperIo(sub);
                        }
                    }
                    break;

                case HardwareType.Storage:
                    Track(hw, slow: true);  // one pass per ten; the temperature barely moves
                    DiscoverStorage(hw);
                    break;

                case HardwareType.Network:
                    // Updated every poll so the throughput rates stay current.
                    Track(hw, slow: false);
                    break;
            }
        }

        // Runs after the loop. It picks among the network hardware using traffic totals from
        // values updated before discovery.
        DiscoverNetwork();
    }

    /// <summary>
    /// Adds to whichever list is current. During a rebuild these are the fresh lists
    /// RebuildDiscovery installed.
    /// </summary>
    private void Track(IHardware hw, bool slow) => (slow ? _slowHardware : _fastHardware).Add(hw);

    /// <summary>
    /// Windows can see RAM size and current usage even when every chipset/driver hardware sensor is
    /// absent. These metrics sit in the memory group, labelled with the vendor and installed size.
    /// </summary>
    private void DiscoverOperatingSystemMemory()
    {
        // Latest can be null when Windows memory status is unavailable. The group then has no size
        // and the RAM USED scale falls back to 64. For example, 15.8 GiB shows as "(16GB)" through
        // Math.Ceiling, and that 16 is also the RAM USED maximum.
        MemoryTelemetry.Sample? snapshot = _memoryTelemetry.Latest;
        double installedGib = snapshot?.TotalGiB ?? 0;
        double displayedGib = installedGib > 0 ? Math.Ceiling(installedGib) : 0;
        string group = "Memory";
        if (_memoryVendor.Length > 0)
        {
            group += $" {_memoryVendor}";
        }
        if (displayedGib > 0)
        {
            group += $" ({displayedGib:0}GB)";
        }

        // The reads take _memoryTelemetry.Latest at poll time, so values follow each Refresh while
        // the label and scale stay as they were at discovery.
        AddComputed("/ram/load/0", "ram", group, "RAM", "%",
            0, 100, MetricKind.Percent, Provenance.OperatingSystem, visible: true,
            read: () => _memoryTelemetry.Latest is { } current
                ? MetricReading.Ok(current.LoadPercent)
                : MetricReading.Unavailable("Windows memory status unavailable"));
        AddComputed("/ram/data/0", "ram", group, "RAM USED", "GB",
            0, displayedGib > 0 ? displayedGib : 64, MetricKind.Memory, Provenance.OperatingSystem,
            visible: true, read: () => _memoryTelemetry.Latest is { } current
                ? MetricReading.Ok(current.UsedGiB)
                : MetricReading.Unavailable("Windows memory status unavailable"));
    }

    /// <summary>
    /// Adds four hidden metrics per drive reported by DriveSpaceTelemetry. Their ids are built from
    /// the drive's own MetricIdPrefix, so several drives never collide.
    /// </summary>
    private void DiscoverDriveSpace()
    {
        foreach (DriveSpaceTelemetry drive in DriveSpaceTelemetry.Discover())
        {
            string prefix = drive.MetricIdPrefix, groupId = drive.GroupId, groupLabel = drive.GroupLabel;
            // Percent is the normalized used-capacity value; the GB metrics are scaled to the
            // drive's own total.
            AddComputed(prefix + "/used-percent", groupId, groupLabel, "USED", "%", 0, 100,
                MetricKind.Percent, Provenance.OperatingSystem, visible: false,
                read: drive.ReadUsedPercent);
            AddComputed(prefix + "/free", groupId, groupLabel, "FREE", "GB", 0, drive.TotalGbScale,
                MetricKind.Memory, Provenance.OperatingSystem, visible: false,
                read: drive.ReadFreeGb, scaleBehavior: MetricScaleBehavior.LowerIsWorse);
            AddComputed(prefix + "/used", groupId, groupLabel, "USED SPACE", "GB", 0,
                drive.TotalGbScale, MetricKind.Memory, Provenance.OperatingSystem, visible: false,
                read: drive.ReadUsedGb);
            // Capacity is context, not a health metric, so it is neither better nor worse.
            AddComputed(prefix + "/capacity", groupId, groupLabel, "CAPACITY", "GB", 0,
                drive.TotalGbScale, MetricKind.Memory, Provenance.OperatingSystem, visible: false,
                read: drive.ReadCapacityGb, scaleBehavior: MetricScaleBehavior.Neutral);
        }
    }

    /// <summary>
    /// Case-insensitive substring test, applied to both names and descriptions. Any hit marks the
    /// adapter as virtual, and the substrings are broad: anything containing "tap-" or "tunnel"
    /// matches.
    /// </summary>
    private static bool IsVirtualAdapter(string s) =>
        s.Contains("virtual", StringComparison.OrdinalIgnoreCase)
        || s.Contains("hyper-v", StringComparison.OrdinalIgnoreCase)
        || s.Contains("vmware", StringComparison.OrdinalIgnoreCase)
        || s.Contains("virtualbox", StringComparison.OrdinalIgnoreCase)
        || s.Contains("tunnel", StringComparison.OrdinalIgnoreCase)
        || s.Contains("nordlynx", StringComparison.OrdinalIgnoreCase)
        || s.Contains("tap-", StringComparison.OrdinalIgnoreCase)
        || s.Contains("loopback", StringComparison.OrdinalIgnoreCase)
        || s.Contains("bluetooth", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same style of test, for filter drivers and miniports that appear as separate interfaces.
    /// </summary>
    private static bool IsNetworkFilterAdapter(string text) =>
        text.Contains("WAN Miniport", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Kaspersky", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Packet Scheduler", StringComparison.OrdinalIgnoreCase)
        || text.Contains("LightWeight Filter", StringComparison.OrdinalIgnoreCase)
        || text.Contains("WFP 802.3", StringComparison.OrdinalIgnoreCase)
        || text.Contains("WFP Native", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Network Monitor", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used only for the specs report. An adapter qualifies when it has one of the five Ethernet or
    /// Wi-Fi types, a hardware address of at least 6 bytes that is not all zeros, and no virtual or
    /// filter match in its name or description. Unlike DiscoverNetwork, operational status is not
    /// checked, so a disconnected port is still listed.
    /// </summary>
    internal static bool IsPhysicalNetworkInventoryCandidate(
        NetworkInterfaceType type,
        string name,
        string description,
        IReadOnlyList<byte> physicalAddress)
    {
        bool physicalType = type is
            NetworkInterfaceType.Ethernet
            or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx
            or NetworkInterfaceType.Wireless80211
            or NetworkInterfaceType.GigabitEthernet;
        return physicalType
            && physicalAddress.Count >= 6
            && physicalAddress.Any(value => value != 0)
            && !IsVirtualAdapter(name)
            && !IsVirtualAdapter(description)
            && !IsNetworkFilterAdapter(name)
            && !IsNetworkFilterAdapter(description);
    }

    /// <summary>
    /// Picks one adapter for the DOWN and UP metrics. Windows interfaces that are Up and pass the
    /// filters form a name-to-description map. Network hardware whose name is not in the map is
    /// skipped, except that an empty map lets all network hardware compete. The map is empty when
    /// nothing passed or enumeration failed. The largest uploaded-plus-downloaded total wins, and a
    /// tie keeps the first adapter seen.
    /// </summary>
    private void DiscoverNetwork()
    {
        // Converts bytes per second to megabits: 12,500,000 B/s × 8 / 1,000,000 = 100 Mbps, which
        // fills the NetworkScaleMbps gauge.
        static double ToMbps(double bytesPerSecond) => bytesPerSecond * 8 / 1_000_000;

        // Only real (non-virtual, Up) adapters' counters are shown, and of those only
        // the one with the most total traffic - this also drops adapters that are
        // "Up" but were never actually used this session (common on desktops with
        // several unused ports), not just virtual ones.
        Dictionary<string, string> eligible = new(StringComparer.OrdinalIgnoreCase);
        // Enumeration errors are swallowed and leave the map empty.
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface adapter
                in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                    && adapter.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                    && !IsVirtualAdapter(adapter.Description)
                    && !IsVirtualAdapter(adapter.Name)
                    && !IsNetworkFilterAdapter(adapter.Description)
                    && !IsNetworkFilterAdapter(adapter.Name))
                {
                    // Keyed by adapter name, which the network hardware below is matched on.
                    eligible[adapter.Name] = adapter.Description;
                }
            }
        }
        catch
        {
        }

        IHardware busiestAdapter = null;
        // Starts below zero, so an eligible adapter with zero or missing totals can still be
        // chosen.
        float bestTotal = -1;
        foreach (IHardware net in _computer.Hardware.Where(h => h.HardwareType == HardwareType.Network))
        {
            if (eligible.Count > 0 && !eligible.ContainsKey(net.Name))
            {
                continue;
            }

            float? uploaded = Find(net, SensorType.Data, "Data Uploaded")?.Value;
            float? downloaded = Find(net, SensorType.Data, "Data Downloaded")?.Value;
            float total = (uploaded ?? 0) + (downloaded ?? 0);
            if (total > bestTotal)
            {
                bestTotal = total;
                busiestAdapter = net;
            }
        }

        if (busiestAdapter is null)
        {
            return;
        }

        // The shortened Windows description is the group label when one exists; otherwise the
        // hardware name is used.
        string label = eligible.TryGetValue(busiestAdapter.Name, out string description)
            ? ShortenAdapterName(description)
            : busiestAdapter.Name;

        // This choice holds until the next rebuild, even if traffic later moves to another
        // adapter.
        ISensor down = Find(busiestAdapter, SensorType.Throughput, "Download Speed");
        if (down != null)
        {
            Add(down, "net", label, "DOWN", "Mbps", 0, NetworkScaleMbps, MetricKind.Rate,
                Provenance.OperatingSystem, true, transform: ToMbps);
        }

        ISensor up = Find(busiestAdapter, SensorType.Throughput, "Upload Speed");
        if (up != null)
        {
            Add(up, "net", label, "UP", "Mbps", 0, NetworkScaleMbps, MetricKind.Rate,
                Provenance.OperatingSystem, true, transform: ToMbps);
        }
    }

    /// <summary>
    /// Each NDIS suffix, in array order, cuts the string at its first case-insensitive occurrence
    /// after position 0. Then common product words and (R) and (TM) are removed, double spaces are
    /// collapsed once, and the result is trimmed. For example, "Name Controller-WFP 802.3 MAC
    /// Layer" becomes "Name Controller".
    /// </summary>
    private static string ShortenAdapterName(string name)
    {
        // Network drivers can expose an adapter as parent + NDIS filter, for example
        // "Ethernet 2" followed by "-QoS". Strip that implementation-detail suffix first,
        // then the common product prefix, so the metric label contains only useful space.
        foreach (string suffix in NdisFilterSuffixes)
        {
            int split = name.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            if (split > 0)
            {
                name = name[..split];
            }
        }

        return name
            .Replace(" Network Adapter", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" Ethernet Adapter", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("AQtion ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("(R)", string.Empty)
            .Replace("(TM)", string.Empty)
            .Replace("  ", " ")
            .Trim();
    }

    /// <summary>
    /// Adds the CPU metrics for one processor under its shortened name. Only CPU Total load and the
    /// package temperature start visible. Add ignores an id that is already bound, so order
    /// matters: the first path that reaches a sensor fixes its label. That is why the general
    /// temperature loop further down cannot relabel the CPU TEMP or CCD sensors.
    /// </summary>
    private void DiscoverCpu(IHardware cpu)
    {
        string chip = ShortenCpuName(cpu.Name);

        // Windows % Processor Time: busy time normalized to 0-100%, independent of boost clock.
        ISensor total = Find(cpu, SensorType.Load, "CPU Total");
        if (total != null)
        {
            Add(total, "cpu", chip, ProcessorTimeLabel, "%", 0, 100, MetricKind.Percent,
                Provenance.OperatingSystem,
                visible: true, transform: null,
                explanation: "Windows % Processor Time: busy time normalized to 0–100% and independent of boost clock.",
                selectionGroup: ProcessorLoadSelectionGroup,
                scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
        // Captured in a local so the read closure keeps this instance. It is non-null only after
        // Poll has adopted an available counter, which also sets the flag for the rebuild that
        // reaches this line.
        CpuUtilisation cpuUtilisation = _cpuUtilisation;
        if (cpuUtilisation?.IsAvailable == true)
        {
            AddComputed(
                "/cpu/utility",
                "cpu",
                chip,
                ProcessorUtilityLabel,
                "%",
                0,
                100,
                MetricKind.Percent,
                Provenance.OsUtility,
                visible: false,
                read: () => cpuUtilisation.Read() is { } value
                    ? MetricReading.Ok(value)
                    : MetricReading.Unavailable("processor utility counter returned no value"),
                scaleBehavior: MetricScaleBehavior.HigherIsWorse,
                explanation: "Windows % Processor Utility: the frequency-aware definition used by Task Manager; boost can exceed 100% before Desktop Gauge caps it.",
                selectionGroup: ProcessorLoadSelectionGroup);
        }
        // Per-core load sensors ordered by core number. OrderBy is stable, so sensors for the same
        // core keep the library's order.
        ISensor[] coreLoads = cpu.Sensors
            .Where(sensor => sensor.SensorType == SensorType.Load
                && TryGetCoreNumber(sensor.Name, out _))
            .OrderBy(sensor => CoreNumberOrMax(sensor.Name))
            .ToArray();
        ISensor coreAverage = Find(cpu, SensorType.Load, "CPU Core Average");
        if (coreAverage != null)
        {
            Add(coreAverage, "cpu", chip, "CORE AVG", "%", 0, 100, MetricKind.Percent,
                Provenance.OperatingSystem, visible: false);
        }

        ISensor coreMax = Find(cpu, SensorType.Load, "CPU Core Max");
        if (coreMax != null)
        {
            Add(coreMax, "cpu", chip, "CORE MAX", "%", 0, 100, MetricKind.Percent,
                Provenance.OperatingSystem, visible: false);
        }

        foreach (ISensor load in coreLoads)
        {
            // Cannot fail here, because the filter above already required a core number. For
            // example, "CPU Core #3 Thread #2" becomes "CORE 3 T2 LOAD".
            TryGetCoreNumber(load.Name, out int core);
            string label = TryGetThreadNumber(load.Name, out int thread)
                ? $"CORE {core} T{thread} LOAD"
                : $"CORE {core} LOAD";
            Add(load, "cpu", chip, label, "%", 0, 100, MetricKind.Percent,
                Provenance.OperatingSystem, visible: false);
        }

        // Counts distinct core numbers: eight cores with two threads each give 16 sensors but a
        // count of 8. The closure keeps this count until the next rebuild.
        int physicalCoreCount = coreLoads
            .Select(sensor => CoreNumberOrMax(sensor.Name))
            .Where(number => number != int.MaxValue)
            .Distinct()
            .Count();
        if (physicalCoreCount > 0)
        {
            AddComputed(
                $"{cpu.Identifier}/core-count",
                "cpu",
                chip,
                "CORES",
                string.Empty,
                0,
                Math.Max(physicalCoreCount, 1),
                MetricKind.Count,
                Provenance.OperatingSystem,
                visible: false,
                read: () => MetricReading.Ok(physicalCoreCount),
                scaleBehavior: MetricScaleBehavior.Neutral,
                explanation: "Physical CPU cores inferred from the processor's per-core Windows counters.");
        }

        // Logical processor count as seen by this process, captured at discovery.
        int logicalProcessorCount = Environment.ProcessorCount;
        AddComputed(
            $"{cpu.Identifier}/thread-count",
            "cpu",
            chip,
            "THREADS",
            string.Empty,
            0,
            Math.Max(logicalProcessorCount, 1),
            MetricKind.Count,
            Provenance.OperatingSystem,
            visible: false,
            read: () => MetricReading.Ok(logicalProcessorCount),
            scaleBehavior: MetricScaleBehavior.Neutral,
            explanation: "Logical processors available to Windows, including SMT/Hyper-Threading threads.");

        // Package temperature is the one figure most people know and want on screen.
        // Tctl on Ryzen is not a real die temperature: AMD adds an offset so that the
        // fan curve reacts faster. Desktop shows Tctl/Tdie, with CCD values after it.
        ISensor cpuTemp = FindFirst(cpu, SensorType.Temperature,
            "Core (Tctl/Tdie)", "CPU Package", "Core (Tdie)", "Package");
        if (cpuTemp != null)
        {
            Add(cpuTemp, "cpu", chip, "CPU TEMP", "°C", 0, 95, MetricKind.Temperature,
                Provenance.HardwareSensor, true, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // On multi-CCD chips these are the hot chiplets.
        foreach (ISensor ccd in cpu.Sensors.Where(s => s.SensorType == SensorType.Temperature
            && s.Name.StartsWith("CCD", StringComparison.OrdinalIgnoreCase)
            && !s.Name.Contains("Max", StringComparison.OrdinalIgnoreCase)
            && !s.Name.Contains("Average", StringComparison.OrdinalIgnoreCase)))
        {
            // For example, "CCD1 (Tdie)" becomes "CCD1". Aggregate CCD sensors whose names contain
            // Max or Average were excluded by the filter above.
            string label = ccd.Name.Replace(" (Tdie)", string.Empty).Trim().ToUpperInvariant();
            Add(ccd, "cpu", chip, label, "°C", 0, 95, MetricKind.Temperature,
                Provenance.HardwareSensor, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // Intel exposes ordinary DTS Core #N sensors (unlike AMD's Tdie/Tctl exceptions). Keep
        // them in the CPU folder among the other hidden per-core metrics for symmetry.
        foreach (ISensor temperature in cpu.Sensors
            .Where(sensor => sensor.SensorType == SensorType.Temperature)
            .OrderBy(sensor => sensor.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Per-core temperatures get CORE n (Tn) TEMP labels, and others get
            // ShortSensorCaption. Sensors already bound above are skipped by Add, so only the
            // remaining ones become new hidden metrics on a 105 °C scale.
            string label = TryGetCoreNumber(temperature.Name, out int core)
                ? TryGetThreadNumber(temperature.Name, out int thread)
                    ? $"CORE {core} T{thread} TEMP"
                    : $"CORE {core} TEMP"
                : ShortSensorCaption(temperature.Name);
            Add(temperature, "cpu", chip, label, "°C", 0, 105,
                MetricKind.Temperature, Provenance.HardwareSensor,
                visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // TryGetCoreNumber rejects names containing GPU or lacking a core number, so only per-core
        // clocks enter the average.
        ISensor[] coreClocks = cpu.Sensors
            .Where(sensor => sensor.SensorType == SensorType.Clock && TryGetCoreNumber(sensor.Name, out _))
            .ToArray();
        if (coreClocks.Length > 0)
        {
            // Averaged at read time over the core clocks that have values. For example, 4000, 4200
            // and NaN MHz read as 4100.
            AddComputed(
                $"{cpu.Identifier}/clock/average",
                "cpu",
                chip,
                "CPU CLOCK",
                "MHz",
                0,
                7000,
                MetricKind.Frequency,
                Provenance.HardwareSensor,
                visible: false,
                read: () => AverageSensorReading(coreClocks, "core clock sensors returned no values"),
                scaleBehavior: MetricScaleBehavior.Neutral);
        }

        // Package power (W) is the summary number; no per-core power metrics are exposed.
        ISensor cpuPower = cpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power
            && s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase));
        // This is the first power sensor whose name contains Package; other CPU power sensors are
        // not added.
        if (cpuPower != null)
        {
            Add(cpuPower, "cpu", chip, "CPU POWER", "W", 0, 400, MetricKind.Power,
                Provenance.HardwareSensor, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
    }

    /// <summary>
    /// Parses the number after the first '#' in names that contain "Core" but not "GPU". Digits are
    /// read up to the first non-digit, and the number must be above zero. "CPU Core #12" gives 12,
    /// while "Core #0", "CPU Core Max" (no '#') and "GPU Core #1" give false. It is used for
    /// temperature and clock names as well as loads.
    /// </summary>
    internal static bool TryGetCoreNumber(string sensorName, out int coreNumber)
    {
        coreNumber = 0;
        if (!sensorName.Contains("Core", StringComparison.OrdinalIgnoreCase)
            || sensorName.Contains("GPU", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        int start = sensorName.IndexOf('#');
        if (start < 0 || start + 1 >= sensorName.Length)
        {
            return false;
        }
        int end = start + 1;
        while (end < sensorName.Length && char.IsDigit(sensorName[end]))
        {
            end++;
        }
        // int.TryParse also rejects digit runs too long for an int.
        return end > start + 1 && int.TryParse(
            sensorName.AsSpan(start + 1, end - start - 1),
            out coreNumber) && coreNumber > 0;
    }

    // Reads the thread number that follows "Thread", as in "Core #N Thread #M".
    internal static bool TryGetThreadNumber(string sensorName, out int threadNumber)
    {
        // Looks for the first '#' after the first "Thread". "Core #2 Thread #1" gives 1; a name
        // without "Thread", or with thread number 0, gives false.
        threadNumber = 0;
        int threadMarker = sensorName.IndexOf("Thread", StringComparison.OrdinalIgnoreCase);
        if (threadMarker < 0)
        {
            return false;
        }
        int start = sensorName.IndexOf('#', threadMarker);
        if (start < 0 || start + 1 >= sensorName.Length)
        {
            return false;
        }
        int end = start + 1;
        while (end < sensorName.Length && char.IsDigit(sensorName[end]))
        {
            end++;
        }
        return end > start + 1 && int.TryParse(
            sensorName.AsSpan(start + 1, end - start - 1),
            out threadNumber) && threadNumber > 0;
    }

    // Aggregate sensors have no physical core number and must not be discovered as CORE 0.
    private static int CoreNumberOrMax(string sensorName)
    {
        // int.MaxValue sorts such sensors last and lets the counting code filter them out.
        return TryGetCoreNumber(sensorName, out int core) ? core : int.MaxValue;
    }

    /// <summary>
    /// Strips CPU and Core prefixes and the Tctl/Tdie suffixes, upper-cases the rest and keeps at
    /// most 18 characters. For example, "CPU Package" becomes "PACKAGE".
    /// </summary>
    private static string ShortSensorCaption(string sensorName)
    {
        string caption = sensorName
            .Replace("CPU ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("Core ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" (Tctl/Tdie)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" (Tdie)", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToUpperInvariant();
        return caption.Length <= 18 ? caption : caption[..18].TrimEnd();
    }

    /// <summary>
    /// GPU variant that removes only "GPU ". For example, "GPU Hot Spot" becomes "HOT SPOT".
    /// </summary>
    private static string ShortGpuSensorCaption(string sensorName)
    {
        string caption = sensorName
            .Replace("GPU ", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToUpperInvariant();
        return caption.Length <= 18 ? caption : caption[..18].TrimEnd();
    }

    /// <summary>
    /// Ranks fallback GPU temperatures, where lower is preferred: any name containing Core is 0,
    /// Hot Spot is 1, Memory is 2 and anything else is 3. DiscoverGpu breaks ties by name.
    /// </summary>
    internal static int TemperaturePreference(string sensorName)
    {
        if (sensorName.Contains("Core", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (sensorName.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }
        return sensorName.Contains("Memory", StringComparison.OrdinalIgnoreCase) ? 2 : 3;
    }

    /// <summary>
    /// Averages only sensors with a non-NaN value. An empty list, or one where every value is
    /// missing, gives Unavailable with the caller's reason.
    /// </summary>
    private static MetricReading AverageSensorReading(
        IReadOnlyList<ISensor> sensors,
        string unavailableReason)
    {
        double sum = 0;
        int count = 0;
        foreach (ISensor sensor in sensors)
        {
            if (sensor.Value is { } value && !float.IsNaN(value))
            {
                sum += value;
                count++;
            }
        }

        return count > 0
            ? MetricReading.Ok(sum / count)
            : MetricReading.Unavailable(unavailableReason);
    }

    /// <summary>
    /// Each DIMM temperature becomes a hidden metric in a shared Memory Modules group, labelled
    /// with the upper-cased sensor name on a 0 to 90 °C scale.
    /// </summary>
    private void DiscoverMemory(IHardware mem)
    {
        // DIMM temperatures from the SPD sensors.
        foreach (ISensor sensor in mem.Sensors.Where(IsDimmTemperature))
        {
            Add(sensor, "dimm", "Memory Modules", sensor.Name.ToUpperInvariant(),
                "°C", 0, 90, MetricKind.Temperature, Provenance.HardwareSensor,
                visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
    }

    /// <summary>
    /// Case-insensitive prefix match. It decides both whether memory hardware is tracked and which
    /// of its sensors become metrics.
    /// </summary>
    private static bool IsDimmTemperature(ISensor sensor) =>
        sensor.SensorType == SensorType.Temperature
        && sensor.Name.StartsWith("DIMM", StringComparison.OrdinalIgnoreCase);

    private static bool IsGpu(IHardware hardware) =>
        hardware.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    /// <summary>
    /// Dedicated memory in MB from the D3D total, falling back to the library's own total, or 0
    /// when neither exists or has a value. Zero means unknown throughout: it never marks a GPU as
    /// integrated and it suppresses the VRAM metric.
    /// </summary>
    private static double DedicatedGpuMemoryMb(IHardware gpu)
    {
        return Find(gpu, SensorType.SmallData, "D3D Dedicated Memory Total")?.Value
            ?? Find(gpu, SensorType.SmallData, "GPU Memory Total")?.Value
            ?? 0;
    }

    /// <summary>
    /// Overload that reads the type, name and dedicated memory from the hardware node.
    /// </summary>
    private static bool IsLikelyIntegratedGpu(IHardware gpu) =>
        IsLikelyIntegratedGpu(gpu.HardwareType, gpu.Name, DedicatedGpuMemoryMb(gpu));

    /// <summary>
    /// Classifies by name first, then by memory. GpuIntel without Arc in the name is integrated.
    /// GpuAmd named Radeon ... Graphics without " RX " or " Pro " is integrated. Otherwise,
    /// dedicated memory above 0 and below 1024 MB counts as integrated: 512 MB gives true, while
    /// 8192 MB or an unknown 0 gives false.
    /// </summary>
    internal static bool IsLikelyIntegratedGpu(HardwareType hardwareType, string name, double dedicatedMb)
    {
        // Intel parts other than Arc are integrated.
        if (hardwareType == HardwareType.GpuIntel
            && !name.Contains("Arc", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // AMD APUs report as "Radeon ... Graphics" without an RX or Pro model.
        if (hardwareType == HardwareType.GpuAmd
            && name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            && name.Contains("Graphics", StringComparison.OrdinalIgnoreCase)
            && !name.Contains(" RX ", StringComparison.OrdinalIgnoreCase)
            && !name.Contains(" Pro ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return dedicatedMb > 0 && dedicatedMb < LikelyIntegratedDedicatedMemoryCeilingMb;
    }

    /// <summary>
    /// The same rule Discover applies inline. With no likely discrete GPU, every GPU is visible;
    /// otherwise only GPUs not classed as integrated are.
    /// </summary>
    internal static bool IsGpuVisibleByDefault(
        bool hasLikelyDiscreteGpu,
        HardwareType hardwareType,
        string name,
        double dedicatedMb)
    {
        return !hasLikelyDiscreteGpu || !IsLikelyIntegratedGpu(hardwareType, name, dedicatedMb);
    }

    /// <summary>
    /// Adds one GPU's metrics under its name plus memory size. Load, the primary temperature and
    /// VRAM use the caller's visibility; the rest start hidden. The primary temperature comes from
    /// the GPU Core sensor, else the best-ranked other temperature, else scheduler data, else a
    /// placeholder that is always unavailable.
    /// </summary>
    private void DiscoverGpu(IHardware gpu, bool defaultVisible)
    {
        double dedicatedMB = DedicatedGpuMemoryMb(gpu);
        string identifier = gpu.Identifier.ToString();
        string name = ShortenGpuName(gpu.Name);

        // Add memory size to the name if discoverable, in GB for large cards (eg an 8 GB
        // discrete card reports 8192 MB) and MB for small ones, so an adaptive/shared-memory
        // GPU with a small dedicated allocation is shown as "GPU (128MB)" rather than "GPU (0GB)".
        if (dedicatedMB >= MegabytesPerGigabyte)
        {
            // For example, 12288 MB gives "(12GB)", and 6000 MB gives 5.86, which rounds to
            // "(6GB)".
            name += $" ({Math.Round(dedicatedMB / MegabytesPerGigabyte):0}GB)";
        }
        else if (dedicatedMB >= 128)
        {
            // Sizes from 128 to 1023 MB are shown in MB. Below 128 MB, including an unknown 0,
            // nothing is appended.
            name += $" ({Math.Round(dedicatedMB):0}MB)";
        }

        ISensor coreLoad = Find(gpu, SensorType.Load, "GPU Core")
            ?? Find(gpu, SensorType.Load, "D3D 3D");
        if (coreLoad != null)
        {
            // Provenance follows which sensor was found: the GPU Core sensor counts as hardware,
            // while D3D 3D load counts as driver-reported.
            bool coreSensor = coreLoad.Name == "GPU Core";
            Add(coreLoad, identifier, name, "LOAD", "%", 0, 100, MetricKind.Percent,
                coreSensor ? Provenance.HardwareSensor : Provenance.DriverReported,
                visible: defaultVisible, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        ISensor coreTemp = Find(gpu, SensorType.Temperature, "GPU Core");
        // Computed only when there is no GPU Core temperature. Candidates are ranked by
        // TemperaturePreference, then by name, so a Hot Spot sensor beats a Memory one.
        ISensor fallbackTemp = coreTemp is null
            ? gpu.Sensors
                .Where(sensor => sensor.SensorType == SensorType.Temperature)
                .OrderBy(sensor => TemperaturePreference(sensor.Name))
                .ThenBy(sensor => sensor.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()
            : null;
        if (coreTemp != null)
        {
            Add(coreTemp, identifier, name, "TEMP", "°C", 0, 100, MetricKind.Temperature,
                Provenance.HardwareSensor, visible: defaultVisible,
                scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
        else if (fallbackTemp is not null)
        {
            string label = fallbackTemp.Name.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase)
                ? "HOTSPOT"
                : fallbackTemp.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase)
                    ? "VRAM TEMP"
                    : ShortGpuSensorCaption(fallbackTemp.Name);
            Add(fallbackTemp, identifier, name, label, "°C", 0, 115,
                MetricKind.Temperature, Provenance.HardwareSensor,
                visible: defaultVisible, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
        else if (_telemetry.Find(gpu.Name) is { TemperatureC: double temperature })
        {
            // Registered only if scheduler data has a temperature now. The closure looks the GPU
            // up by name again on each read, so a value that later goes missing reads as
            // Unavailable.
            string gpuName = gpu.Name;
            AddComputed($"{identifier}/temperature/d3dkmt", identifier, name,
                "TEMP", "°C", 0, 100, MetricKind.Temperature, Provenance.HardwareSensor,
                visible: defaultVisible, read: () =>
                    _telemetry.Find(gpuName) is { TemperatureC: double current }
                        ? MetricReading.Ok(current)
                        : MetricReading.Unavailable("scheduler reported no temperature this cycle"),
                scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
        else
        {
            // Keeps a TEMP metric in the GPU group, with a fixed explanation, when no temperature
            // source exists at all.
            AddUnavailable($"{identifier}/temperature/none", identifier, name,
                "TEMP", "°C", 0, 100, MetricKind.Temperature,
                "Neither this GPU's driver nor the Windows GPU scheduler reports a temperature.",
                defaultVisible);
        }

        // Secondary temperatures start hidden. If the fallback above already bound the same
        // sensor, Add skips it and the earlier label stays.
        ISensor hotspot = Find(gpu, SensorType.Temperature, "GPU Hot Spot");
        if (hotspot != null)
        {
            Add(hotspot, identifier, name, "HOTSPOT", "°C", 0, 110, MetricKind.Temperature,
                Provenance.HardwareSensor, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        ISensor vramTemp = gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature
            && s.Name.Contains("Memory", StringComparison.OrdinalIgnoreCase));
        if (vramTemp != null)
        {
            Add(vramTemp, identifier, name, "VRAM TEMP", "°C", 0, 110, MetricKind.Temperature,
                Provenance.HardwareSensor, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // Catch-all for the remaining temperature sensors, using short captions. Sensors bound
        // above keep their first label.
        foreach (ISensor temperature in gpu.Sensors
            .Where(sensor => sensor.SensorType == SensorType.Temperature)
            .OrderBy(sensor => sensor.Name, StringComparer.OrdinalIgnoreCase))
        {
            Add(temperature, identifier, name, ShortGpuSensorCaption(temperature.Name),
                "°C", 0, 115, MetricKind.Temperature, Provenance.HardwareSensor,
                visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        ISensor coreClock = Find(gpu, SensorType.Clock, "GPU Core");
        if (coreClock != null)
        {
            // The clock is marked driver-reported, unlike the core temperature.
            Add(coreClock, identifier, name, "CLOCK", "MHz", 0, 4000, MetricKind.Frequency,
                Provenance.DriverReported, visible: false, scaleBehavior: MetricScaleBehavior.Neutral);
        }

        // "GPU Package" on recent GeForce cards, otherwise the first board power sensor.
        // This is what the card is actually drawing, which load alone does not show.
        ISensor power = gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power
            && (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                || s.Name.Contains("GPU Power", StringComparison.OrdinalIgnoreCase)
                || s.Name.Contains("Board Power", StringComparison.OrdinalIgnoreCase)))
            ?? gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power);
        // When no power sensor has one of the preferred names, the first power sensor of any name
        // is used.
        if (power != null)
        {
            Add(power, identifier, name, "POWER", "W", 0, 600, MetricKind.Power,
                Provenance.DriverReported, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // VRAM use is shown in GB on a scale from zero to the dedicated memory size.
        ISensor vramUsed = Find(gpu, SensorType.SmallData, "GPU Memory Used")
            ?? Find(gpu, SensorType.SmallData, "D3D Dedicated Memory Used");
        // Needs a known dedicated size for the scale. Readings are converted from MB to GB, so
        // 6144 MB used on an 8192 MB card reads 6 on a 0 to 8 scale.
        if (vramUsed != null && dedicatedMB > 0)
        {
            Add(vramUsed, identifier, name, "VRAM", "GB",
                0, Math.Round(dedicatedMB / MegabytesPerGigabyte, 1),
                MetricKind.Memory, Provenance.DriverReported, visible: defaultVisible,
                transform: mb => mb / MegabytesPerGigabyte,
                scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // Fan percentage is deliberately omitted; RPM is the one physical quantity shared with
        // motherboard fans and remains comparable between fan controllers.
        ISensor fan = gpu.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Fan
            && (string.Equals(s.Name, "GPU", StringComparison.OrdinalIgnoreCase)
                || s.Name.StartsWith("GPU Fan", StringComparison.OrdinalIgnoreCase)));
        // A fan sensor qualifies when its name is exactly "GPU" or starts with "GPU Fan".
        // Otherwise scheduler data is used, if it reports a fan speed right now.
        if (fan != null)
        {
            Add(fan, identifier, name, "FAN", "RPM", 0, 4000, MetricKind.Fan,
                Provenance.HardwareSensor, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
        else if (_telemetry.Find(gpu.Name) is { FanRpm: double rpm })
        {
            string gpuName = gpu.Name;
            AddComputed($"{identifier}/fan/d3dkmt", identifier, name, "FAN", "RPM",
                0, 4000, MetricKind.Fan, Provenance.HardwareSensor, visible: false,
                read: () => _telemetry.Find(gpuName) is { FanRpm: double current }
                    ? MetricReading.Ok(current)
                    : MetricReading.Unavailable("scheduler reported no fan speed this cycle"),
                scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
    }

    /// <summary>
    /// Adds every Super I/O temperature, and each fan that reads above zero at discovery time,
    /// under a Motherboard group naming the shortened chip. A fan reading 0 during discovery is
    /// left out until a later rebuild sees it spinning.
    /// </summary>
    private void DiscoverSuperIo(IHardware sio)
    {
        string chip = ShortenChipName(sio.Name);

        foreach (ISensor temp in sio.Sensors.Where(s => s.SensorType == SensorType.Temperature))
        {
            Add(temp, "board", $"Motherboard ({chip})", temp.Name.ToUpperInvariant(), "°C",
                0, 100, MetricKind.Temperature, Provenance.HardwareSensor,
                visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }

        // Super I/O headers report an absent fan as exactly zero, so those are skipped.
        foreach (ISensor fan in sio.Sensors.Where(s => s.SensorType == SensorType.Fan && s.Value is > 0))
        {
            Add(fan, "board", $"Motherboard ({chip})", fan.Name.ToUpperInvariant(), "RPM",
                0, 3000, MetricKind.Fan, Provenance.HardwareSensor,
                visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
        }
    }

    /// <summary>
    /// Adds one hidden temperature per drive, preferring a sensor named Temperature over Composite
    /// Temperature. A drive with neither adds no metric but stays on the slow update list.
    /// </summary>
    private void DiscoverStorage(IHardware drive)
    {
        ISensor temp = Find(drive, SensorType.Temperature, "Temperature")
            ?? Find(drive, SensorType.Temperature, "Composite Temperature");
        if (temp == null)
        {
            return;
        }

        // The drive identifier makes the group id unique per drive.
        string groupId = $"storage-sensor{drive.Identifier}";
        Add(temp, groupId, ShortenDriveName(drive.Name), "TEMP", "°C", 0, 80, MetricKind.Temperature,
            Provenance.HardwareSensor, visible: false, scaleBehavior: MetricScaleBehavior.HigherIsWorse);
    }

    /// <summary>
    /// Captures stable, user-facing machine identity for the computer specification report.
    /// PSU detection is enabled only for the duration of this capture.
    /// </summary>
    internal IReadOnlyList<ComputerSpecItem> CaptureComputerSpecs()
    {
        // Remembers the setting, so PSU detection is switched back off only if this call switched
        // it on. Toggling a category can add or remove hardware, and the subscribed handlers turn
        // that into a rebuild on the next Poll.
        bool wasPsuEnabled = _computer.IsPsuEnabled;
        bool temporaryProbeFailed = false;
        List<string> powerSupplyNames = [];
        try
        {
            if (!wasPsuEnabled)
            {
                _computer.IsPsuEnabled = true;
            }
            foreach (IHardware psu in _computer.Hardware
                .Where(hardware => hardware.HardwareType == HardwareType.Psu))
            {
                // Each PSU is updated once before its name is read.
                SafeUpdate(psu);
                if (!string.IsNullOrWhiteSpace(psu.Name))
                {
                    powerSupplyNames.Add(psu.Name);
                }
            }
        }
        catch
        {
            // A failure anywhere in the probe keeps any names already collected but records that
            // the probe failed.
            temporaryProbeFailed = true;
        }
        finally
        {
            // Leave the PSU detached from the polling sensor tree.
            if (!wasPsuEnabled)
            {
                try
                {
                    _computer.IsPsuEnabled = false;
                }
                catch
                {
                    temporaryProbeFailed = true;
                }
            }
        }

        // When no names were found, psuProbeFailed chooses which of the two Detection messages is
        // shown.
        return BuildComputerSpecs(powerSupplyNames, temporaryProbeFailed);
    }

    /// <summary>
    /// Builds report rows from Windows, the BIOS registry key, library hardware, SMBIOS and network
    /// interfaces. Every row goes through AddSpec, which sanitises all three texts and silently
    /// drops a row with any empty part, so a missing fact simply leaves no row. Duplicate rows are
    /// removed at the end.
    /// </summary>
    private IReadOnlyList<ComputerSpecItem> BuildComputerSpecs(
        IReadOnlyList<string> powerSupplyNames,
        bool psuProbeFailed)
    {
        List<ComputerSpecItem> specs = [];
        void AddSpec(string category, string label, string value)
        {
            // Length caps are 32, 64 and 240 characters; longer text is cut and ends with an
            // ellipsis.
            string safeCategory = SafeSpecText(category, 32);
            string safeLabel = SafeSpecText(label, 64);
            string safeValue = SafeSpecText(value, 240);
            if (safeCategory.Length == 0 || safeLabel.Length == 0 || safeValue.Length == 0)
            {
                return;
            }
            specs.Add(new ComputerSpecItem(safeCategory, safeLabel, safeValue));
        }

        AddSpec(
            "System",
            "Operating system",
            $"{System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim()} · {(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")}");
        string systemVendor = ReadBiosValue("SystemManufacturer");
        string systemModel = ReadBiosValue("SystemProductName");
        // JoinNonEmpty drops blank parts, so a vendor with no model still gives a row, and both
        // missing gives none.
        AddSpec("System", "Computer", JoinNonEmpty(systemVendor, systemModel));
        string biosVendor = ReadBiosValue("BIOSVendor");
        string biosVersion = ReadBiosValue("BIOSVersion");
        AddSpec("System", "BIOS", JoinNonEmpty(biosVendor, biosVersion));
        string boardVendor = ReadBiosValue("BaseBoardManufacturer");
        string boardModel = ReadBiosValue("BaseBoardProduct");
        AddSpec("Motherboard", "Board", JoinNonEmpty(boardVendor, boardModel));

        IHardware[] processors = _computer.Hardware
            .Where(hardware => hardware.HardwareType == HardwareType.Cpu)
            .ToArray();
        for (int index = 0; index < processors.Length; index++)
        {
            IHardware processor = processors[index];
            // Same distinct-core counting as DiscoverCpu. For example, 8 cores with 16 logical
            // processors gives " · 8 cores / 16 threads"; without per-core sensors only the
            // logical count is shown.
            int physicalCoreCount = processor.Sensors
                .Where(sensor => sensor.SensorType == SensorType.Load
                    && TryGetCoreNumber(sensor.Name, out _))
                .Select(sensor => CoreNumberOrMax(sensor.Name))
                .Where(number => number != int.MaxValue)
                .Distinct()
                .Count();
            string topology = physicalCoreCount > 0
                ? $" · {physicalCoreCount} cores / {Environment.ProcessorCount} threads"
                : $" · {Environment.ProcessorCount} logical processors";
            // A single processor is labelled CPU; several are numbered from 1.
            AddSpec(
                "Processor",
                processors.Length == 1 ? "CPU" : $"CPU {index + 1}",
                processor.Name.Trim() + topology);
        }

        IHardware[] graphics = _computer.Hardware.Where(IsGpu).ToArray();
        for (int index = 0; index < graphics.Length; index++)
        {
            IHardware gpu = graphics[index];
            double dedicatedMegabytes = DedicatedGpuMemoryMb(gpu);
            // For example, 8192 MB gives "8 GB", 1536 MB gives "1.5 GB" and 512 MB gives "512 MB".
            // An unknown 0 adds nothing.
            string memoryText = dedicatedMegabytes >= MegabytesPerGigabyte
                ? $" · {dedicatedMegabytes / MegabytesPerGigabyte:0.#} GB dedicated memory"
                : dedicatedMegabytes >= 1
                    ? $" · {dedicatedMegabytes:0} MB dedicated memory"
                    : string.Empty;
            AddSpec("Graphics", $"GPU {index + 1}", gpu.Name.Trim() + memoryText);
        }

        IReadOnlyList<DisplaySpec> displays = DisplayInventory.Discover();
        for (int index = 0; index < displays.Count; index++)
        {
            AddSpec("Displays", $"Display {index + 1}", DisplayInventory.FormatValue(displays[index]));
        }

        // Installed total from Windows with one decimal, e.g. "31.9 GiB", plus the vendor when one
        // is known.
        if (_memoryTelemetry.Latest is { } memory)
        {
            string vendorText = _memoryVendor.Length > 0 ? $" · {_memoryVendor}" : string.Empty;
            AddSpec("Memory", "Installed memory", $"{memory.TotalGiB:0.#} GiB{vendorText}");
        }
        // SMBIOS entries of size 0 are left out.
        MemoryDevice[] modules = [.. _computer.SMBios.MemoryDevices.Where(device => device.Size != 0)];
        if (modules.Length > 0)
        {
            // Memory types are upper-cased, made distinct and sorted, with UNKNOWN excluded.
            // Several types join with " / ".
            string[] moduleTypes = modules
                .Select(device => device.Type.ToString().ToUpperInvariant())
                .Where(type => type.Length > 0 && type != "UNKNOWN")
                .Distinct(StringComparer.Ordinal)
                .OrderBy(type => type, StringComparer.Ordinal)
                .ToArray();
            string vendorText = _memoryVendor.Length > 0 ? $" · {_memoryVendor}" : string.Empty;
            string typeText = moduleTypes.Length > 0 ? $" {string.Join(" / ", moduleTypes)}" : string.Empty;
            AddSpec(
                "Memory",
                "Modules",
                $"{FormatMemoryModuleSizes(modules.Select(device => device.Size))}{typeText}{vendorText}");
            // Distinct non-zero configured speeds in ascending order, e.g. "4800 MT/s / 5600 MT/s"
            // for mixed modules.
            ushort[] speeds = [.. modules.Select(device => device.ConfiguredSpeed)
                .Where(speed => speed > 0)
                .Distinct()
                .Order()];
            if (speeds.Length > 0)
            {
                AddSpec("Memory", "Configured speed", string.Join(" / ", speeds.Select(speed => $"{speed} MT/s")));
            }

            // Distinct printable part numbers only; empty or malformed SMBIOS strings are omitted.
            string[] modelIdentities = modules
                .Select(device => (device.PartNumber ?? string.Empty).Trim())
                .Where(part => part.Length > 0
                    && part.All(character => character >= 32 && character <= 126))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(part => part, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (modelIdentities.Length > 0)
            {
                AddSpec("Memory", "Module model", string.Join(" / ", modelIdentities));
            }
        }

        // One row per motherboard hardware node. There are none until InitialiseDeferred has
        // enabled that category.
        foreach (IHardware motherboard in _computer.Hardware
            .Where(hardware => hardware.HardwareType == HardwareType.Motherboard))
        {
            AddSpec("Motherboard", "Detected board", motherboard.Name);
        }

        // Three outcomes: named PSUs, a failed probe, or no PSU hardware found.
        if (powerSupplyNames.Count > 0)
        {
            for (int index = 0; index < powerSupplyNames.Count; index++)
            {
                AddSpec(
                    "Power Supply",
                    powerSupplyNames.Count == 1 ? "PSU" : $"PSU {index + 1}",
                    powerSupplyNames[index]);
            }
        }
        else if (psuProbeFailed)
        {
            AddSpec("Power Supply", "Detection", "Optional PSU scan could not complete; no model claim is available.");
        }
        else
        {
            AddSpec(
                "Power Supply",
                "Detection",
                "Not software-detectable on this PC; most PSUs expose no digital identity or telemetry.");
        }

        // Numbers the physical drives from 1, in library order.
        int physicalMediaIndex = 0;
        foreach (IHardware drive in _computer.Hardware
            .Where(hardware => hardware.HardwareType == HardwareType.Storage))
        {
            AddSpec("Storage", $"Physical drive {++physicalMediaIndex}", drive.Name);
        }

        foreach (DriveSpaceTelemetry drive in DriveSpaceTelemetry.Discover())
        {
            // Uses decimal units from TotalGbScale. 2000 gives "2 TB (2000 GB)", 1024 gives "1.02
            // TB (1024 GB)" and 512 gives "512 GB".
            string capacity = drive.TotalGbScale >= 1000
                ? $"{drive.TotalGbScale / 1000:0.##} TB ({drive.TotalGbScale:0} GB)"
                : $"{drive.TotalGbScale:0} GB";
            AddSpec("Storage", drive.GroupLabel, $"{capacity} capacity");
        }

        // Network enumeration errors drop only the network section, not the whole report.
        try
        {
            int unnamedAdapterNumber = 0;
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in System.Net.NetworkInformation.NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(IsInventoryNetworkAdapter))
            {
                string connection = FormatNetworkConnection(adapter.OperationalStatus, adapter.Speed);
                // Unnamed adapters get a running number so their rows stay distinct.
                string adapterName = adapter.Name.Length > 0
                    ? adapter.Name
                    : $"Adapter {++unnamedAdapterNumber}";
                AddSpec("Network", adapterName, $"{adapter.Description.Trim()} · {connection}");
            }
        }
        catch
        {
        }

        // Several sources can expose the same fact; the exported list keeps one row for each.
        return [.. specs.DistinctBy(spec => (spec.Category, spec.Label, spec.Value))];
    }

    /// <summary>
    /// Reading the type or hardware address can throw for some interfaces; such adapters are left
    /// out.
    /// </summary>
    private static bool IsInventoryNetworkAdapter(System.Net.NetworkInformation.NetworkInterface adapter)
    {
        try
        {
            return IsPhysicalNetworkInventoryCandidate(
                adapter.NetworkInterfaceType,
                adapter.Name,
                adapter.Description,
                adapter.GetPhysicalAddress().GetAddressBytes());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A status other than Up is shown by its enum name, e.g. "Down (not connected)". Up with a
    /// known speed is shown in Gbps: 1,000,000,000 gives "1 Gbps", 2,500,000,000 gives "2.5 Gbps"
    /// and 100,000,000 gives "0.1 Gbps". A speed of 0 or less gives just "Connected".
    /// </summary>
    internal static string FormatNetworkConnection(
        System.Net.NetworkInformation.OperationalStatus status,
        long speedBitsPerSecond)
    {
        if (status != System.Net.NetworkInformation.OperationalStatus.Up)
        {
            return $"{status} (not connected)";
        }
        return speedBitsPerSecond > 0
            ? $"Connected · {speedBitsPerSecond / 1_000_000_000d:0.##} Gbps link"
            : "Connected";
    }

    /// <summary>Missing/null and empty SMBIOS/DMI strings are represented the same way.</summary>
    private static string ReadBiosValue(string name)
    {
        // Registry.GetValue returns null when the value is absent, which falls to the empty-string
        // case. Multi-string values are joined, and the text is capped at 120 characters before
        // AddSpec applies its own cap.
        try
        {
            object value = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                name,
                null);
            return value switch
            {
                string text => SafeSpecText(text, 120),
                string[] values => SafeSpecText(string.Join(" · ", values), 120),
                _ => string.Empty,
            };
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Joins with " · " after dropping null, empty and whitespace parts. If every part is blank the
    /// result is empty, and AddSpec rejects it.
    /// </summary>
    private static string JoinNonEmpty(params string[] parts)
        => string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Groups the SMBIOS module sizes (in MiB) into a layout such as "2 × 16 GiB". This is a
    /// module inventory; the installed total remains the authoritative aggregate.
    /// </summary>
    internal static string FormatMemoryModuleSizes(IEnumerable<uint> sizesMiB)
    {
        // Groups equal sizes, largest first: 16384, 16384 and 8192 MiB give "2 × 16 GiB + 1 × 8
        // GiB". Zero sizes are ignored, and if nothing is left the result is "Unknown module
        // layout".
        string[] groups = sizesMiB
            .Where(size => size != 0)
            .GroupBy(size => size)
            .OrderByDescending(group => group.Key)
            .Select(group => $"{group.Count()} × {group.Key / MegabytesPerGigabyte:0.#} GiB")
            .ToArray();
        return groups.Length > 0 ? string.Join(" + ", groups) : "Unknown module layout";
    }

    /// <summary>
    /// Drops control characters, collapses runs of spaces to one and trims. Whitespace-only input
    /// gives an empty string. Text over maxLength is cut, trimmed at the end and given "…", so the
    /// output can be one character longer than maxLength. For example, "  A\tB  C " becomes "AB C".
    /// </summary>
    private static string SafeSpecText(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        string safe = new(text.Where(character => !char.IsControl(character)).ToArray());
        safe = string.Join(' ', safe.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
        return safe.Length > maxLength ? safe[..maxLength].TrimEnd() + "…" : safe;
    }

    /// <summary>
    /// Returns the first sensor with the given type whose whole name matches case-insensitively, or
    /// null when none does.
    /// </summary>
    private static ISensor Find(IHardware hw, SensorType type, string name)
    {
        return hw.Sensors.FirstOrDefault(s => s.SensorType == type
            && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries the names in priority order and returns the first match, so an earlier name wins when
    /// several sensors exist.
    /// </summary>
    private static ISensor FindFirst(IHardware hw, SensorType type, params string[] names)
    {
        foreach (string name in names)
        {
            ISensor found = Find(hw, type, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>
    /// Binds a library sensor under its own identifier. An id that is already bound makes the call
    /// a no-op, so the first discovery path to reach a sensor fixes its label and visibility. At
    /// each poll the closure reads the value: missing or NaN gives Unavailable, an exact zero
    /// temperature gives Unavailable with the kernel-access reason, and only then is transform
    /// applied. min and max go only into the descriptor; readings are not clamped.
    /// </summary>
    private void Add(ISensor sensor, string groupId, string groupLabel,
        string label, string unit, double min, double max, MetricKind kind,
        Provenance provenance, bool visible, Func<double, double> transform = null,
        string explanation = null, string selectionGroup = null,
        MetricScaleBehavior scaleBehavior = MetricScaleBehavior.HigherIsWorse)
    {
        string id = sensor.Identifier.ToString();
        if (_bindings.Any(b => b.Descriptor.Id == id))
        {
            return;  // the same sensor can be reached from more than one discovery path
        }

        var descriptor = new MetricDescriptor(id, groupId, groupLabel, label,
            unit, min, max, kind, provenance, visible, scaleBehavior, explanation,
            selectionGroup);
        _bindings.Add(new Binding(descriptor, () =>
        {
            float? value = sensor.Value;
            if (value is null || float.IsNaN(value.Value))
            {
                return MetricReading.Unavailable("sensor returned no value");
            }
            double result = value.Value;

            // Temperatures read exactly zero when we lack access. Surface that as
            // Unavailable rather than a cold reading.
            if (kind == MetricKind.Temperature && result == 0)
            {
                // When kernel access looked available, a zero is reported as a plain read failure.
                // Otherwise the constructor's prerequisite message is shown.
                string reason = KernelSensorsAvailable
                    ? "sensor read failed"
                    : KernelSensorsMessage ?? "kernel sensor access unavailable";
                return MetricReading.Unavailable(reason);
            }

            return MetricReading.Ok(transform is null ? result : transform(result));
        }));
    }

    /// <summary>
    /// Like Add, but for values not backed by one sensor: the caller supplies the id and a read
    /// delegate that builds its own MetricReading. The same first-wins duplicate check applies.
    /// </summary>
    private void AddComputed(
        string id,
        string groupId,
        string groupLabel,
        string label,
        string unit,
        double min,
        double max,
        MetricKind kind,
        Provenance provenance,
        bool visible,
        Func<MetricReading> read,
        MetricScaleBehavior scaleBehavior = MetricScaleBehavior.HigherIsWorse,
        string explanation = null,
        string selectionGroup = null)
    {
        if (_bindings.Any(b => b.Descriptor.Id == id))
        {
            return;
        }

        _bindings.Add(new Binding(
            new MetricDescriptor(
                id,
                groupId,
                groupLabel,
                label,
                unit,
                min,
                max,
                kind,
                provenance,
                visible,
                scaleBehavior,
                explanation,
                selectionGroup),
            read));
    }

    /// <summary>
    /// Registers a metric whose every read is Unavailable with the given reason. Its provenance and
    /// scale behaviour are fixed.
    /// </summary>
    private void AddUnavailable(
        string id,
        string groupId,
        string groupLabel,
        string label,
        string unit,
        double min,
        double max,
        MetricKind kind,
        string reason,
        bool visible)
    {
        if (_bindings.Any(b => b.Descriptor.Id == id))
        {
            return;
        }

        var descriptor = new MetricDescriptor(
            id,
            groupId,
            groupLabel,
            label,
            unit,
            min,
            max,
            kind,
            Provenance.HardwareSensor,
            visible,
            MetricScaleBehavior.HigherIsWorse,
            null,
            null);
        _bindings.Add(new Binding(descriptor, () => MetricReading.Unavailable(reason)));
    }

    /// <summary>
    /// Each replacement removes every occurrence. For example, "X(R) Y(TM) Processor" becomes "X
    /// Y".
    /// </summary>
    private static string ShortenCpuName(string name)
    {
        // Keep this short: the string is a window folder title, and long names like
        // "13th Gen Intel Core i7-13700F" make the card far too wide.
        // The replacements are case-sensitive, so only the exact spellings shown are removed.
        return name
            .Replace("AMD ", string.Empty)
            .Replace("Intel ", string.Empty)
            .Replace("(R)", string.Empty)
            .Replace("(TM)", string.Empty)
            .Replace(" Processor", string.Empty)
            .Trim();
    }

    private static string ShortenGpuName(string name)
    {
        // Vendor prefixes are kept, since models repeat across generations and the
        // prefix also identifies integrated parts.
        return name
            .Replace("(TM)", string.Empty)
            .Replace("(R)", string.Empty)
            .Trim();
    }

    /// <summary>
    /// Removes the vendor word wherever it appears, case-sensitively, then trims.
    /// </summary>
    private static string ShortenChipName(string name)
    {
        return name.Replace("Nuvoton ", string.Empty).Trim();
    }

    /// <summary>
    /// Keeps at most the first 14 characters, trims again and upper-cases the result for the group
    /// label.
    /// </summary>
    private static string ShortenDriveName(string name)
    {
        string trimmed = name.Trim();
        return trimmed.Length <= 14 ? trimmed.ToUpperInvariant()
            : trimmed[..14].Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Goes through the top-level hardware; sub-hardware is reached through SafeUpdate's recursion.
    /// </summary>
    private void UpdateAll(string label) => UpdateWhere(label, static _ => true);

    /// <summary>
    /// Updates the matching hardware inside one measured step. Any single node that takes 1 ms or
    /// more is also recorded under its type and name.
    /// </summary>
    private void UpdateWhere(string label, Func<IHardware, bool> include)
    {
        _startup.Measure(label, () =>
        {
            foreach (IHardware hardware in _computer.Hardware)
            {
                if (!include(hardware))
                {
                    continue;
                }
                var child = System.Diagnostics.Stopwatch.StartNew();
                SafeUpdate(hardware);
                child.Stop();
                if (child.Elapsed.TotalMilliseconds >= 1)
                {
                    _startup.Record($"{label}: {hardware.HardwareType} {hardware.Name}", child.Elapsed);
                }
            }
        });
    }

    /// <summary>
    /// Updates a hardware node and its sub-hardware. A failure in one provider is swallowed so it
    /// cannot unwind the poll thread or hide the sensors of sibling hardware.
    /// </summary>
    private static void SafeUpdate(IHardware hw)
    {
        // If a node's own Update throws, its sub-hardware is not updated in that pass, because the
        // loop sits inside the same try.
        try
        {
            hw.Update();
            foreach (IHardware sub in hw.SubHardware)
            {
                SafeUpdate(sub);
            }
        }
        catch
        {
            // One provider's update failure must neither unwind the poll thread nor
            // remove sibling metrics.
        }
    }

    /// <summary>
    /// One sampling pass, where each step relies on the ones before it. It adopts a finished CPU
    /// counter, which may set the flag, then refreshes the memory status that discovery reads. Next
    /// it rebuilds if flagged, updates fast hardware, refreshes scheduler telemetry and updates
    /// slow hardware every tenth call. Finally it reads every binding into a snapshot. A read that
    /// throws becomes Unavailable naming the exception type, so one bad metric cannot break the
    /// snapshot.
    /// </summary>
    public SensorSnapshot Poll(bool processHardwareChanges = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        AdoptCpuUtilisationIfReady();
        _memoryTelemetry.Refresh();
        // With processHardwareChanges false, the && short-circuits, so the flag is not cleared and
        // a later call does the rebuild. A rebuild failure is swallowed and the flag set again, so
        // polling goes on with the old inventory.
        if (processHardwareChanges && Interlocked.Exchange(ref _hardwareChanged, 0) != 0)
        {
            try
            {
                // Newly added hardware gets its history disabled before discovery binds it.
                DisableValueHistory();
                RebuildDiscovery(notify: true);
            }
            catch
            {
                Interlocked.Exchange(ref _hardwareChanged, 1);
            }
        }
        foreach (IHardware fast in _fastHardware)
        {
            SafeUpdate(fast);
        }
        try
        {
            _telemetry.Refresh();
        }
        catch
        {
            // A telemetry provider failure must not unwind the sensor pass or poll thread.
        }
        // _tick starts at 0, so the very first poll also updates the slow hardware, followed by
        // polls 10, 20 and so on.
        if (_tick % SlowHardwareDivisor == 0)
        {
            foreach (IHardware slow in _slowHardware)
            {
                SafeUpdate(slow);
            }
        }
        _tick++;

        // Keys are descriptor ids, which the duplicate checks in Add, AddComputed and
        // AddUnavailable keep unique.
        var values = new Dictionary<string, MetricReading>(_bindings.Count, StringComparer.Ordinal);
        foreach (Binding binding in _bindings)
        {
            try
            {
                values[binding.Descriptor.Id] = binding.Read();
            }
            catch (Exception ex)
            {
                values[binding.Descriptor.Id] = MetricReading.Unavailable(
                    string.Create(CultureInfo.InvariantCulture, $"read threw: {ex.GetType().Name}"));
            }
        }
        return new SensorSnapshot(values);
    }

    /// <summary>
    /// Adopts the background counter once, after its task has finished. A successful, available
    /// counter sets the change flag so discovery adds the UTILITY metric. An unavailable counter is
    /// kept but adds nothing. A task that faulted has its exception observed and leaves
    /// _cpuUtilisation null.
    /// </summary>
    private void AdoptCpuUtilisationIfReady()
    {
        Task<CpuUtilisation> task = _cpuUtilisationTask;
        if (_cpuUtilisationResolved || task is not { IsCompleted: true })
        {
            return;
        }
        // Set before the result is inspected, so any finished task is examined only once.
        _cpuUtilisationResolved = true;
        if (task.IsCompletedSuccessfully)
        {
            _cpuUtilisation = task.Result;
            if (_cpuUtilisation.IsAvailable)
            {
                _startup.Mark("background CPU utility counter available");
                _startup.Flush();
                // Rebuild the inventory on the next pass so it includes the CPU UTILITY metric.
                Interlocked.Exchange(ref _hardwareChanged, 1);
            }
            else
            {
                _startup.Mark("background CPU utility counter unavailable");
                _startup.Flush();
            }
        }
        else
        {
            _ = task.Exception;  // observe the fault if construction failed
            _startup.Mark("background CPU utility counter unavailable");
            _startup.Flush();
        }
    }

    /// <summary>
    /// Calling it again does nothing. It unsubscribes first so no further change flags are raised,
    /// and it disposes the CPU counter without blocking on a construction task that is still
    /// running. Then it closes the computer. Failures in either cleanup step are swallowed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _computer.HardwareAdded -= OnHardwareChanged;
        _computer.HardwareRemoved -= OnHardwareChanged;
        // The deferred CPU worker may still be opening its counter. Never wait on it here:
        // dispose whatever it returns once it completes.
        try
        {
            if (_cpuUtilisation is not null)
            {
                _cpuUtilisation.Dispose();
            }
            else if (_cpuUtilisationTask is { } pending)
            {
                if (pending.IsCompleted)
                {
                    if (pending.IsCompletedSuccessfully)
                    {
                        pending.Result.Dispose();
                    }
                    else
                    {
                        _ = pending.Exception;
                    }
                }
                else
                {
                    // A continuation disposes the counter once construction finishes. It is static
                    // and captures nothing from this instance.
                    pending.ContinueWith(
                        static completed =>
                        {
                            if (completed.IsCompletedSuccessfully)
                            {
                                completed.Result.Dispose();
                            }
                            else
                            {
                                _ = completed.Exception;
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
            }
        }
        catch
        {
        }
        try
        {
            _computer.Close();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pairs a descriptor with the delegate Poll calls to get its reading.
    /// </summary>
    private sealed record Binding(MetricDescriptor Descriptor, Func<MetricReading> Read);
}
