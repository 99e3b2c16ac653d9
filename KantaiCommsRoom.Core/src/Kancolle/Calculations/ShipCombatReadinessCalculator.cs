using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// What a ship is fitted for: opening anti-submarine attack, anti-air cut-in, rocket barrage, its
/// weighted anti-air, night battle power and night contact.
/// </summary>
public static class ShipCombatReadinessCalculator
{
    /// <summary>
    /// 12cm30連装噴進砲改二, the launcher that gives the rocket barrage.
    /// </summary>
    private const int RocketLauncherKai2Id = 274;

    /// <summary>
    /// The 伊勢型 class gets 25 points more rocket barrage.
    /// </summary>
    private const int IseClassId = 2;

    private const int EscortShipType = 1;
    private static readonly HashSet<int> OpeningAswShipTypes = [1, 2, 3, 4, 21, 22];
    private static readonly HashSet<int> RocketBarrageShipTypes = [6, 7, 10, 11, 16, 18];
    private static readonly HashSet<int> CarrierShipTypes = [7, 11, 18];

    /// <summary>
    /// The weighted anti-air is computed first because the rocket barrage rate is built on it.
    /// </summary>
    public static ShipCombatReadiness Calculate(FittedShip fitted)
    {
        var ship = fitted.Ship;
        var equipment = fitted.Equipment;
        int weightedAntiAir = WeightedAntiAir(ship, equipment);
        (bool openingAsw, string openingAswDetail) = OpeningAsw(ship, equipment);
        string antiAirCutIn = AntiAirCutInPattern(equipment);
        (int? rocketBarrage, string rocketBarrageDetail) = RocketBarrage(ship, equipment, weightedAntiAir);
        // Night scouts are picked by "夜偵" in the name among seaplane recon, and only while they
        // still carry aircraft; one shot down to 0 no longer counts.
        var scouts = equipment
            .Where(item => item.CategoryId == EquipmentCategoryIds.SeaplaneRecon
                && item.AircraftCount > 0
                && item.Name.Contains("夜偵", StringComparison.Ordinal))
            .ToArray();
        // The cut-in flag is true exactly when a pattern was found. Carriers get night power 0.
        // Night contact stays null with no scout, and otherwise combines each scout's estimate.
        return new ShipCombatReadiness(
            openingAsw,
            openingAswDetail,
            antiAirCutIn.Length > 0,
            antiAirCutIn,
            rocketBarrage,
            rocketBarrageDetail,
            weightedAntiAir,
            CarrierShipTypes.Contains(ship.ShipTypeId) ? 0 : ship.Firepower + ship.Torpedo,
            scouts.Length == 0
                ? null
                : NightContactProbabilityEstimator.Combine(scouts.Select(scout =>
                    NightContactProbabilityEstimator.Estimate(ship.Level, scout.LineOfSight))),
            scouts.Length);
    }

    /// <summary>
    /// The ship's bare anti-air plus its equipment's anti-air times 6 for machine guns, 4 for
    /// high-angle guns and directors and 3 for air radars; a fitted ship's sum is rounded down to
    /// an even number.
    /// </summary>
    private static int WeightedAntiAir(ShipSnapshot ship, IReadOnlyList<FittedEquipment> equipment)
    {
        // Ship AntiAir includes the equipment's, so subtracting leaves the bare value; the floor
        // of 0 keeps a larger equipment sum from going negative.
        int naked = Math.Max(0, ship.AntiAir - equipment.Sum(item => item.AntiAir));
        int weighted = naked + equipment.Sum(item => item.AntiAir * AntiAirWeight(item));
        // Only a fitted ship is rounded down to even. For example, bare 41 plus a machine gun of 5
        // is 41 + 30 = 71, which becomes 70.
        return equipment.Count > 0 ? weighted / 2 * 2 : weighted;
    }

    private static int AntiAirWeight(FittedEquipment item)
    {
        // The icon is checked before the category, so a high-angle gun always weighs 4 whatever
        // its category.
        if (item.IconType == EquipmentCategoryIds.HighAngleGunIcon)
        {
            return 4;
        }

        return item.CategoryId switch
        {
            EquipmentCategoryIds.AntiAirGun => 6,
            EquipmentCategoryIds.AntiAirDirector => 4,
            EquipmentCategoryIds.SmallRadar or EquipmentCategoryIds.LargeRadar => 3,
            _ => 0,
        };
    }

