/*
 * Adds up the fighter power of every aircraft slot on every ship, skipping empty slots and
 * categories that do not fight, and floors each slot before adding it to the three totals. The
 * proficiency tables hold the same values as in AirBaseFighterPowerCalculator, so the two must
 * change together.
 */
namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Fighter power of a fleet in air superiority combat: Basic leaves proficiency out, Min and Max
/// take the lower and upper end of each proficiency level's internal range.
/// </summary>
public sealed record FleetAirPower(int Basic, int Min, int Max);

public static class FleetAirPowerCalculator
{
    private static readonly int[] InternalProficiencyMin = [0, 10, 25, 40, 55, 70, 85, 100];
    private static readonly int[] InternalProficiencyMax = [9, 24, 39, 54, 69, 84, 99, 120];
    private static readonly int[] FighterProficiencyBonus = [0, 0, 2, 5, 9, 14, 14, 22];
    private static readonly int[] SeaplaneBomberProficiencyBonus = [0, 0, 1, 1, 1, 3, 3, 6];

    public static FleetAirPower Calculate(IEnumerable<FittedShip> ships)
    {
        int basic = 0;
        int min = 0;
        int max = 0;
        foreach (var equipment in ships.SelectMany(ship => ship.Equipment))
        {
            // A slot with no planes left is skipped entirely; otherwise Min and Max would still
            // gain its proficiency bonus.
            if (equipment.AircraftCount <= 0 || !TakesPartInAirCombat(equipment.CategoryId))
            {
                continue;
            }

            // The aircraft's anti-air is weighted by the square root of the planes in the slot;
            // fighters also gain 0.2 anti-air per improvement star.
            double slotPower = (equipment.AntiAir + ImprovementAntiAir(equipment)) * Math.Sqrt(equipment.AircraftCount);
            // The tables hold eight entries, for levels 0 to 7, so out-of-range levels are clamped
            // rather than used as indexes.
            int level = Math.Clamp(equipment.AircraftLevel, 0, 7);
            int fixedBonus = FixedProficiencyBonus(equipment.CategoryId, level);
            // Because each slot is floored, the total can fall below the floor of the summed
            // powers. Example: a fighter with anti-air 10, 16 planes and level 7 gives 40 basic,
            // floor(40 + √10 + 22) = 65 min and floor(40 + √12 + 22) = 65 max.
            basic += (int)Math.Floor(slotPower);
            min += (int)Math.Floor(slotPower + Math.Sqrt(InternalProficiencyMin[level] / 10.0) + fixedBonus);
            max += (int)Math.Floor(slotPower + Math.Sqrt(InternalProficiencyMax[level] / 10.0) + fixedBonus);
        }

        return new FleetAirPower(basic, min, max);
    }

    private static bool TakesPartInAirCombat(int categoryId) => categoryId is
        EquipmentCategoryIds.CarrierFighter
        or EquipmentCategoryIds.CarrierDiveBomber
        or EquipmentCategoryIds.CarrierTorpedoBomber
        or EquipmentCategoryIds.SeaplaneBomber
        or EquipmentCategoryIds.SeaplaneFighter
        or EquipmentCategoryIds.JetFighter
        or EquipmentCategoryIds.JetFighterBomber
        or EquipmentCategoryIds.JetTorpedoBomber;

    /// <summary>
    /// Jet fighters get no improvement anti-air here; only carrier and seaplane fighters do.
    /// </summary>
    private static double ImprovementAntiAir(FittedEquipment equipment) =>
        equipment.CategoryId is EquipmentCategoryIds.CarrierFighter or EquipmentCategoryIds.SeaplaneFighter
            ? 0.2 * equipment.ImprovementLevel
            : 0;

    /// <summary>
    /// Dive, torpedo and jet bombers fall to 0 and keep only the √(internal/10) term.
    /// </summary>
    private static int FixedProficiencyBonus(int categoryId, int level) => categoryId switch
    {
        EquipmentCategoryIds.CarrierFighter or EquipmentCategoryIds.SeaplaneFighter or EquipmentCategoryIds.JetFighter
            => FighterProficiencyBonus[level],
        EquipmentCategoryIds.SeaplaneBomber => SeaplaneBomberProficiencyBonus[level],
        _ => 0,
    };
}
