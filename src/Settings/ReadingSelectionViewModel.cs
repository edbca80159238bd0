/*
 * Wraps a MetricDescriptor as one selectable reading row. It exposes the descriptor's fields for
 * binding and reports user changes to IsSelected through the callback passed at construction. The
 * owner calls Synchronize to swap in a new descriptor and selection without that callback echoing
 * back.
 */
using DesktopGauge.Sensors;

namespace DesktopGauge.Settings;

public sealed class ReadingSelectionViewModel : ObservableObject
{
    /// <summary>
    /// It is called with this row and the new value only when IsSelected really changes outside
    /// Synchronize.
    /// </summary>
    private readonly Action<ReadingSelectionViewModel, bool> _selectionChanged;
    private MetricDescriptor _descriptor;
    private bool _isSelected;
    private bool _suppressSelectionCallback;

    internal ReadingSelectionViewModel(MetricDescriptor descriptor, bool isSelected, Action<ReadingSelectionViewModel, bool> selectionChanged)
    {
        _descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        _isSelected = isSelected;
        _selectionChanged = selectionChanged ?? throw new ArgumentNullException(nameof(selectionChanged));
    }

    public string Id => _descriptor.Id;
    public string GroupId => _descriptor.GroupId;
    public string Label => _descriptor.Label;
    public string Unit => _descriptor.Unit;
    public MetricKind Kind => _descriptor.Kind;
    public bool IsPerCore => IsPerCoreLabel(_descriptor.Label);

    /// <summary>
    /// GroupId is prefixed so that the same selection-group name under two GroupIds gives distinct
    /// names. For example, "cpu" and "temp" give "cpu::temp".
    /// </summary>
    public string? RadioGroupName => string.IsNullOrWhiteSpace(_descriptor.SelectionGroup)
        ? null
        : _descriptor.GroupId + "::" + _descriptor.SelectionGroup;

    /// <summary>
    /// For example, "Core 3 Temp" is true and "Core Max" is false. The length check stops a bare
    /// "CORE " from indexing past the end.
    /// </summary>
    internal static bool IsPerCoreLabel(string label) =>
        label.StartsWith("CORE ", StringComparison.OrdinalIgnoreCase) &&
        label.Length > 5 &&
        char.IsAsciiDigit(label[5]);
    public string ProvenanceNote => _descriptor.ProvenanceNote;
    public bool DefaultVisible => _descriptor.DefaultVisible;
    public string? SelectionGroup => _descriptor.SelectionGroup;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A value that is unchanged raises nothing. A real change always raises
            // PropertyChanged, but it skips the callback while syncing.
            if (!SetProperty(ref _isSelected, value) || _suppressSelectionCallback) return;
            _selectionChanged(this, value);
        }
    }

    internal MetricDescriptor Descriptor => _descriptor;

    internal void Synchronize(MetricDescriptor descriptor, bool isSelected)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // An equal descriptor raises no notifications, though the stored reference is still
        // replaced.
        var changed = !_descriptor.Equals(descriptor);
        _descriptor = descriptor;
        if (changed)
        {
            OnPropertyChanged(nameof(Id));
            OnPropertyChanged(nameof(GroupId));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(Unit));
            OnPropertyChanged(nameof(Kind));
            OnPropertyChanged(nameof(IsPerCore));
            OnPropertyChanged(nameof(RadioGroupName));
            OnPropertyChanged(nameof(ProvenanceNote));
            OnPropertyChanged(nameof(DefaultVisible));
            OnPropertyChanged(nameof(SelectionGroup));
        }
        // The flag stops the owner's own update from re-entering its callback. The finally block
        // clears it even if a PropertyChanged handler throws.
        _suppressSelectionCallback = true;
        try { IsSelected = isSelected; }
        finally { _suppressSelectionCallback = false; }
    }
}
