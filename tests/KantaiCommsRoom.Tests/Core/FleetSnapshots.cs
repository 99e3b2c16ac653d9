/*
 * Static factories fill the long positional constructors of the snapshot records with fixed
 * values, so a test passes only the few values it varies.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Tests.Core;

/// <summary>
/// Builds harbor snapshots for the calculator and view tests.
/// </summary>
internal static class FleetSnapshots
{
    /// <summary>
    /// Every ship has master id = roster id + 100, the type name 駆逐艦, ShipTypeId 2 and luck 12;
    /// apart from these, only name, condition, sally area and slots can change.
    /// </summary>
    public static ShipSnapshot Ship(
        int rosterId,
        string name,
        int condition = 49,
        int sallyArea = 0,
        IReadOnlyList<EquipmentSlotSnapshot>? slots = null) =>
        new(rosterId, rosterId + 100, name, 50, 30, 30, condition, 10, 10, 10, 10, 10, "駆逐艦", 10,
            string.Empty, [], slots ?? [], false, false, ShipTypeId: 2, SallyArea: sallyArea, Luck: 12);

    /// <summary>
    /// The fleet is named 第n艦隊 after its id, and the trailing figures are fixed.
    /// </summary>
    public static FleetSnapshot Fleet(int fleetId, ExpeditionSnapshot? expedition, params ShipSnapshot[] ships) =>
        new(fleetId, $"第{fleetId}艦隊", ships, expedition, 10, 0, 0, 0);

    /// <summary>
    /// The admiral is 提督 at level 120; an omitted list becomes empty, and the unnamed list
    /// arguments are always empty.
    /// </summary>
    public static HarborSnapshot Harbor(
        DateTimeOffset at,
        IReadOnlyList<FleetSnapshot> fleets,
        IReadOnlyList<DockSnapshot>? repairDocks = null,
        IReadOnlyList<AirBaseSnapshot>? airBases = null,
        IReadOnlyList<MapGaugeSnapshot>? mapGauges = null) =>
        new(at, new AdmiralSnapshot("提督", 120, 1, null, 0, null, 0, null), null, fleets,
            repairDocks ?? [], [], [], airBases ?? [], mapGauges ?? [], []);
}
