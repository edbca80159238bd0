/*
 * Turns a sensor's group id, group label, metric label, metric kind and provenance into a
 * plain-language explanation for a reader. Describe upper-cases and trims the three strings, then
 * tests categories in a fixed priority order: network, storage, motherboard, memory, GPU, CPU. The
 * first category that matches picks a category-specific describer. Each describer tries exact
 * labels and label fragments before falling back to a generic sentence for the metric kind. A
 * second sentence about where the value comes from is always appended.
 */
using System;
using System.Linq;

namespace DesktopGauge.Sensors;

internal static class SensorExplanation
{
    /// <summary>
    /// Returns exactly two sentences joined by a space: the meaning and the source. Null inputs are
    /// tolerated because Normalize maps them to empty strings.
    /// </summary>
    internal static string Describe(string groupId, string groupLabel, string label, MetricKind kind, Provenance provenance)
    {
        // After normalization every comparison below is ordinal against upper-case literals, so "
        // cpu load " becomes "CPU LOAD" and matches the CPU label checks.
        var id = Normalize(groupId);
        var group = Normalize(groupLabel);
        var metric = Normalize(label);
        // The order of these tests decides the result when several match. A GPU sensor labelled
        // "Core Load" passes IsGpu but would also pass IsCpu through its "CORE " prefix. Because
        // the GPU test comes first, it gets GPU wording.
        var meaning =
            IsNetwork(id, group) ? DescribeNetwork(metric) :
            IsStorage(id, group) ? DescribeStorage(id, metric, kind) :
            IsMotherboard(id, group) ? DescribeMotherboard(metric, kind) :
            IsMemory(id, group) ? DescribeMemory(id, metric, kind) :
            IsGpu(id, group, metric) ? DescribeGpu(metric, kind) :
            IsCpu(id, group, metric) ? DescribeCpu(metric, kind) :
            DescribeKind(kind);
        // The source sentence is always appended, even when the meaning came from the generic
        // DescribeKind fallback.
        return meaning + " " + DescribeSource(provenance);
    }

    /// <summary>
    /// Exact label matches run before any kind check, so "CPU LOAD" gets the busy-time text
    /// whatever kind it was reported as.
    /// </summary>
    private static string DescribeCpu(string label, MetricKind kind)
    {
        if (label == "CPU TIME" || label == "CPU LOAD" || label == "LOAD")
            return "How much time the CPU spent busy, from 0% to 100%. Faster boost speeds do not raise this number by themselves.";

        if (label == "CPU UTILITY" || label == "UTILITY")
            return "How much work the CPU is doing after its current speed is taken into account. This is the CPU percentage shown by Task Manager.";

        if (label == "CORE MAX")
            return "How busy the single most-used CPU core is right now.";

        if (label == "CORE AVG")
            return "The average workload across all CPU cores right now.";

        // Per-core load labels are split by the " T" fragment: "CORE 3 T1 LOAD" gets the thread
        // wording and "CORE 3 LOAD" gets the core wording.
        if (label.StartsWith("CORE ", StringComparison.Ordinal) && label.EndsWith(" LOAD", StringComparison.Ordinal))
            return label.Contains(" T", StringComparison.Ordinal)
                ? "How busy this processing thread inside one CPU core is right now."
                : "How busy this individual CPU core is right now.";

        if (kind == MetricKind.Temperature)
        {
            // The chiplet test runs before the core-prefix test, so any temperature label
            // containing "CCD" gets chiplet wording.
            if (label.Contains("CCD", StringComparison.Ordinal))
                return "How hot this CPU chiplet is. A chiplet is one section of a processor made from several sections.";

            if (label.StartsWith("CORE ", StringComparison.Ordinal))
                return "How hot this individual CPU core is.";

            if (ContainsAny(label, "CPU TEMP", "PACKAGE", "TCTL", "TDIE"))
                return "The overall temperature reported for the CPU.";

            return "How hot the named part of the CPU is.";
        }

        if (kind == MetricKind.Frequency)
            return "The CPU's current running speed in megahertz. The speed can rise and fall to match the work being done.";

        if (kind == MetricKind.Power)
            return "How much electrical power the CPU is using, in watts.";

        // Counts are split only on whether the label mentions THREAD; every other count is
        // described as physical cores.
        if (kind == MetricKind.Count)
            return label.Contains("THREAD", StringComparison.Ordinal)
                ? "How many CPU processing threads Windows can use."
                : "How many physical CPU cores the processor has.";

        if (kind == MetricKind.Percent)
            return "How busy the CPU is right now, shown as a percentage.";

        return DescribeKind(kind);
    }

