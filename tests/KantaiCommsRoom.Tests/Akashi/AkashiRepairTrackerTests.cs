/*
 * Checks AkashiRepairTracker.UpdateTargets, which takes a fleet id, a fleet snapshot and a time
 * and returns, per roster id, when that ship's repair completes. Each test builds its own tracker
 * and its fleets through the Fleet, Akashi and Ship helpers, with a repair-ship-type flagship at
 * roster id 1. Repeated calls on one tracker check three things: the timer start is kept across
 * unchanged updates, it restarts when HP changes, and it is kept per fleet.
 */
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Akashi;

public sealed class AkashiRepairTrackerTests
{
    private const int RepairShip = 19;
    private const int Destroyer = 2;
    private const int HeavyCruiser = 5;
    private static readonly DateTimeOffset Start = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void SlightlyDamagedShipIsRepairedTwentyMinutesAfterTheTimerStartsAndStaysThereOnLaterUpdates()
    {
        var tracker = new AkashiRepairTracker();
        var fleet = Fleet(Akashi(), Ship(2, Destroyer, level: 5, currentHp: 14, maxHp: 16));

        var first = tracker.UpdateTargets(1, fleet, Start);
        // The second call at the target time still gives Start+20 min, so an unchanged fleet keeps
        // the timer start of the first call.
        var later = tracker.UpdateTargets(1, fleet, Start.AddMinutes(20));

        Assert.Equal(new KeyValuePair<int, DateTimeOffset>(2, Start.AddMinutes(20)), Assert.Single(first));
        Assert.Equal(Start.AddMinutes(20), later[2]);
    }

    [Fact]
    public void LongRepairFollowsTheDockTimePerHpAndRestartsWhenHpChanges()
    {
        var tracker = new AkashiRepairTracker();
        var before = Fleet(Akashi(), Ship(2, HeavyCruiser, level: 50, currentHp: 40, maxHp: 50));
        var repairedAfterTwentyMinutes = Fleet(Akashi(), Ship(2, HeavyCruiser, level: 50, currentHp: 43, maxHp: 50));
        // Lv50: 50 × 5 + floor(√39) × 10 + 50 = 360 s per HP, × 1.5 for a heavy cruiser.
        var perHp = TimeSpan.FromSeconds(360 * 1.5);

        var first = tracker.UpdateTargets(1, before, Start);
        var afterRepair = tracker.UpdateTargets(1, repairedAfterTwentyMinutes, Start.AddMinutes(20));

        // 40 of 50 HP leaves 10 missing, so 10 × 540 s puts the target 90 minutes after Start.
        Assert.Equal(Start + perHp * 10, first[2]);
        // With 3 HP restored the timer restarts at the update, so 7 × 540 s puts the target 63
        // minutes after Start+20 min.
        Assert.Equal(Start.AddMinutes(20) + perHp * 7, afterRepair[2]);
    }

    [Fact]
    public void OnlyShipsInReachAndAtMostLightlyDamagedAreRepaired()
    {
        var tracker = new AkashiRepairTracker();
        var fleet = Fleet(
            Akashi(damaged: true, facilities: 1),
            Ship(2, Destroyer, level: 5, currentHp: 8, maxHp: 16),
            Ship(3, Destroyer, level: 5, currentHp: 15, maxHp: 16),
            Ship(4, Destroyer, level: 5, currentHp: 15, maxHp: 16));

        var targets = tracker.UpdateTargets(1, fleet, Start);

        // Ship 2 at 8/16 is too damaged and ship 4 lies past the reach of one facility, so only
        // the damaged Akashi and ship 3 remain.
        Assert.Equal([1, 3], targets.Keys.Order());
    }

    [Fact]
    public void OtherFleetsRowsNeitherGetTargetsNorRestartFleetOnesTimer()
    {
        var tracker = new AkashiRepairTracker();
        var fleet = Fleet(Akashi(), Ship(2, HeavyCruiser, level: 50, currentHp: 40, maxHp: 50));
        var first = tracker.UpdateTargets(1, fleet, Start);

        var secondFleet = tracker.UpdateTargets(2, fleet with { FleetId = 2 }, Start.AddMinutes(5));
        var again = tracker.UpdateTargets(1, fleet, Start.AddMinutes(10));

        // The same ships sent as fleet 2 yield nothing, and fleet 1's later target is unchanged,
        // so that call did not restart fleet 1's timer.
        Assert.Empty(secondFleet);
        Assert.Equal(first[2], again[2]);
    }

    [Fact]
    public void NoTargetsWithoutARepairShipFlagshipOrOnAnExpedition()
    {
        var tracker = new AkashiRepairTracker();
        var withoutAkashi = Fleet(Ship(2, Destroyer, 5, 14, 16), Ship(3, Destroyer, 5, 14, 16));
        var onExpedition = Fleet(Akashi(), Ship(2, Destroyer, 5, 14, 16)) with
        {
            Expedition = new ExpeditionSnapshot(2, "02", "長距離練習航海", Start.AddMinutes(30)),
        };

        Assert.Empty(tracker.UpdateTargets(1, withoutAkashi, Start));
        Assert.Empty(tracker.UpdateTargets(1, onExpedition, Start));
    }

    /// <summary>
    /// Every fleet built here has id 1; another id comes from a with expression, as in the fleet 2
    /// test.
    /// </summary>
    private static FleetSnapshot Fleet(params ShipSnapshot[] ships) => new(1, "第1艦隊", ships, null, 5, 0, 0, 0);

    private static ShipSnapshot Akashi(bool damaged = false, int facilities = 0)
    {
        // With no facilities Range yields nothing, so the slots are empty; each facility gets its
        // own slot id from 901 up.
        var slots = Enumerable.Range(1, facilities)
            .Select(index => new EquipmentSlotSnapshot(900 + index, AkashiRepairEstimator.RepairFacilityEquipmentId, "艦艇修理施設", 31, 0, 0, 0, false))
            .ToArray();
        return Ship(1, RepairShip, level: 30, currentHp: damaged ? 40 : 45, maxHp: 45) with { EquipmentSlots = slots };
    }

    private static ShipSnapshot Ship(int rosterId, int shipTypeId, int level, int currentHp, int maxHp) =>
        new(rosterId, 100 + rosterId, $"艦{rosterId}", level, currentHp, maxHp, 49, 10, 10, 10, 10, 10, string.Empty, 10, string.Empty,
            [], [], false, false, ShipTypeId: shipTypeId);
}
