using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Checks the fleets about to sortie into an event map for ships that already carry a sally tag
/// (札): such a ship is kept for the area of its tag and cannot go anywhere else.
/// </summary>
public static class SallyMisdeployEvaluator
{
    /// <summary>
    /// Areas above this are event areas.
    /// </summary>
    private const int LastRegularAreaId = 7;

    /// <summary>
    /// An event sortie is possible while the map list holds an event area; AreaId is the latest
    /// (highest) one. With no snapshot yet there is no map list, so the evaluation is inactive.
    /// </summary>
    public static EventSortieContextEvaluation EvaluateEventContext(HarborSnapshot? snapshot)
    {
        // A null snapshot counts as an empty map list.
        var eventAreas = (snapshot?.MapGauges ?? [])
            .Select(gauge => gauge.AreaId)
            .Where(areaId => areaId > LastRegularAreaId)
            .ToArray();
        return eventAreas.Length == 0
            ? new EventSortieContextEvaluation(false, null, EventSortieContextReason.Inactive)
            : new EventSortieContextEvaluation(true, eventAreas.Max(), EventSortieContextReason.EventMapListed);
    }

    /// <summary>
    /// The fleets checked are those already sortied, else fleet 1, with fleet 2 while a combined
    /// fleet is formed. Tagged ships make a Weak warning when they all share one tag (right only if
    /// the map is that tag's), and a Strong one when their tags differ, since then some ship is
    /// tagged for another area than the others whatever the map.
    /// </summary>
    public static SallyMisdeployEvaluation Evaluate(
        HarborSnapshot snapshot,
        int combinedFleetType,
        IReadOnlySet<int> activeSortieFleetIds)
    {
        // Active sortie fleets are read in id order, so reserved ships come out in fleet order.
        IEnumerable<int> fleetIds = activeSortieFleetIds.Count > 0
            ? activeSortieFleetIds.Order()
            : combinedFleetType > 0 ? [1, 2] : [1];
        // Fleet ids missing from the snapshot are skipped; only ships whose tag is above 0 are
        // listed.
        var reservedShips = fleetIds
            .Select(snapshot.GetFleet)
            .Where(fleet => fleet is not null)
            .SelectMany(fleet => fleet!.Ships
                .Where(ship => ship.SallyArea > 0)
                .Select(ship => new SallyReservedShip(ship.Name, ship.SallyArea)))
            .ToArray();
        // No tagged ship returns the shared None instance.
        if (reservedShips.Length == 0)
        {
            return SallyMisdeployEvaluation.None;
        }

        // Example: tags 2 and 2 give Weak with [2]; tags 3 and 1 give Strong with [1, 3].
        var taggedAreas = reservedShips.Select(ship => ship.SallyArea).Distinct().Order().ToArray();
        return new SallyMisdeployEvaluation(
            taggedAreas.Length > 1 ? SallyMisdeployLevel.Strong : SallyMisdeployLevel.Weak,
            reservedShips,
            taggedAreas);
    }
}
