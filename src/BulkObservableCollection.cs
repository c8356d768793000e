using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace GarviRia.Operator.UI;

/// <summary>
/// An ObservableCollection that takes many items with one Reset notification, so a history page
/// makes the list re-render once rather than once per message.
/// </summary>
internal sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        CheckReentrancy();
        var added = false;
        foreach (var item in items.ToList())
        {
            Items.Add(item);
            added = true;
        }
        if (added) RaiseReset();
    }

    /// <summary>Replaces the whole content; items may be computed from this collection itself.</summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();
        var list = items.ToList();
        Items.Clear();
        foreach (var item in list)
            Items.Add(item);
        RaiseReset();
    }

    private void RaiseReset()
    {
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