    private static string DescribeGpu(string label, MetricKind kind)
    {
        // Temperature is checked first, so a "VRAM" temperature is described as memory-chip heat
        // rather than memory use. Within temperatures, memory matches win over hotspot, and
        // hotspot wins over VRM.
        if (kind == MetricKind.Temperature)
        {
            if (ContainsAny(label, "VRAM", "MEMORY"))
                return "How hot the graphics card's memory chips are.";

            if (ContainsAny(label, "HOTSPOT", "HOT SPOT"))
                return "The hottest temperature measured on the graphics chip, rather than its general temperature.";

            if (label.Contains("VRM", StringComparison.Ordinal))
                return "How hot the power-control parts that feed the graphics chip are.";

            return "How hot the main graphics chip is.";
        }

        // A metric labelled exactly "VRAM" gets the memory-use text even when its kind is not
        // Memory, as long as it is not a temperature.
        if (kind == MetricKind.Memory || label == "VRAM")
            return "How much of the graphics card's own memory is currently in use.";

        if (kind == MetricKind.Fan)
            return "How fast the graphics card's cooling fan is spinning, in revolutions per minute.";

        if (kind == MetricKind.Frequency)
            return "The graphics chip's current running speed in megahertz.";

        if (kind == MetricKind.Power)
            return "How much electrical power the graphics card is using, in watts.";

        if (kind == MetricKind.Percent || label == "LOAD")
            return "How much of the graphics processor is busy right now.";

        return DescribeKind(kind);
    }

    private static string DescribeMemory(string groupId, string label, MetricKind kind)
    {
        // An exact "DIMM" group id forces the memory-stick temperature text regardless of kind. A
        // "DIMM/0" id does not match this test and depends on kind instead.
        if (kind == MetricKind.Temperature || groupId == "DIMM")
            return "How hot this physical memory stick is.";

        if (kind == MetricKind.Percent || label == "RAM")
            return "What percentage of the computer's main memory (RAM) is currently in use.";

        // A label containing "USED" falls through to here only when the kind is not Percent and
        // the label is not "RAM", because those cases return earlier.
        if (kind == MetricKind.Memory || label.Contains("USED", StringComparison.Ordinal))
            return "How much of the computer's main memory (RAM) is currently in use.";

        return DescribeKind(kind);
    }

    private static string DescribeMotherboard(string label, MetricKind kind)
    {
        if (kind == MetricKind.Fan)
            return "How fast this motherboard-connected fan is spinning, in revolutions per minute.";

        if (kind == MetricKind.Temperature)
        {
            if (label.Contains("VRM", StringComparison.Ordinal))
                return "How hot the motherboard parts that control power going to the CPU are.";

            if (ContainsAny(label, "CHIPSET", "PCH"))
                return "How hot the motherboard chipset is. The chipset helps the CPU communicate with other parts of the computer.";

            return "How hot the named area of the motherboard is.";
        }

        return DescribeKind(kind);
    }

    private static string DescribeStorage(string groupId, string label, MetricKind kind)
    {
        // Drive-space labels are recognised only for ids beginning "STORAGE-VOLUME". Other storage
        // sensors skip straight to the temperature and kind checks. "USED SPACE" is compared
        // exactly, so it never reaches the "USED" percentage branch.
        if (groupId.StartsWith("STORAGE-VOLUME", StringComparison.Ordinal))
        {
            if (label == "FREE")
                return "How much empty space is left on this drive.";

            if (label == "USED SPACE")
                return "How much space is currently filled on this drive.";

            if (label == "CAPACITY")
                return "The total amount of data this drive can hold.";

            if (label == "USED" || kind == MetricKind.Percent)
                return "What percentage of this drive is currently filled.";
        }

        if (kind == MetricKind.Temperature)
            return "How hot the physical drive is.";

        return DescribeKind(kind);
    }

    /// <summary>
    /// Only the label is used, and "DOWN" and "UP" must match exactly. Any other network metric
    /// gets the generic throughput sentence.
    /// </summary>
    private static string DescribeNetwork(string label)
    {
        return label switch
        {
            "DOWN" => "How fast this computer is receiving data through this network adapter right now.",
            "UP" => "How fast this computer is sending data through this network adapter right now.",
            _ => "How quickly data is moving through this network adapter right now.",
        };
    }

