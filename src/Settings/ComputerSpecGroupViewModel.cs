using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DesktopGauge.Sensors;

namespace DesktopGauge.Settings;

/// <summary>
/// One visible specification panel. It owns a stable collection of rows; reconciliation
/// refills that same collection with the current rows.
/// </summary>
public sealed class ComputerSpecGroupViewModel : ObservableObject
{
    private string _category;

    public ObservableCollection<ComputerSpecItem> Items { get; } = [];

    internal ComputerSpecGroupViewModel(string category)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        _category = category;
    }

    public string Category => _category;

    /// <summary>
    /// Clears and refills the same Items instance, so bindings to it stay attached. Category is
    /// raised only when it actually changes.
    /// </summary>
    internal void Reconcile(string category, IEnumerable<ComputerSpecItem> items)
    {
        if (_category != category)
        {
            _category = category;
            OnPropertyChanged(nameof(Category));
        }

        Items.Clear();
        foreach (var item in items)
            Items.Add(item);
    }
}
