namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// The harbor as last seen: admiral, resources, fleets, docks, quests, air bases, map gauges and the
/// cells of the maps sortied to. Record equality compares the lists by reference.
/// </summary>
public sealed record HarborSnapshot(
    DateTimeOffset ObservedAt,
    AdmiralSnapshot Admiral,
    ResourceSnapshot? Resources,
    IReadOnlyList<FleetSnapshot> Fleets,
    IReadOnlyList<DockSnapshot> RepairDocks,
    IReadOnlyList<DockSnapshot> ConstructionDocks,
    IReadOnlyList<QuestSnapshot> Quests,
    IReadOnlyList<AirBaseSnapshot> AirBases,
    IReadOnlyList<MapGaugeSnapshot> MapGauges,
    IReadOnlyList<MapCellSnapshot> MapCells,
    int? ActiveQuestCount = null,
    int? MaxQuestCount = null);

/// <summary>
/// Level, rank, ranking points and the caps may be null. ShipCount and EquipmentCount are always
/// set.
/// </summary>
public sealed record AdmiralSnapshot(
    string? Nickname,
    int? Level,
    int? Rank,
    int? Senka,
    int ShipCount,
    int? MaxShips,
    int EquipmentCount,
    int? MaxEquipment);

/// <summary>
/// One cell of a map, as the sortie start and next-cell responses describe it.
/// </summary>
public sealed record MapCellSnapshot(int MapAreaId, int MapInfoNo, int EdgeId, int NodeNo, int? Distance, int ColorNo);
