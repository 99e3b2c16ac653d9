using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// Finds a sortie's fleet members: the main fleet, and the escort of a combined fleet.
/// </summary>
public static class VoyageFleetAccess
{
    /// <summary>
    /// Main fleet members come first, then the escort, each in starting order. A fleet that is not
    /// combined yields only Main roles.
    /// </summary>
    public static IEnumerable<(VoyageShipRecord Ship, CombatantFleetRole Role)> StartingMembers(VoyageRecord voyage) =>
        voyage.StartingFleet.Select(ship => (ship, CombatantFleetRole.Main))
            .Concat(voyage.StartingEscortFleet.Select(ship => (ship, CombatantFleetRole.Escort)));

    /// <summary>
    /// Null until the voyage has returned to port.
    /// </summary>
    public static IReadOnlyList<VoyageShipRecord>? EndingFleetOf(VoyageRecord voyage, CombatantFleetRole role) =>
        role == CombatantFleetRole.Escort ? voyage.EndingEscortFleet : voyage.EndingFleet;

    /// <summary>
    /// The same ship at the end: matched by roster id when known, else by slot and ship id.
    /// </summary>
    public static VoyageShipRecord? FindEndingShip(IReadOnlyList<VoyageShipRecord>? endingFleet, VoyageShipRecord start) =>
        endingFleet?.FirstOrDefault(ship => start.RosterId > 0
            ? ship.RosterId == start.RosterId
            : ship.Slot == start.Slot && ship.ShipId == start.ShipId);

    /// <summary>
    /// The starting ship a friendly combatant stands for; null for the other sides.
    /// </summary>
    public static VoyageShipRecord? FindStartingShip(VoyageRecord voyage, VoyageCombatantRecord? combatant)
    {
        // The side must be exactly "friendly" because the comparison is ordinal and
        // case-sensitive. Enemy and any other side give null.
        if (combatant is null || !string.Equals(combatant.Side, "friendly", StringComparison.Ordinal))
        {
            return null;
        }

        // Any fleet value other than exactly "escort" looks in the main fleet.
        var fleet = string.Equals(combatant.Fleet, "escort", StringComparison.Ordinal)
            ? voyage.StartingEscortFleet
            : voyage.StartingFleet;
        // Matched by slot alone. Null when no starting ship has that slot.
        return fleet.FirstOrDefault(ship => ship.Slot == combatant.Slot);
    }
}
