using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.QuestTracking;

/// <summary>
/// A count of 1 or less shows the name alone.
/// </summary>
public static class QuestRewardFormatter
{
    /// <summary>
    /// "name ×count", or the name alone for a single piece.
    /// </summary>
    public static string FormatEntryText(QuestRewardEntry entry) =>
        entry.Count > 1 ? $"{entry.Name} ×{entry.Count}" : entry.Name;
}
