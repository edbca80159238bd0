/*
 * Turns a flat list of readings into ordered display groups for settings. Readings that share a
 * non-blank selection group become exclusive "source" groups. The rest are grouped by kind:
 * ordinary kinds first, then collapsible per-core groups, then one trailing static-information
 * group for non-per-core Count readings. These sections split the readings so that each one lands
 * in exactly one group. Each group holds its readings in a read-only observable collection and
 * exposes header text and expansion state for binding.
 */
using System.Collections.ObjectModel;

namespace DesktopGauge.Settings;

public sealed class ReadingGroupViewModel : ObservableObject
{
    private bool _isExpanded;

    internal ReadingGroupViewModel(
        string label,
        string? description,
        bool isExclusive,
        bool isCollapsible,
        IEnumerable<ReadingSelectionViewModel> readings)
    {
        Label = label;
        Description = description;
        IsExclusive = isExclusive;
        IsCollapsible = isCollapsible;
        var items = new ObservableCollection<ReadingSelectionViewModel>();
        foreach (var reading in readings) items.Add(reading);
        Readings = new ReadOnlyObservableCollection<ReadingSelectionViewModel>(items);
        // Collapsible groups start collapsed and the others start expanded, so per-core lists stay
        // folded until the user opens them.
        _isExpanded = !isCollapsible;
    }

    public string Label { get; }
    public string? Description { get; }
    public bool HasDescription => !string.IsNullOrEmpty(Description);
    public bool IsExclusive { get; }
    public bool IsCollapsible { get; }
    public ReadOnlyObservableCollection<ReadingSelectionViewModel> Readings { get; }
    public int Count => Readings.Count;
    /// <summary>
    /// Only collapsible headers carry a count. For example, eight per-core load readings give
    /// "Per-core load (8)".
    /// </summary>
    public string HeaderText => IsCollapsible ? $"{Label} ({Count})" : Label;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    internal static IReadOnlyList<ReadingGroupViewModel> Build(IEnumerable<ReadingSelectionViewModel> readings)
    {
        var all = readings.ToArray();
        var groups = new List<ReadingGroupViewModel>();
        // Names are compared with case-sensitive ordinal grouping. The label and rank come from
        // each group's first member, so a group that mixes kinds is placed by its first reading.
        // OrderBy is stable, so groups of equal rank keep their first-appearance order.
        foreach (var sourceGroup in all
            .Where(reading => !string.IsNullOrWhiteSpace(reading.SelectionGroup))
            .GroupBy(reading => reading.SelectionGroup!, StringComparer.Ordinal)
            .OrderBy(group => KindRank(group.First().Kind)))
        {
            groups.Add(new ReadingGroupViewModel(
                $"{KindLabel(sourceGroup.First().Kind)} source",
                "These measure the same thing in different ways. Choose one.",
                isExclusive: true,
                isCollapsible: false,
                sourceGroup));
        }

        // A null, empty or whitespace selection group counts as ungrouped, which matches the
        // filter above. No reading is dropped or placed twice.
        var ungrouped = all.Where(reading => string.IsNullOrWhiteSpace(reading.SelectionGroup)).ToArray();
        foreach (var kindGroup in ungrouped
            .Where(reading => !reading.IsPerCore && reading.Kind != Sensors.MetricKind.Count)
            .GroupBy(reading => reading.Kind)
            .OrderBy(group => KindRank(group.Key)))
        {
            groups.Add(new ReadingGroupViewModel(
                KindLabel(kindGroup.Key),
                description: null,
                isExclusive: false,
                isCollapsible: false,
                kindGroup));
        }

        foreach (var kindGroup in ungrouped
            .Where(reading => reading.IsPerCore)
            .GroupBy(reading => reading.Kind)
            .OrderBy(group => KindRank(group.Key)))
        {
            groups.Add(new ReadingGroupViewModel(
                $"Per-core {KindLabel(kindGroup.Key).ToLowerInvariant()}",
                description: null,
                isExclusive: false,
                isCollapsible: true,
                kindGroup));
        }

        var staticInformation = ungrouped.Where(reading => !reading.IsPerCore && reading.Kind == Sensors.MetricKind.Count).ToArray();
        // GroupBy never yields empty groups, so this check keeps every section free of empty
        // groups.
        if (staticInformation.Length > 0)
            groups.Add(new ReadingGroupViewModel("Static information", null, false, false, staticInformation));

        return groups;
    }

    private static string KindLabel(Sensors.MetricKind kind) => kind switch
    {
        Sensors.MetricKind.Percent => "Load",
        Sensors.MetricKind.Temperature => "Temperature",
        Sensors.MetricKind.Frequency => "Clocks",
        Sensors.MetricKind.Power => "Power",
        Sensors.MetricKind.Memory => "Memory",
        Sensors.MetricKind.Rate => "Throughput",
        Sensors.MetricKind.Fan => "Fans",
        Sensors.MetricKind.Count => "Static information",
        _ => "Other"
    };

    /// <summary>
    /// Any kind that is not listed ranks 8 and sorts after Count.
    /// </summary>
    private static int KindRank(Sensors.MetricKind kind) => kind switch
    {
        Sensors.MetricKind.Percent => 0,
        Sensors.MetricKind.Temperature => 1,
        Sensors.MetricKind.Frequency => 2,
        Sensors.MetricKind.Power => 3,
        Sensors.MetricKind.Memory => 4,
        Sensors.MetricKind.Rate => 5,
        Sensors.MetricKind.Fan => 6,
        Sensors.MetricKind.Count => 7,
        _ => 8
    };
}
