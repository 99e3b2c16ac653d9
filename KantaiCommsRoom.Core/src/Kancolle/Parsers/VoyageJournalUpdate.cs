using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Statistics;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

/// <summary>
/// What one response changed in the sortie journal: the voyage still under way, the voyage that
/// just ended (back in port, or cut off by a new sortie), and the drop statistics candidate of a
/// battle result. HasChanges is false when the response left the journal as it was.
/// </summary>
public sealed record VoyageJournalUpdate(
    bool HasChanges,
    VoyageRecord? ActiveVoyage,
    VoyageRecord? CompletedVoyage,
    DropStatisticsCandidate? DropStatistics)
{
    /// <summary>
    /// One shared instance: nothing changed and every record is null.
    /// </summary>
    public static VoyageJournalUpdate None { get; } = new(false, null, null, null);
}
