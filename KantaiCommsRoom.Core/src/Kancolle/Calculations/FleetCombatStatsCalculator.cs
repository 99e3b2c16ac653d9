/*
 * Sums the shown stats of every ship. Fleet anti-air is built from per-equipment shares, which
 * depend on icon type first and category second.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// A fleet's totals of its ships' shown stats, with its fleet anti-air in line-ahead formation.
/// </summary>
public static class FleetCombatStatsCalculator
{
    /// <summary>
    /// An empty list gives zero in every field, since each Sum starts from 0.
    /// </summary>
    public static FleetCombatStats Calculate(IReadOnlyList<FittedShip> ships) =>
        new(
            ships.Sum(ship => ship.Ship.Firepower),
            ships.Sum(ship => ship.Ship.Torpedo),
            ships.Sum(ship => ship.Ship.AntiAir),
            ships.Sum(ship => ship.Ship.AntiSubmarine),
            ships.Sum(ship => ship.Ship.Evasion),
            ships.Sum(ship => ship.Ship.Armor),
            ships.Sum(ship => ship.Ship.MaxHp),
            ships.Sum(ship => ship.Ship.LoS),
            // Each ship's share is rounded down before the fleet sum.
            ships.Sum(ship => (int)Math.Floor(ship.Equipment.Sum(FleetAntiAirShare))));

    private static double FleetAntiAirShare(FittedEquipment equipment)
    {
        // Equipment without positive anti-air adds nothing, even when it is improved.
        if (equipment.AntiAir <= 0)
        {
            return 0;
        }

        double stars = Math.Sqrt(Math.Max(0, equipment.ImprovementLevel));
        // The icon check comes first, so a high-angle gun takes this branch whatever its category.
        // With anti-air 8 and level 4 it adds 2.8 + 3 × 2 = 8.8; with anti-air 7, the star factor
        // drops to 2.
        if (equipment.IconType == EquipmentCategoryIds.HighAngleGunIcon)
        {
            return equipment.AntiAir * 0.35 + (equipment.AntiAir >= 8 ? 3 : 2) * stars;
        }

        return equipment.CategoryId switch
        {
            EquipmentCategoryIds.AntiAirDirector => equipment.AntiAir * 0.35 + 2 * stars,
            EquipmentCategoryIds.SmallRadar or EquipmentCategoryIds.LargeRadar => equipment.AntiAir * 0.4 + 1.5 * stars,
            EquipmentCategoryIds.AntiAirShell => equipment.AntiAir * 0.6,
            _ => equipment.AntiAir * 0.2,
        };
    }
}
