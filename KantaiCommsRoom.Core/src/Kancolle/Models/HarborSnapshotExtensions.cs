namespace KantaiCommsRoom.Core.Kancolle.Models;

public static class HarborSnapshotExtensions
{
    /// <summary>
    /// A null snapshot gives null.
    /// </summary>
    public static FleetSnapshot? GetFleet(this HarborSnapshot? snapshot, int fleetId) =>
        snapshot?.Fleets.GetFleet(fleetId);

    /// <summary>
    /// The first fleet with the id, or null when none matches.
    /// </summary>
    public static FleetSnapshot? GetFleet(this IReadOnlyList<FleetSnapshot> fleets, int fleetId) =>
        fleets.FirstOrDefault(fleet => fleet.FleetId == fleetId);

    /// <summary>
    /// True while a repair dock holds the ship and its repair has not completed yet.
    /// </summary>
    public static bool IsShipUnderRepair(this HarborSnapshot? snapshot, ShipSnapshot ship, DateTimeOffset now) =>
        snapshot is not null
        && ship.RosterId > 0
        && snapshot.RepairDocks.Any(dock => dock.ShipRosterId == ship.RosterId && dock.CompleteAt > now);

    /// <summary>
    /// The ships of the given fleets that a damage warning is about: neither evacuated nor in repair.
    /// </summary>
    public static IEnumerable<ShipSnapshot> GetDamageWarningSubjects(
        this HarborSnapshot? snapshot,
        IEnumerable<int> fleetIds,
        DateTimeOffset now)
    {
        if (snapshot is null)
        {
            return [];
        }

        // Distinct stops a fleet named twice from listing its ships twice. The dock check also
        // catches ships whose InRepair flag is false but whose dock is still running.
        return fleetIds
            .Distinct()
            .Select(snapshot.GetFleet)
            .Where(fleet => fleet is not null)
            .SelectMany(fleet => fleet!.Ships)
            .Where(ship => !ship.Evacuated && !ship.InRepair && !snapshot.IsShipUnderRepair(ship, now));
    }

    /// <summary>
    /// A null snapshot gives an empty list. Each call builds a new array.
    /// </summary>
    public static IReadOnlyList<MapCellSnapshot> GetMapCells(this HarborSnapshot? snapshot, int mapAreaId, int mapInfoNo) =>
        snapshot?.MapCells.Where(cell => cell.MapAreaId == mapAreaId && cell.MapInfoNo == mapInfoNo).ToArray() ?? [];
}
