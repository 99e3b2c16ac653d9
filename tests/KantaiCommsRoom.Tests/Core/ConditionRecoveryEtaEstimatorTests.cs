/*
 * Checks ConditionRecoveryEtaEstimator.EstimateFleet, which takes a fleet, the current time, the
 * set of sortied fleet ids and a target condition, and gives a time only when the status is
 * Pending.
 */
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using static KantaiCommsRoom.Tests.Core.FleetSnapshots;

namespace KantaiCommsRoom.Tests.Core;

public sealed class ConditionRecoveryEtaEstimatorTests
{
    /// <summary>
    /// A fixed instant at UTC+9, so the expected times are exact.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void ATiredFleetRecoversInWholeThreeMinuteStepsOfItsMostTiredShip()
    {
        var fleet = Fleet(1, null, Ship(1, "吹雪", 60), Ship(2, "白雪", 38));

        // The empty set means no fleet is out on sortie, and 49 is the condition to reach.
        var eta = ConditionRecoveryEtaEstimator.EstimateFleet(fleet, At, new HashSet<int>(), 49);

        // 11 points short: four steps of three.
        Assert.Equal(FleetConditionRecoveryEtaStatus.Pending, eta.Status);
        // The ship at 60 plays no part; the one at 38 alone sets the 12 minutes.
        Assert.Equal(At.AddMinutes(12), eta.EstimatedAt);
    }

    [Fact]
    public void AFleetAwayOrRestedHasNoTime()
    {
        var expedition = new ExpeditionSnapshot(2, "02", "長距離練習航海", At.AddMinutes(30));
        var onExpedition = Fleet(2, expedition, Ship(3, "睦月", 20));
        var sortied = Fleet(1, null, Ship(1, "吹雪", 20));
        var rested = Fleet(3, null, Ship(4, "如月", 49));

        // The expedition decides the status even though its ship is at condition 20.
        var away = ConditionRecoveryEtaEstimator.EstimateFleet(onExpedition, At, new HashSet<int>(), 49);
        // Fleet 1 is in the sortied set, so it reports Sortie despite condition 20.
        var atSea = ConditionRecoveryEtaEstimator.EstimateFleet(sortied, At, new HashSet<int> { 1 }, 49);
        // Already at the target of 49, so Ready, with no time.
        var ready = ConditionRecoveryEtaEstimator.EstimateFleet(rested, At, new HashSet<int>(), 49);

        Assert.Equal(new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Expedition, null), away);
        Assert.Equal(new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Sortie, null), atSea);
        Assert.Equal(new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Ready, null), ready);
    }
}
