/*
 * Checks ShipCombatReadinessCalculator.Calculate on a FittedShip. It covers opening anti-submarine
 * attack readiness by ship type, anti-sub stat and sonar, and the rocket barrage rate from
 * weighted anti-air, luck, launcher count and ship class. Ships come from FleetSnapshots.Ship with
 * stats overridden by with-expressions.
 */
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using static KantaiCommsRoom.Tests.Core.FleetSnapshots;

namespace KantaiCommsRoom.Tests.Core;

public sealed class ShipCombatReadinessCalculatorTests
{
    /// <summary>
    /// The arguments are id, category, icon type, anti-air and anti-sub; the other stats are zero.
    /// </summary>
    private static FittedEquipment Equipment(int id, int category, int iconType = 0, int antiAir = 0, int antiSubmarine = 0) =>
        new(id, "装備", category, iconType, antiAir, antiSubmarine, 0, 0, 0, 0);

    private static readonly FittedEquipment Sonar = Equipment(46, 14, 18, antiSubmarine: 6);
    private static readonly FittedEquipment DepthCharge = Equipment(226, 15, 17, antiSubmarine: 5);

    /// <summary>
    /// Type 2 needs a sonar and 100 anti-sub. Type 1 is ready at 60 with a sonar, or at 75 without
    /// one but not at 74. Type 11 is not ready even at 150 with a sonar.
    /// </summary>
    [Theory]
    [InlineData(2, 100, true, true)]
    [InlineData(2, 99, true, false)]
    [InlineData(2, 120, false, false)]
    [InlineData(1, 60, true, true)]
    [InlineData(1, 74, false, false)]
    [InlineData(1, 75, false, true)]
    [InlineData(11, 150, true, false)]
    public void OpeningAntiSubmarineAttackFollowsTheShipTypesThreshold(int shipType, int antiSubmarine, bool sonar, bool ready)
    {
        var ship = Ship(1, "艦") with { ShipTypeId = shipType, AntiSubmarine = antiSubmarine };
        IReadOnlyList<FittedEquipment> equipment = sonar ? [Sonar] : [DepthCharge];

        var readiness = ShipCombatReadinessCalculator.Calculate(new FittedShip(ship, equipment));

        Assert.Equal(ready, readiness.OpeningAsw);
    }

    [Fact]
    public void TheRocketBarrageRateComesFromWeightedAntiAirAndLuck()
    {
        // Bare anti-air 60 + 2 launchers (anti-air 8, weight 6 as machine guns) × 8 × 6 = 156;
        // (156 + 0.9 × 40) / 281 = 68.3 %, + 15 for the second launcher, + 25 for the 伊勢型.
        var launcher = Equipment(274, 21, 15, antiAir: 8);
        // AntiAir 76 includes both launchers, so bare anti-air is 76 − 2 × 8 = 60.
        var ise = Ship(1, "伊勢改二") with { ShipTypeId = 10, ShipClassId = 2, AntiAir = 76, Luck = 40 };
        // Hyuga differs only in ShipClassId 3 and carries a single launcher, so bare anti-air is
        // 76 − 8 = 68.
        var hyuga = ise with { ShipClassId = 3 };

        var iseReadiness = ShipCombatReadinessCalculator.Calculate(new FittedShip(ise, [launcher, launcher]));
        var hyugaReadiness = ShipCombatReadinessCalculator.Calculate(new FittedShip(hyuga, [launcher]));
        // Ship type 2 gets no rate at all, so the value is null rather than zero.
        var destroyer = ShipCombatReadinessCalculator.Calculate(new FittedShip(ise with { ShipTypeId = 2 }, [launcher]));

        Assert.Equal(156, iseReadiness.WeightedAntiAir);
        // 68.3 + 15 + 25 = 108.3, which is capped at 100.
        Assert.Equal(100, iseReadiness.RocketBarrageProbability);
        // One launcher: bare anti-air 68 + 8 × 6 = 116; (116 + 36) / 281 = 54.1 %.
        Assert.Equal(54, hyugaReadiness.RocketBarrageProbability);
        Assert.Null(destroyer.RocketBarrageProbability);
    }
}
