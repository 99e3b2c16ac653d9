using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Follows evacuation (退避) through a sortie: a battle result offers ships to evacuate, the next
/// goback_port request confirms the offer, and moving on to the next node drops it. Confirmed
/// ships stay evacuated in later battle states until the sortie ends.
/// </summary>
internal sealed class SortieEvacuationTracker
{
    /// <summary>
    /// Keyed by fleet role and slot, not by ship, so whichever ship holds that position counts as
    /// evacuated.
    /// </summary>
    private readonly HashSet<(CombatantFleetRole Role, int Slot)> evacuated = [];
    private SortieEvacuationConfirmation? pending;

    public void Reset()
    {
        evacuated.Clear();
        pending = null;
    }

    public void DiscardPendingCandidate() => pending = null;

    public void ObserveBattleResult(BattleResult result, int fleetId, IReadOnlyList<FriendlyShipState> friendlyStates)
    {
        // Every result replaces the previous offer, so an offer stays confirmable only until the
        // next battle result.
        pending = null;
        if (result.EscapeIndices is not { Count: > 0 } indices || friendlyStates.Count == 0)
        {
            return;
        }

        // Positions 1-6 are the main fleet, 7-12 the escort fleet of a combined fleet.
        var offered = indices
            .Select(static index => index > 6
                ? (Role: CombatantFleetRole.Escort, Slot: index - 6)
                : (Role: CombatantFleetRole.Main, Slot: index))
            .ToHashSet();
        var states = friendlyStates
            .Select(state => offered.Contains((state.FleetRole, state.Slot)) ? state with { Evacuated = true } : state)
            .ToArray();
        // Nothing is kept when no offered position matches a listed ship.
        if (states.Any(static state => state.Evacuated))
        {
            pending = new SortieEvacuationConfirmation(fleetId, states);
        }
    }

    public bool TryConfirmOnEvacuationRequest(string routeName, out SortieEvacuationConfirmation confirmation)
    {
        confirmation = null!;
        // Any other route leaves the pending offer in place for a later request.
        if (pending is null || !routeName.EndsWith("/goback_port", StringComparison.Ordinal))
        {
            return false;
        }

        confirmation = pending;
        // Cleared so one offer is confirmed and recorded only once.
        pending = null;
        foreach (var state in confirmation.FriendlyStates.Where(static state => state.Evacuated))
        {
            evacuated.Add((state.FleetRole, state.Slot));
        }

        return true;
    }

    public IReadOnlyList<FriendlyShipState> ApplyConfirmedEvacuations(int fleetId, IReadOnlyList<FriendlyShipState> friendlyStates)
    {
        // Returns the caller's own list when nothing has been confirmed.
        if (evacuated.Count == 0)
        {
            return friendlyStates;
        }

        return friendlyStates
            .Select(state => !state.Evacuated && evacuated.Contains((state.FleetRole, state.Slot))
                ? state with { Evacuated = true }
                : state)
            .ToArray();
    }
}
