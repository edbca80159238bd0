using DesktopGauge.Configuration;

namespace DesktopGauge.Settings;

/// <summary>
/// Binds one settings snapshot to an editable draft.
///
/// Preview applies the draft to a target without moving the baseline; Commit
/// applies it and makes it the new baseline. Cancel restores the baseline.
/// </summary>
public sealed class SettingsTransaction : ObservableObject
{
    /// <summary>
    /// Moves only on Commit. Cancel and IsDirty compare against it.
    /// </summary>
    private EditableSettings _baseline;

    public SettingsTransaction(AppConfig? config)
    {
        ArgumentNullException.ThrowIfNull(config);

        _baseline = EditableSettings.FromConfig(config);
        // A separate copy, so draft edits leave the baseline untouched.
        Draft = _baseline.Clone();

        Draft.PropertyChanged += OnDraftPropertyChanged;
    }

    public EditableSettings Draft { get; }

    /// <summary>True when the draft differs from the last baseline/commit.</summary>
    public bool IsDirty => !Draft.ContentEquals(_baseline);

    /// <summary>Apply the draft to the target without changing the cancel baseline.</summary>
    public void PreviewTo(AppConfig target) => Draft.ApplyTo(target);

    /// <summary>Apply the draft and make the new values the baseline.</summary>
    public void CommitTo(AppConfig target)
    {
        Draft.ApplyTo(target);
        // Cloned so later draft edits cannot alter the new baseline.
        _baseline = Draft.Clone();
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Restore the target and the draft to the current baseline.</summary>
    public void CancelTo(AppConfig target)
    {
        _baseline.ApplyTo(target);
        // Copies into the existing Draft, keeping its bindings and this class's PropertyChanged
        // subscription attached.
        Draft.CopyFrom(_baseline);
        OnPropertyChanged(nameof(IsDirty));
    }

    private void OnDraftPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsDirty));
    }
}
