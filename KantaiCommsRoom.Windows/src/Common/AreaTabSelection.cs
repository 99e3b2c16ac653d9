/*
 * Picks which area item counts as selected, and keeps an observable collection in the same order
 * as a desired list. It does this with moves, inserts and removals from the end rather than by
 * clearing the collection.
 */
using System.Collections.ObjectModel;

namespace KantaiCommsRoom.Windows.Common;

internal static class AreaTabSelection
{
    public static T? Resolve<T>(
        IReadOnlyList<T> areas,
        int? selectedAreaId,
        Func<T, int> areaIdSelector)
        where T : class
    {
        if (areas.Count == 0)
            return null;

        if (selectedAreaId is not { } areaId)
            return areas[0];

        // An id that matches no area falls back to the first area, the same as having no
        // selection.
        return areas.FirstOrDefault(area => areaIdSelector(area) == areaId) ?? areas[0];
    }

    public static void Reconcile<T>(
        ObservableCollection<T> target,
        IReadOnlyList<T> desired)
        where T : class
    {
        for (var i = 0; i < desired.Count; i++)
        {
            if (i >= target.Count || !ReferenceEquals(target[i], desired[i]))
            {
                // IndexOf uses Equals rather than reference equality, so an equal but distinct
                // item already in the target is moved into place instead of inserted.
                var existingIndex = target.IndexOf(desired[i]);
                if (existingIndex >= 0)
                    target.Move(existingIndex, i);
                else
                    target.Insert(i, desired[i]);
            }
        }

        while (target.Count > desired.Count)
            target.RemoveAt(target.Count - 1);
    }
}
