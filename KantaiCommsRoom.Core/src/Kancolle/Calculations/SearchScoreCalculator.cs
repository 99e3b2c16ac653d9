using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Line of sight by formula 33: the equipment sum times the map's branch weight, plus the square
/// roots of the ships' own line of sight, minus ceil(0.4 × HQ level), plus 2 for each empty ship
/// slot of a six-ship fleet.
/// </summary>
public static class SearchScoreCalculator
{
    /// <summary>
    /// Null for a fleet with no ship that takes part (evacuated ships do not).
    /// </summary>
    public static SearchScoreSnapshot? Calculate(IReadOnlyList<FittedShip> ships, int admiralLevel)
    {
        // Evacuated ships count neither their LoS nor a slot, so each one raises the empty-slot
        // bonus by 2.
        var present = ships.Where(ship => !ship.Ship.Evacuated).ToArray();
        if (present.Length == 0)
        {
            return null;
        }

        double equipmentLoS = 0;
        double shipLoS = 0;
        foreach (var ship in present)
        {
            // The ship's shown line of sight includes its equipment; the formula wants it bare.
            int nakedLoS = Math.Max(0, ship.Ship.LoS - ship.Equipment.Sum(equipment => equipment.LineOfSight));
            shipLoS += Math.Sqrt(nakedLoS);
            // Equipment without positive LoS is skipped, so its improvement bonus never counts.
            equipmentLoS += ship.Equipment
                .Where(equipment => equipment.LineOfSight > 0)
                .Sum(equipment => EquipmentFactor(equipment.CategoryId)
                    * (equipment.LineOfSight + ImprovementBonus(equipment.CategoryId, equipment.ImprovementLevel)));
        }

        // Example: HQ level 120 gives ceil(48) = 48; level 121 gives ceil(48.4) = 49.
        double admiralPenalty = Math.Ceiling(0.4 * Math.Max(0, admiralLevel));
        // Example: five present ships give 2.
        double emptySlotBonus = 2 * (6 - present.Length);
        // The four results are the map's branch weights 1 to 4.
        double Weighted(int branchWeight) => equipmentLoS * branchWeight + shipLoS - admiralPenalty + emptySlotBonus;
        return new SearchScoreSnapshot(
            Weighted(1),
            Weighted(2),
            Weighted(3),
            Weighted(4),
            shipLoS,
            equipmentLoS,
            admiralPenalty,
            emptySlotBonus);
    }

    private static double EquipmentFactor(int categoryId) => categoryId switch
    {
        EquipmentCategoryIds.CarrierTorpedoBomber => 0.8,
        EquipmentCategoryIds.CarrierRecon => 1.0,
        EquipmentCategoryIds.SeaplaneRecon => 1.2,
        EquipmentCategoryIds.SeaplaneBomber => 1.1,
        _ => 0.6,
    };

    private static double ImprovementBonus(int categoryId, int level) => level <= 0 ? 0 : categoryId switch
    {
        EquipmentCategoryIds.SeaplaneRecon => 1.2 * Math.Sqrt(level),
        EquipmentCategoryIds.SeaplaneBomber => 1.15 * Math.Sqrt(level),
        EquipmentCategoryIds.SmallRadar => 1.25 * Math.Sqrt(level),
        EquipmentCategoryIds.LargeRadar => 1.4 * Math.Sqrt(level),
        _ => 0,
    };
}
