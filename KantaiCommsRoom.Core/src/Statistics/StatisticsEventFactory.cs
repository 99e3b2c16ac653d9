using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Statistics;

/// <summary>
/// Turns observed records into statistics events. A drop's owned count comes from the roster last
/// refreshed in port, so the drops of the same ship since then are added to it until the next
/// port refresh.
/// </summary>
public sealed class StatisticsEventFactory
{
    /// <summary>
    /// Drops per ship id since the last port refresh. Only OnPortRosterRefreshed clears it.
    /// </summary>
    private readonly Dictionary<int, int> dropsSincePortRefresh = [];

    public static StatisticsEvent? TryCreateDevelopment(WorkshopRecord record)
    {
        // The type is compared ordinally, so only the exact lowercase "development" counts.
        if (!string.Equals(record.Type, "development", StringComparison.Ordinal))
        {
            return null;
        }

        // A failed development stores no result name, even when the record has one.
        return new StatisticsEvent(
            record.RecordId,
            "development",
            record.ObservedAt.ToUnixTimeSeconds(),
            new DevelopmentStatisticsData(
                record.Fuel,
                record.Ammo,
                record.Steel,
                record.Bauxite,
                record.Success,
                record.Success ? record.ResultName : null));
    }

    /// <summary>
    /// Null when the built ship is not known.
    /// </summary>
    public static StatisticsEvent? TryCreateConstruction(ConstructionStatisticsCandidate candidate)
    {
        // A ship id of 0 or less is taken as not known.
        if (candidate.ResultShipId <= 0)
        {
            return null;
        }

        return new StatisticsEvent(
            candidate.RecordId,
            "construction",
            candidate.StartObservedAt.ToUnixTimeSeconds(),
            new ConstructionStatisticsData(
                candidate.Fuel,
                candidate.Ammo,
                candidate.Steel,
                candidate.Bauxite,
                candidate.DevelopmentMaterial,
                candidate.LargeConstruction,
                candidate.SecretaryShipId,
                candidate.ResultShipId,
                candidate.OwnedSameNameCountBefore));
    }

    /// <summary>
    /// Null without a map, node or rank. ownedBefore is the roster's count of the dropped ship
    /// (null when nothing dropped).
    /// </summary>
    public StatisticsEvent? TryCreateDrop(DropStatisticsCandidate candidate, int? ownedBefore)
    {
        // A rejected candidate leaves the drop tally untouched.
        if (candidate.MapAreaId <= 0 || candidate.MapInfoNo <= 0 || candidate.NodeNo <= 0
            || string.IsNullOrWhiteSpace(candidate.BattleRank))
        {
            return null;
        }

        int? owned = null;
        // Without a dropped ship or a roster count, owned stays null and the tally does not move.
        if (candidate.ResultShipId is int shipId && ownedBefore is int count)
        {
            // Roster count 2 with one earlier drop of the ship since the refresh gives 3.
            owned = count + dropsSincePortRefresh.GetValueOrDefault(shipId);
            // This drop is counted for the next drop of the same ship.
            dropsSincePortRefresh[shipId] = dropsSincePortRefresh.GetValueOrDefault(shipId) + 1;
        }

        return new StatisticsEvent(
            candidate.RecordId,
            "drop",
            candidate.ObservedAt.ToUnixTimeSeconds(),
            new DropStatisticsData(
                candidate.MapAreaId,
                candidate.MapInfoNo,
                candidate.NodeNo,
                candidate.Difficulty,
                candidate.BattleRank,
                candidate.EnemyFormation,
                candidate.EnemyShipIdsMain,
                candidate.EnemyShipIdsEscort,
                candidate.ResultShipId,
                owned));
    }

    /// <summary>
    /// The port roster now holds the earlier drops.
    /// </summary>
    public void OnPortRosterRefreshed() => dropsSincePortRefresh.Clear();
}
