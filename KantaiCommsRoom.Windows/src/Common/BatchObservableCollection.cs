using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace KantaiCommsRoom.Windows.Common;

/// <summary>
/// Batch-update collection. Minimizes change events by resetting once.
/// </summary>
public sealed class BatchObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Replace all items with one reset event.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        // A null source, or one that throws while being read, fails before Clear, leaving the old
        // items in place.
        ArgumentNullException.ThrowIfNull(items);

        // Takes a snapshot before clearing, so a lazy source that reads this collection still sees
        // the old items.
        IReadOnlyCollection<T> snapshot = items.ToArray();

        // Writing to Items directly skips the per-item notifications; the Count, indexer and Reset
        // events below stand in for all of them.
        Items.Clear();
        foreach (var item in snapshot)
        {
            Items.Add(item);
        }
        // Same order the base class uses for its own changes: Count, then the indexer, then the
        // collection event.
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
