/*
 * Converts an equipment's improvement level into flat firepower, torpedo and line-of-sight
 * bonuses. Each bonus is a per-category factor times √level, floored on its own.
 */
namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// What an equipment's improvement stars add to the stats the lists show, rounded down.
/// </summary>
public sealed record ImprovementStatBonus(int Firepower, int Torpedo, int LineOfSight);

/// <summary>
/// Categories that EquipmentCategoryIds lacks are declared below as private constants; the rest
/// come from EquipmentCategoryIds.
/// </summary>
public static class EquipmentImprovementBonus
{
    private const int SmallMainGun = 1;
    private const int MediumMainGun = 2;
    private const int LargeMainGun = 3;
    private const int SecondaryGun = 4;
    private const int Torpedo = 5;
    private const int ArmorPiercingShell = 19;
    private const int Searchlight = 29;
    private const int SubmarineTorpedo = 32;
    private const int LargeSearchlight = 42;

    public static ImprovementStatBonus Compute(int categoryId, int level)
    {
        // This check also keeps Math.Sqrt away from a negative level, for which it would return
        // NaN.
        if (level <= 0)
        {
            return new ImprovementStatBonus(0, 0, 0);
        }

        double stars = Math.Sqrt(level);
        // A large main gun at level 4 gives 1.5 × 2 = 3; at level 10, 1.5 × 3.16 = 4.74 becomes 4.
        double firepower = categoryId switch
        {
            LargeMainGun => 1.5 * stars,
            SmallMainGun or MediumMainGun or SecondaryGun or ArmorPiercingShell or Searchlight or LargeSearchlight
                or EquipmentCategoryIds.AntiAirDirector or EquipmentCategoryIds.LandingCraft or EquipmentCategoryIds.AmphibiousTank => stars,
            _ => 0,
        };
        // A torpedo at level 6 gives 1.2 × 2.45 = 2.94, which floors to 2.
        double torpedo = categoryId is Torpedo or SubmarineTorpedo ? 1.2 * stars : 0;
        // These are the same factors as in SearchScoreCalculator.ImprovementBonus, so the two must
        // change together.
        double lineOfSight = categoryId switch
        {
            EquipmentCategoryIds.SeaplaneRecon => 1.2 * stars,
            EquipmentCategoryIds.SeaplaneBomber => 1.15 * stars,
            EquipmentCategoryIds.SmallRadar => 1.25 * stars,
            EquipmentCategoryIds.LargeRadar => 1.4 * stars,
            _ => 0,
        };
        return new ImprovementStatBonus((int)Math.Floor(firepower), (int)Math.Floor(torpedo), (int)Math.Floor(lineOfSight));
    }
}
