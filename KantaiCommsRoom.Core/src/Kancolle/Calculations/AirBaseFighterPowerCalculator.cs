namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Fighter power of land-based air squadrons. Sortie: (AA + 1.5 × interception + improvement) ×
/// √count + proficiency; air defense: (AA + interception + 2 × anti-bomber + improvement) × √count +
/// proficiency. Interception and anti-bomber count only for interceptors (局地戦闘機). The proficiency
/// bonus is √(internal proficiency / 10) plus the bonus of the aircraft type, and min/max follow the
/// internal range of the proficiency level. Reconnaissance modifiers are not applied.
/// </summary>
public static class AirBaseFighterPowerCalculator
{
    /// <summary>
    /// Equipment categories (api_type[2]); the first four match the numbers in
    /// EquipmentCategoryIds.
    /// </summary>
    private const int CarrierFighter = 6;
    private const int CarrierDiveBomber = 7;
    private const int SeaplaneBomber = 11;
    private const int SeaplaneFighter = 45;
    private const int Interceptor = 48;

    /// <summary>
    /// Indexed by proficiency level 0–7; the level is clamped to that range before any lookup.
    /// </summary>
    private static readonly int[] InternalProficiencyMin = [0, 10, 25, 40, 55, 70, 85, 100];
    private static readonly int[] InternalProficiencyMax = [9, 24, 39, 54, 69, 84, 99, 120];
    private static readonly int[] FighterProficiencyBonus = [0, 0, 2, 5, 9, 14, 14, 22];
    private static readonly int[] SeaplaneBomberProficiencyBonus = [0, 0, 1, 1, 1, 3, 3, 6];

    /// <summary>Me163B, 秋水(試製), 秋水</summary>
    private static readonly HashSet<int> RocketInterceptorIds = [350, 351, 352];

    public static AirBaseSquadronFighterPower Compute(
        int categoryId,
        int antiAir,
        int interception,
        int antiBomber,
        int improvementLevel,
        int aircraftLevel,
        int aircraftCount)
    {
        // Keeps Math.Sqrt away from a negative count, which would give NaN.
        if (aircraftCount <= 0)
        {
            return new AirBaseSquadronFighterPower(0, 0, 0, 0);
        }

        // Zeroing these for other categories lets the shared formulas below reduce to AA +
        // improvement.
        if (categoryId != Interceptor)
        {
            interception = 0;
            antiBomber = 0;
        }

        var improvement = categoryId switch
        {
            CarrierFighter or SeaplaneFighter or Interceptor => 0.2 * improvementLevel,
            CarrierDiveBomber => 0.25 * improvementLevel,
            _ => 0,
        };
        // Example: AA 10, interception 2, 18 planes: (10 + 3) × √18 ≈ 55.15 before proficiency.
        var sortieBase = (antiAir + 1.5 * interception + improvement) * Math.Sqrt(aircraftCount);
        var defenseBase = (antiAir + interception + 2 * antiBomber + improvement) * Math.Sqrt(aircraftCount);
        var level = Math.Clamp(aircraftLevel, 0, 7);
        var typeBonus = categoryId switch
        {
            CarrierFighter or SeaplaneFighter or Interceptor => FighterProficiencyBonus[level],
            SeaplaneBomber => SeaplaneBomberProficiencyBonus[level],
            _ => 0,
        };
        var minBonus = Math.Sqrt(InternalProficiencyMin[level] / 10.0) + typeBonus;
        var maxBonus = Math.Sqrt(InternalProficiencyMax[level] / 10.0) + typeBonus;
        // Sortie and Defense take the top of the internal range, the Min members the bottom.
        // Example at level 7 for a fighter: √12 + 22 ≈ 25.46 against √10 + 22 ≈ 25.16.
        return new AirBaseSquadronFighterPower(
            (int)Math.Floor(sortieBase + maxBonus),
            (int)Math.Floor(sortieBase + minBonus),
            (int)Math.Floor(defenseBase + maxBonus),
            (int)Math.Floor(defenseBase + minBonus));
    }

    public static bool IsRocketInterceptor(int equipmentId) => RocketInterceptorIds.Contains(equipmentId);

    /// <summary>
    /// Against high-altitude bombers the air-defense power is scaled by the number of rocket
    /// interceptors in the base: none 0.5, one 0.8, two 1.1, three or more 1.2.
    /// </summary>
    public static int HighAltitude(int defenseFighterPower, int rocketInterceptorCount)
    {
        var modifier = rocketInterceptorCount switch
        {
            <= 0 => 0.5,
            1 => 0.8,
            2 => 1.1,
            _ => 1.2,
        };
        // Example: defense 200 with one rocket interceptor gives floor(200 × 0.8) = 160.
        return (int)Math.Floor(defenseFighterPower * modifier);
    }
}

public sealed record AirBaseSquadronFighterPower(int Sortie, int SortieMin, int Defense, int DefenseMin);
