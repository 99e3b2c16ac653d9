/*
 * Holds the ids the fleet formulas test equipment against. The category values are compared with
 * FittedEquipment.CategoryId, while HighAngleGunIcon is compared with IconType.
 * AirBaseFighterPowerCalculator keeps its own private copies of some of these ids, so a change
 * here does not reach it.
 */
namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// The equipment categories (api_type[2]) and icon types (api_type[3]) the fleet formulas tell apart.
/// </summary>
internal static class EquipmentCategoryIds
{
    public const int CarrierFighter = 6;
    public const int CarrierDiveBomber = 7;
    public const int CarrierTorpedoBomber = 8;
    public const int CarrierRecon = 9;
    public const int SeaplaneRecon = 10;
    public const int SeaplaneBomber = 11;
    public const int SmallRadar = 12;
    public const int LargeRadar = 13;
    public const int Sonar = 14;
    public const int AntiAirShell = 18;
    public const int AntiAirGun = 21;
    public const int LandingCraft = 24;
    public const int TransportDrum = 30;
    public const int AntiAirDirector = 36;
    public const int LargeSonar = 40;
    public const int CombatRation = 43;
    public const int SeaplaneFighter = 45;
    public const int AmphibiousTank = 46;
    public const int JetFighter = 56;
    public const int JetFighterBomber = 57;
    public const int JetTorpedoBomber = 58;

    /// <summary>
    /// This is an icon type, not a category, so compare it only with IconType.
    /// </summary>
    public const int HighAngleGunIcon = 16;

    public static bool IsRadar(int categoryId) => categoryId is SmallRadar or LargeRadar;

    public static bool IsSonar(int categoryId) => categoryId is Sonar or LargeSonar;
}
