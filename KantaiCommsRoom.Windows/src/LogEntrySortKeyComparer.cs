using System.Collections;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Orders log entries by SortKey for the grouped log views (ListCollectionView.CustomSort).
/// </summary>
internal sealed class LogEntrySortKeyComparer : IComparer
{
    public static LogEntrySortKeyComparer Instance { get; } = new();

    /// <summary>
    /// Anything that is not a LogEntryViewModel sorts as long.MinValue, ahead of every entry.
    /// </summary>
    public int Compare(object? x, object? y) =>
        ((x as LogEntryViewModel)?.SortKey ?? long.MinValue).CompareTo((y as LogEntryViewModel)?.SortKey ?? long.MinValue);
}
