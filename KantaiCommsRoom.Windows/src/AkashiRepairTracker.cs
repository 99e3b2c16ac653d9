/*
 * Tracks estimated repair completion times for ships in the tracked fleet, all measured from one
 * shared timer start. UpdateTargets first checks whether the fleet can be tracked. It then
 * restarts the timer when the fleet signature changes (EnsureTimerStart) or when a seeded ship's
 * missing HP differs. Next it seeds ships that have no entry and drops ships that are no longer
 * candidates. Callers get a fresh map from roster id to target time.
 */
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

internal sealed class AkashiRepairTracker
{
    private readonly Dictionary<int, AkashiRepairTarget> targets = [];
    private string? fleetSignature;
    private DateTimeOffset? timerStartedAt;

    public IReadOnlyDictionary<int, DateTimeOffset> UpdateTargets(
        int fleetId,
        FleetSnapshot fleetSnapshot,
        DateTimeOffset observedAt)
    {
        if (!AkashiRepairEstimator.CanTrackAkashiRepair(fleetId, fleetSnapshot))
        {
            // Every fleet's rows ask, but only the tracked fleet may clear the timer.
            if (fleetId == AkashiRepairEstimator.TrackedFleetId)
            {
                Reset();
            }

            return new Dictionary<int, DateTimeOffset>();
        }

        int repairFacilityCount = AkashiRepairEstimator.CountAkashiRepairFacilities(fleetSnapshot.Ships[0]);
        // The number of targets is two plus the facility count, capped by the fleet size and by
        // six; for example, one facility in a six-ship fleet gives min(min(6, 3), 6) = 3.
        int targetCount = Math.Min(Math.Min(fleetSnapshot.Ships.Count, 2 + repairFacilityCount), 6);
        // This may clear targets and restart the timer when the signature differs, so it must run
        // before seeding.
        var timerStartedAt = this.EnsureTimerStart(fleetSnapshot, targetCount, observedAt);
        IReadOnlyList<AkashiRepairCandidate> eligibleTargets = AkashiRepairEstimator.GetAkashiRepairCandidates(
            fleetSnapshot,
            targetCount);

        // Any HP change restarts the timer for every ship, because clearing targets forces all
        // candidates to be reseeded from observedAt.
        if (HasHpChange(eligibleTargets))
        {
            timerStartedAt = observedAt;
            this.timerStartedAt = observedAt;
            targets.Clear();
        }

        foreach (AkashiRepairCandidate target in eligibleTargets)
        {
            ShipSnapshot ship = target.Ship;
            // Ships already seeded with the same missing HP keep their earlier target time.
            bool shouldSeed =
                !targets.TryGetValue(ship.RosterId, out AkashiRepairTarget? existing) ||
                existing.MissingHp != target.MissingHp;

            if (shouldSeed)
            {
                targets[ship.RosterId] = new AkashiRepairTarget(
                    target.MissingHp,
                    timerStartedAt + AkashiRepairEstimator.EstimateAkashiRepairDuration(ship, target.MissingHp));
            }
        }

        HashSet<int> activeShipIds = eligibleTargets.Select(target => target.Ship.RosterId).ToHashSet();

        // The keys are copied first because removing entries while enumerating the dictionary
        // itself would throw.
        foreach (int shipId in targets.Keys.ToArray())
        {
            if (!activeShipIds.Contains(shipId))
            {
                targets.Remove(shipId);
            }
        }

        // A new dictionary is built so that later updates don't change what the caller received.
        return targets.ToDictionary(item => item.Key, item => item.Value.TargetAt);
    }

    public void Reset()
    {
        targets.Clear();
        fleetSignature = null;
        timerStartedAt = null;
    }

    private DateTimeOffset EnsureTimerStart(FleetSnapshot fleetSnapshot, int targetCount, DateTimeOffset observedAt)
    {
        string signature = AkashiRepairEstimator.BuildAkashiRepairFleetSignature(fleetSnapshot, targetCount);

        if (!string.Equals(fleetSignature, signature, StringComparison.Ordinal))
        {
            fleetSignature = signature;
            timerStartedAt = observedAt;
            targets.Clear();
        }

        // This ensures a start time exists even when the signature matched but no start was
        // recorded.
        timerStartedAt ??= observedAt;
        return timerStartedAt.Value;
    }

    private bool HasHpChange(IReadOnlyList<AkashiRepairCandidate> eligibleTargets) =>
        eligibleTargets.Any(target => targets.TryGetValue(target.Ship.RosterId, out AkashiRepairTarget? seed) &&
            seed.MissingHp != target.MissingHp);

    private sealed record AkashiRepairTarget(int MissingHp, DateTimeOffset TargetAt);
}