    /// <summary>
    /// Escort ships need 60 anti-submarine with a sonar, or 75 with 4 from equipment; destroyers,
    /// light and torpedo cruisers, training cruisers and fleet oilers need 100 with a sonar.
    /// </summary>
    private static (bool Ready, string Detail) OpeningAsw(ShipSnapshot ship, IReadOnlyList<FittedEquipment> equipment)
    {
        if (!OpeningAswShipTypes.Contains(ship.ShipTypeId))
        {
            return (false, string.Empty);
        }

        bool sonar = equipment.Any(item => EquipmentCategoryIds.IsSonar(item.CategoryId));
        int equipmentAsw = equipment.Sum(item => item.AntiSubmarine);
        // The escort's 75 branch needs no sonar, only 4 anti-submarine from equipment.
        bool ready = ship.ShipTypeId == EscortShipType
            ? (ship.AntiSubmarine >= 60 && sonar) || (ship.AntiSubmarine >= 75 && equipmentAsw >= 4)
            : ship.AntiSubmarine >= 100 && sonar;
        return ready
            ? (true, string.Create(CultureInfo.InvariantCulture, $"先制対潜 対潜{ship.AntiSubmarine}{(sonar ? " ソナー" : string.Empty)}"))
            : (false, string.Empty);
    }

    /// <summary>
    /// The first pattern the equipment makes, or an empty string: two high-angle guns and an air
    /// radar, a high-angle gun with a director and an air radar, a high-angle gun with a built-in
    /// director (anti-air 8 and up) and an air radar, a high-angle gun and a director, then a
    /// concentrated machine gun (anti-air 9 and up) with another machine gun and an air radar.
    /// </summary>
    private static string AntiAirCutInPattern(IReadOnlyList<FittedEquipment> equipment)
    {
        var highAngleGuns = equipment.Where(item => item.IconType == EquipmentCategoryIds.HighAngleGunIcon).ToArray();
        // An air radar here is any radar with at least 2 anti-air; radars below that never count.
        bool airRadar = equipment.Any(item => EquipmentCategoryIds.IsRadar(item.CategoryId) && item.AntiAir >= 2);
        bool director = equipment.Any(item => item.CategoryId == EquipmentCategoryIds.AntiAirDirector);
        var machineGuns = equipment.Where(item => item.CategoryId == EquipmentCategoryIds.AntiAirGun).ToArray();
        // The checks run in order and the first match wins, so reordering them changes which
        // pattern is reported.
        if (highAngleGuns.Length >= 2 && airRadar)
        {
            return "対空カットイン 高角砲×2+対空電探";
        }

        if (highAngleGuns.Length >= 1 && director && airRadar)
        {
            return "対空カットイン 高角砲+高射装置+対空電探";
        }

        // A high-angle gun with 8 or more anti-air stands in for the director.
        if (highAngleGuns.Any(gun => gun.AntiAir >= 8) && airRadar)
        {
            return "対空カットイン 高角砲(高射装置付)+対空電探";
        }

        if (highAngleGuns.Length >= 1 && director)
        {
            return "対空カットイン 高角砲+高射装置";
        }

        if (machineGuns.Any(gun => gun.AntiAir >= 9) && machineGuns.Length >= 2 && airRadar)
        {
            return "対空カットイン 集中機銃+機銃+対空電探";
        }

        return string.Empty;
    }

    /// <summary>
    /// (weighted anti-air + 0.9 × luck) / 281, plus 15 points for each launcher after the first and
    /// 25 for the 伊勢型, capped at 100; null for a ship that cannot fire it.
    /// </summary>
    private static (int? Probability, string Detail) RocketBarrage(
        ShipSnapshot ship,
        IReadOnlyList<FittedEquipment> equipment,
        int weightedAntiAir)
    {
        int launchers = equipment.Count(item => item.EquipmentId == RocketLauncherKai2Id);
        if (launchers == 0 || !RocketBarrageShipTypes.Contains(ship.ShipTypeId))
        {
            return (null, string.Empty);
        }

        // For weighted 100 and luck 20: (100 + 18) / 281 × 100 = 41.99. Two launchers add 15 to
        // give 56.99. The 伊勢型 adds 25 more, for 81.99.
        double rate = (weightedAntiAir + 0.9 * ship.Luck) / 281 * 100
            + (launchers - 1) * 15
            + (ship.ShipClassId == IseClassId ? 25 : 0);
        // Floored before clamping, so 81.99 becomes 81, and anything above 100 is shown as 100.
        int probability = Math.Clamp((int)Math.Floor(rate), 0, 100);
        return (probability, string.Create(
            CultureInfo.InvariantCulture,
            $"対空噴進弾幕 {probability}%（加重対空{weightedAntiAir} 運{ship.Luck} 噴進砲改二×{launchers}）"));
    }
}
