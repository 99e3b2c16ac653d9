/*
 * Works out, for each fleet, when each candidate ship is estimated to reach its supply target,
 * using a timer start that is remembered per fleet. The start is reused while the fleet's
 * signature stays the same. A new signature restarts the timer at the observation time, and a
 * fleet with no supply ship has its timer dropped.
 */
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Nozaki;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KantaiCommsRoom.Windows
{
    internal sealed class NozakiSupplyTracker
    {
        /// <summary>
        /// A shared empty result that is returned whenever a fleet has no supply ship.
        /// </summary>
        static readonly IReadOnlyDictionary<int, DateTimeOffset> NoTargets = new Dictionary<int, DateTimeOffset>();
        readonly Dictionary<int, NozakiSupplyTimer> timers = new Dictionary<int, NozakiSupplyTimer>();

        public IReadOnlyDictionary<int, DateTimeOffset> UpdateTargets(int fleetId, FleetSnapshot fleetSnapshot, bool isSortieing, DateTimeOffset observedAt)
        {
            var supplyShip = NozakiSupplyEstimator.FindSupplyShip(fleetSnapshot, isSortieing);
            if (supplyShip == null)
            {
                timers.Remove(fleetId);
                return NoTargets;
            }

            var timerStartedAt = EnsureTimerStart(fleetId, fleetSnapshot, observedAt);
            var supplyConditionStep = NozakiSupplyEstimator.GetSupplyConditionStep(supplyShip);
            // Keys each estimate by the ship's roster id and passes the remembered start, the
            // observation time, the ship's current condition and the supply ship's condition step.
            return NozakiSupplyEstimator.GetNozakiSupplyCandidates(fleetSnapshot, supplyShip)
                .ToDictionary(
                    candidate => candidate.Ship.RosterId,
                    candidate => NozakiSupplyEstimator.EstimateNozakiSupplyTargetAt(
                        timerStartedAt,
                        observedAt,
                        candidate.Ship.Condition,
                        supplyConditionStep));
        }

        public void Reset()
        {
            timers.Clear();
        }

        DateTimeOffset EnsureTimerStart(int fleetId, FleetSnapshot fleetSnapshot, DateTimeOffset observedAt)
        {
            var signature = NozakiSupplyEstimator.BuildNozakiSupplyFleetSignature(fleetSnapshot);
            // The signature is compared ordinally, and any change, or no timer yet, restarts the
            // timer at observedAt.
            if (timers.TryGetValue(fleetId, out var timer) && string.Equals(timer.Signature, signature, StringComparison.Ordinal))
            {
                return timer.StartedAt;
            }

            timers[fleetId] = new NozakiSupplyTimer(signature, observedAt);
            return observedAt;
        }

        sealed record NozakiSupplyTimer(string Signature, DateTimeOffset StartedAt);
    }
}
