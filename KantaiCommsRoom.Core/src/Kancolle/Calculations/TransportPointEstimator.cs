using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Transport points a transport gauge loses at an S rank, and at an A rank (70 % of S, rounded
/// down).
/// </summary>
public sealed record TransportPointEstimate(int SRank, int ARank);

/// <summary>
/// Transport points of the ships left in the fleets: a base by ship type plus 5 per drum, 8 per
/// landing craft, 2 per amphibious tank and 1 per combat ration.
/// </summary>
public static class TransportPointEstimator
{
    /// <summary>
    /// Ship types not listed carry no base points; only their equipment counts.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> ShipTypePoints = new Dictionary<int, int>
    {
        [2] = 5,   // 駆逐艦
        [3] = 2,   // 軽巡洋艦
        [6] = 4,   // 航空巡洋艦
        [10] = 7,  // 航空戦艦
        [14] = 1,  // 潜水空母
        [16] = 9,  // 水上機母艦
        [17] = 12, // 揚陸艦
        [20] = 7,  // 潜水母艦
        [21] = 6,  // 練習巡洋艦
        [22] = 15, // 補給艦
    };

    /// <summary>
    /// Evacuated ships are included here, unlike in Estimate.
    /// </summary>
    public static bool HasTransportEquipment(IReadOnlyList<FleetSnapshot> fleets) =>
        fleets.SelectMany(fleet => fleet.Ships)
            .SelectMany(ship => ship.EquipmentSlots)
            .Any(slot => !slot.IsEmpty && EquipmentPoints(slot.CategoryId) > 0);

    /// <summary>
    /// Null when no ship is left to carry anything.
    /// </summary>
    public static TransportPointEstimate? Estimate(IReadOnlyList<FleetSnapshot> fleets)
    {
        // Evacuated ships carry nothing.
        var ships = fleets.SelectMany(fleet => fleet.Ships).Where(ship => !ship.Evacuated).ToArray();
        if (ships.Length == 0)
        {
            return null;
        }

        int sRank = ships.Sum(ship =>
            ShipTypePoints.GetValueOrDefault(ship.ShipTypeId)
            + ship.EquipmentSlots.Where(slot => !slot.IsEmpty).Sum(slot => EquipmentPoints(slot.CategoryId)));
        // The integer division rounds down, so S 47 gives A 329 / 10 = 32.
        return new TransportPointEstimate(sRank, sRank * 7 / 10);
    }

    private static int EquipmentPoints(int categoryId) => categoryId switch
    {
        EquipmentCategoryIds.TransportDrum => 5,
        EquipmentCategoryIds.LandingCraft => 8,
        EquipmentCategoryIds.AmphibiousTank => 2,
        EquipmentCategoryIds.CombatRation => 1,
        _ => 0,
    };
}