    /// <summary>
    /// This is the fallback for every describer and for unrecognised groups. The unit named in each
    /// sentence is assumed to match how that kind is displayed.
    /// </summary>
    private static string DescribeKind(MetricKind kind) => kind switch
    {
        MetricKind.Percent => "What percentage of this item is currently in use.",
        MetricKind.Temperature => "How hot this part is, in degrees Celsius.",
        MetricKind.Memory => "An amount of memory or storage, shown in gigabytes.",
        MetricKind.Fan => "How fast this fan is spinning, in revolutions per minute.",
        MetricKind.Count => "How many of this item are available.",
        MetricKind.Frequency => "The current running speed of this part, in megahertz.",
        MetricKind.Power => "How much electrical power this part is using, in watts.",
        MetricKind.Rate => "How quickly data is moving, in megabits per second.",
        _ => "A current reading reported for this device.",
    };

    /// <summary>
    /// Any Provenance value without its own case gets the "cannot confirm" sentence.
    /// </summary>
    private static string DescribeSource(Provenance provenance) => provenance switch
    {
        Provenance.HardwareSensor => "It comes directly from a sensor inside the hardware.",
        Provenance.DriverReported => "The graphics driver reports this number to Desktop Gauge.",
        Provenance.OperatingSystem => "Windows calculates this number instead of reading a sensor inside the device.",
        Provenance.OsUtility => "Windows calculates it using the same method Task Manager uses.",
        Provenance.OsAggregate => "Windows combines the graphics activity it can see, so treat this as an estimate.",
        _ => "Desktop Gauge cannot confirm where this number comes from.",
    };

    /// <summary>
    /// The group-label test requires a space before "CPU", so a group label that merely starts with
    /// "CPU" does not match through that test. Label prefixes such as "CORE " and "CCD" can still
    /// classify it as CPU.
    /// </summary>
    private static bool IsCpu(string groupId, string groupLabel, string label) =>
        groupId == "CPU"
        || groupId.StartsWith("CPU/", StringComparison.Ordinal)
        || groupLabel.Contains(" CPU", StringComparison.Ordinal)
        || label.StartsWith("CPU ", StringComparison.Ordinal)
        || label.StartsWith("CORE ", StringComparison.Ordinal)
        || label.StartsWith("CCD", StringComparison.Ordinal);

    /// <summary>
    /// A group can be classed as GPU by its id, by a vendor or product name in its label, or by a
    /// GPU-only metric label such as "HOTSPOT".
    /// </summary>
    private static bool IsGpu(string groupId, string groupLabel, string label) =>
        groupId.Contains("GPU", StringComparison.Ordinal)
        || ContainsAny(groupLabel, "GEFORCE", "NVIDIA", "QUADRO", "RADEON", "INTEL ARC")
        || ContainsAny(label, "VRAM", "HOTSPOT", "HOT SPOT");

    private static bool IsMemory(string groupId, string groupLabel) =>
        groupId == "RAM"
        || groupId == "DIMM"
        || groupId.StartsWith("RAM/", StringComparison.Ordinal)
        || groupId.StartsWith("DIMM/", StringComparison.Ordinal)
        || groupLabel.Contains("MEMORY MODULE", StringComparison.Ordinal);

    private static bool IsMotherboard(string groupId, string groupLabel) =>
        groupId == "BOARD"
        || groupId.StartsWith("BOARD/", StringComparison.Ordinal)
        || groupLabel.Contains("MOTHERBOARD", StringComparison.Ordinal);

    private static bool IsStorage(string groupId, string groupLabel) =>
        groupId.StartsWith("STORAGE", StringComparison.Ordinal)
        || groupLabel.StartsWith("DRIVE ", StringComparison.Ordinal);

    private static bool IsNetwork(string groupId, string groupLabel) =>
        groupId == "NET"
        || groupId.StartsWith("NET/", StringComparison.Ordinal)
        || groupLabel.Contains("NETWORK", StringComparison.Ordinal);

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so candidates must be upper-case to match
    /// normalized input.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates) =>
        candidates.Any(candidate => value.Contains(candidate, StringComparison.Ordinal));

    private static string Normalize(string value) =>
        (value ?? string.Empty).Trim().ToUpperInvariant();
}
