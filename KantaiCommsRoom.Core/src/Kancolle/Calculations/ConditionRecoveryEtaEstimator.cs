using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

public enum FleetConditionRecoveryEtaStatus
{
    Unknown,
    Ready,
    Pending,
    Expedition,
    Sortie,
}

/// <summary>
/// When the fleet's most tired ship reaches the threshold; EstimatedAt is set only while Pending.
/// </summary>
public sealed record FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus Status, DateTimeOffset? EstimatedAt);

/// <summary>
/// Condition recovers by 3 every 3 minutes at port, so the estimate rounds the missing points up
/// to whole steps counted from the observation.
/// </summary>
public static class ConditionRecoveryEtaEstimator
{
    private const int RecoveryPerStep = 3;
    private static readonly TimeSpan StepInterval = TimeSpan.FromMinutes(3);

    public static FleetConditionRecoveryEta EstimateFleet(
        FleetSnapshot fleet,
        DateTimeOffset observedAt,
        IReadOnlySet<int> activeSortieFleetIds,
        int threshold)
    {
        // Sortie is checked before expedition, so a fleet that is both reports Sortie.
        if (activeSortieFleetIds.Contains(fleet.FleetId))
        {
            return new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Sortie, null);
        }

        if (fleet.Expedition is not null)
        {
            return new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Expedition, null);
        }

        // Min throws on an empty sequence, so an empty fleet is Unknown instead.
        if (fleet.Ships.Count == 0)
        {
            return new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Unknown, null);
        }

        int lowest = fleet.Ships.Min(ship => ship.Condition);
        if (lowest >= threshold)
        {
            return new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Ready, null);
        }

        // Ceiling division: threshold 49 and lowest 40 miss 9 points, 3 steps, so observedAt + 9
        // minutes.
        int steps = (threshold - lowest + RecoveryPerStep - 1) / RecoveryPerStep;
        return new FleetConditionRecoveryEta(FleetConditionRecoveryEtaStatus.Pending, observedAt + steps * StepInterval);
    }
}
