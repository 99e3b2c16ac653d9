using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Nozaki;

public sealed class NozakiSupplyTrackerTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void TargetCountsTicksFromTheTimerStartSoALaterObservationKeepsIt()
    {
        var tracker = new NozakiSupplyTracker();
        var fleet = Fleet(Ship(1, "野埼", 49), Ship(2, "朝潮", 40));
        var recovered = Fleet(Ship(1, "野埼", 49), Ship(2, "朝潮", 44));

        var first = tracker.UpdateTargets(2, fleet, false, Start);
        var afterOneTick = tracker.UpdateTargets(2, recovered, false, Start.AddMinutes(4));

        // 9 condition at 4 per three-minute tick takes three ticks.
        Assert.Equal(new KeyValuePair<int, DateTimeOffset>(2, Start.AddMinutes(9)), Assert.Single(first));
        Assert.Equal(Start.AddMinutes(9), afterOneTick[2]);
    }

    [Fact]
    public void NoTargetsWhileSortieingOrWithoutTheSupplyShip()
    {
        var tracker = new NozakiSupplyTracker();

        Assert.Empty(tracker.UpdateTargets(2, Fleet(Ship(1, "野埼", 49), Ship(2, "朝潮", 40)), true, Start));
        Assert.Empty(tracker.UpdateTargets(2, Fleet(Ship(1, "間宮", 49), Ship(2, "朝潮", 40)), false, Start));
    }

    private static FleetSnapshot Fleet(params ShipSnapshot[] ships) => new(2, "第2艦隊", ships, null, 5, 0, 0, 0);

    private static ShipSnapshot Ship(int rosterId, string name, int condition) =>
        new(rosterId, 100 + rosterId, name, 30, 30, 30, condition, 10, 10, 10, 10, 10, string.Empty, 10, string.Empty,
            [], [], false, false, ShipTypeId: 2);
}
