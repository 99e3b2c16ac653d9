/*
 * Turns the reducer's state into the snapshots the rest of the program reads: a harbor snapshot of
 * fleets, docks, quests, air bases, map gauges and cells, and a roster of every ship and piece of
 * equipment. Both builders hold the shared lock for the whole build. They look ships and equipment
 * up through the master tables, and a missing master yields empty strings, zeros or nulls. Fleet
 * ships pass through ToFittedShip, which joins each slot with its equipment master so the air
 * power, search, combat, transport and readiness calculators can work on them.
 */
using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

public sealed partial class HarborStateReducer
{
    /// <summary>
    /// Landing craft (大発動艇 and its kin), the equipment category that marks a ship as able to
    /// carry daihatsu.
    /// </summary>
    private const int LandingCraftCategory = 24;

    public HarborSnapshot BuildSnapshot(DateTimeOffset observedAt)
    {
        lock (gate)
        {
            // Roster ids of ships in a repair dock whose state is 1; each ship snapshot checks
            // membership to set its repairing flag.
            var repairing = repairDocks.Where(dock => dock.State == 1).Select(dock => dock.ShipRosterId).ToHashSet();
            // Fleets come out in fleet id order, since the fleets collection is sorted by key.
            var fleetSnapshots = fleets.Values
                .Select(fleet =>
                {
                    // Roster ids with no ship state are dropped, so a fleet can list fewer members
                    // than it has roster ids.
                    var fitted = fleet.ShipRosterIds
                        .Where(ships.ContainsKey)
                        .Select(id => ToFittedShip(ships[id], repairing))
                        .ToArray();
                    var members = fitted.Select(item => item.Ship).ToArray();
                    var airPower = FleetAirPowerCalculator.Calculate(fitted);
                    // The fleet's speed is its slowest member's, or 0 for an empty fleet. The
                    // search score uses the admiral level, or 0 while it is unknown. Combat stats
                    // stay null for an empty fleet, and the transport point is left null here and
                    // filled in below.
                    var fleetSnapshot = new FleetSnapshot(
                        fleet.FleetId,
                        fleet.Name,
                        members,
                        fleet.Expedition,
                        members.Length == 0 ? 0 : members.Min(ship => ship.Speed),
                        airPower.Min,
                        airPower.Basic,
                        airPower.Max,
                        SearchScoreCalculator.Calculate(fitted, admiral.Level ?? 0),
                        null,
                        members.Length == 0 ? null : FleetCombatStatsCalculator.Calculate(fitted));
                    // The transport estimator takes whole fleet snapshots, so the fleet is built
                    // first and then copied with its own S-rank estimate; a null estimate leaves
                    // the point null.
                    return fleetSnapshot with { TransportPoint = TransportPointEstimator.Estimate([fleetSnapshot])?.SRank };
                })
                .ToArray();
            // Ship and equipment counts are taken from the collections held now, not from what the
            // admiral record last carried. Quests are ordered by id, air bases by area then base,
            // gauges by map id, and cells by area, map number and then edge id.
            return new HarborSnapshot(
                observedAt,
                admiral with { ShipCount = ships.Count, EquipmentCount = equipment.Count },
                resources,
                fleetSnapshots,
                repairDocks.Select(ToDockSnapshot).ToArray(),
                constructionDocks.Select(ToDockSnapshot).ToArray(),
                quests.Values.OrderBy(quest => quest.QuestId).Select(ToQuestSnapshot).ToArray(),
                airBases.Values.OrderBy(airBase => airBase.AreaId).ThenBy(airBase => airBase.BaseId).Select(ToAirBaseSnapshot).ToArray(),
                mapGauges.Values.OrderBy(gauge => gauge.MapId).Select(ToMapGaugeSnapshot).ToArray(),
                mapCells
                    .OrderBy(map => map.Key)
                    .SelectMany(map => map.Value.Values
                        .OrderBy(cell => cell.EdgeId)
                        .Select(cell => new MapCellSnapshot(map.Key.AreaId, map.Key.MapNo, cell.EdgeId, cell.NodeNo, cell.Distance, cell.ColorNo)))
                    .ToArray(),
                activeQuestCount,
                maxQuestCount);
        }
    }

    /// <summary>
    /// Every ship and every piece of equipment, each piece with the ship that carries it.
    /// </summary>
    public RosterSnapshot BuildRoster(DateTimeOffset observedAt)
    {
        lock (gate)
        {
            var repairing = repairDocks.Where(dock => dock.State == 1).Select(dock => dock.ShipRosterId).ToHashSet();
            // Maps each equipment instance id to the ship carrying it, through the regular slots
            // and the ex-slot. Ids of 0 or less are skipped as empty slots. If two ships list the
            // same instance, the ship enumerated last is kept.
            var carriers = new Dictionary<int, ShipState>();
            foreach (var ship in ships.Values)
            {
                foreach (var instanceId in ship.Slots.Append(ship.ExSlot).Where(id => id > 0))
                {
                    carriers[instanceId] = ship;
                }
            }
            var shipEntries = ships.Values
                .OrderBy(ship => ship.RosterId)
                .Select(ship => ToRosterEntry(ship, repairing))
                .ToArray();
            // Pieces are listed in instance id order. A piece whose master is unknown gets an
            // empty name and zero stats. The category name needs both the master and a name for
            // its category. A piece no ship carries gets carrier roster id 0 and an empty ship
            // name.
            var equipmentEntries = equipment.Values
                .OrderBy(item => item.InstanceId)
                .Select(item =>
                {
                    equipmentMasters.TryGetValue(item.EquipmentId, out var master);
                    carriers.TryGetValue(item.InstanceId, out var carrier);
                    return new EquipmentInventoryEntry(
                        item.InstanceId,
                        item.EquipmentId,
                        master?.Name ?? string.Empty,
                        master?.CategoryId ?? 0,
                        master is not null && equipmentCategoryNames.TryGetValue(master.CategoryId, out var category) ? category : string.Empty,
                        master?.IconType ?? 0,
                        master?.Firepower ?? 0,
                        master?.Torpedo ?? 0,
                        master?.Bombing ?? 0,
                        master?.AntiAir ?? 0,
                        master?.AntiSubmarine ?? 0,
                        master?.LineOfSight ?? 0,
                        master?.Accuracy ?? 0,
                        master?.Evasion ?? 0,
                        master?.Armor ?? 0,
                        master?.Range ?? 0,
                        item.Level,
                        item.AircraftLevel,
                        item.Locked,
                        carrier?.RosterId ?? 0,
                        carrier is null ? string.Empty : ShipName(carrier.ShipId));
                })
                .ToArray();
            return new RosterSnapshot(observedAt, shipEntries, equipmentEntries);
        }
    }

    /// <summary>
    /// The fleet ship with its equipment's master stats, and the special attacks they make it ready
    /// for.
    /// </summary>
    private FittedShip ToFittedShip(ShipState ship, HashSet<int> repairing)
    {
        shipMasters.TryGetValue(ship.ShipId, out var master);
        // Slot i takes its aircraft count from OnSlots[i], or 0 past the end of OnSlots, and only
        // the first SlotCount slots are kept.
        var slots = ship.Slots
            .Select((instanceId, index) => ToSlot(instanceId, index < ship.OnSlots.Count ? ship.OnSlots[index] : 0, false))
            .Take(ship.SlotCount)
            .ToList();
        // Any nonzero ex-slot id adds an ex slot with no aircraft. An id that matches no owned
        // equipment becomes an empty slot that is still marked as the ex slot.
        if (ship.ExSlot != 0)
        {
            slots.Add(ToSlot(ship.ExSlot, 0, true));
        }
        // Only filled slots feed the calculators, each with its master's anti-air, anti-submarine
        // and line of sight, or 0 without a master.
        var equipmentStats = slots
            .Where(slot => !slot.IsEmpty)
            .Select(slot =>
            {
                equipmentMasters.TryGetValue(slot.EquipmentId, out var stats);
                return new FittedEquipment(
                    slot.EquipmentId,
                    slot.Name,
                    slot.CategoryId,
                    slot.IconType,
                    stats?.AntiAir ?? 0,
                    stats?.AntiSubmarine ?? 0,
                    stats?.LineOfSight ?? 0,
                    slot.ImprovementLevel,
                    slot.AircraftLevel,
                    slot.AircraftCount);
            })
            .ToArray();
        // Readiness starts as None because its calculator needs the finished fitted ship.
        var snapshot = new ShipSnapshot(
            ship.RosterId,
            ship.ShipId,
            master?.Name ?? string.Empty,
            ship.Level,
            ship.CurrentHp,
            ship.MaxHp,
            ship.Condition,
            ship.Fuel,
            ship.Ammo,
            master?.FuelMax ?? 0,
            master?.AmmoMax ?? 0,
            ship.Speed,
            ShipTypeName(master),
            ship.LineOfSight,
            BannerPath(ship.ShipId),
            ship.OnSlots,
            slots,
            repairing.Contains(ship.RosterId),
            evacuatedShipIds.Contains(ship.RosterId),
            master?.ShipTypeId ?? 0,
            master?.ClassId ?? 0,
            ship.ExperienceToNext,
            NextRemodelLevel(master),
            ShipCombatReadiness.None,
            ship.Firepower,
            ship.Torpedo,
            ship.AntiAir,
            ship.Armor,
            ship.SallyArea,
            master?.MaxEq,
            ship.Locked,
            ship.AntiSubmarine,
            ship.Luck,
            ship.Evasion);
        var fitted = new FittedShip(snapshot, equipmentStats);
        // The readiness computed from the fitted ship replaces None in the ship snapshot carried
        // by the returned fitted ship.
        return fitted with { Ship = snapshot with { CombatReadiness = ShipCombatReadinessCalculator.Calculate(fitted) } };
    }

    private EquipmentSlotSnapshot ToSlot(int instanceId, int aircraftCount, bool isExSlot)
    {
        // An instance id that is not owned equipment, 0 included, gives an empty slot that still
        // keeps its aircraft count and ex-slot flag.
        if (!equipment.TryGetValue(instanceId, out var item))
        {
            return new EquipmentSlotSnapshot(0, 0, string.Empty, 0, 0, 0, aircraftCount, isExSlot);
        }
        equipmentMasters.TryGetValue(item.EquipmentId, out var master);
        return new EquipmentSlotSnapshot(
            instanceId,
            item.EquipmentId,
            master?.Name ?? string.Empty,
            master?.IconType ?? 0,
            item.Level,
            item.AircraftLevel,
            aircraftCount,
            isExSlot,
            master?.CategoryId ?? 0);
    }

    private ShipRosterEntry ToRosterEntry(ShipState ship, HashSet<int> repairing)
    {
        shipMasters.TryGetValue(ship.ShipId, out var master);
        // A ship listed in several fleets is reported with the first of them, which is the lowest
        // fleet id.
        var fleet = fleets.Values.FirstOrDefault(item => item.ShipRosterIds.Contains(ship.RosterId));
        // Equippable categories come from a per-ship override first, then from the ship type.
        // Without either the result is null, which makes the landing-craft flag false.
        var equipTypes = master is not null && shipEquipTypeOverrides.TryGetValue(master.ShipId, out var overrides)
            ? overrides
            : master is not null && shipTypes.TryGetValue(master.ShipTypeId, out var shipType) ? shipType.EquipTypes : null;
        var nextRemodel = NextRemodelLevel(master);
        // The ship counts as ready to remodel once its level reaches the next remodel level; a
        // ship with no remodel never does. Equipment names are joined with " / " over the regular
        // slots and the ex-slot, skipping ids that are not owned equipment.
        return new ShipRosterEntry(
            ship.RosterId,
            ship.ShipId,
            master?.Name ?? string.Empty,
            master?.Yomi,
            master?.ShipTypeId ?? 0,
            ShipTypeName(master),
            ship.Level,
            ship.Experience,
            ship.ExperienceToNext,
            nextRemodel,
            ship.Condition,
            ship.CurrentHp,
            ship.MaxHp,
            ship.Fuel,
            ship.Ammo,
            master?.FuelMax ?? 0,
            master?.AmmoMax ?? 0,
            ship.Firepower,
            ship.Torpedo,
            ship.AntiAir,
            ship.Armor,
            ship.Evasion,
            ship.AntiSubmarine,
            ship.LineOfSight,
            ship.Luck,
            ship.Speed,
            ship.Range,
            ship.Locked,
            ship.SallyArea,
            nextRemodel is { } level && ship.Level >= level,
            equipTypes?.Contains(LandingCraftCategory) == true,
            repairing.Contains(ship.RosterId),
            fleet?.FleetId ?? 0,
            fleet?.Name ?? string.Empty,
            string.Join(" / ", ship.Slots.Append(ship.ExSlot)
                .Where(equipment.ContainsKey)
                .Select(id => EquipmentName(equipment[id].EquipmentId))),
            BannerPath(ship.ShipId));
    }

    /// <summary>
    /// Null unless the master names both a remodel target and a remodel level above 0.
    /// </summary>
    private static int? NextRemodelLevel(ShipMaster? master) =>
        master is { RemodelShipId: > 0, RemodelLevel: > 0 } ? master.RemodelLevel : null;

    private string ShipTypeName(ShipMaster? master) =>
        master is not null && shipTypes.TryGetValue(master.ShipTypeId, out var shipType) ? shipType.Name : string.Empty;

    /// <summary>
    /// The game's banner resource of a ship, without the per-version key the client adds; the image
    /// caches match it by this prefix.
    /// </summary>
    private static string BannerPath(int shipId) =>
        shipId > 0 ? string.Create(CultureInfo.InvariantCulture, $"/kcs2/resources/ship/banner/{shipId:D4}") : string.Empty;

    private static DockSnapshot ToDockSnapshot(DockState dock) =>
        new(dock.DockId, dock.State, dock.Label, dock.ShipName, dock.CompleteAt, dock.ShipRosterId);

    /// <summary>
    /// A quest with no recorded periodicity gets an empty string.
    /// </summary>
    private QuestSnapshot ToQuestSnapshot(QuestState quest) =>
        new(
            quest.QuestId,
            quest.Name,
            quest.DetailText,
            quest.RewardText,
            quest.RewardMaterials,
            quest.State,
            quest.ProgressFlag,
            quest.ProgressPercent,
            quest.Badge,
            quest.Category,
            questPeriodicity.TryGetValue(quest.QuestId, out var periodicity) ? periodicity : string.Empty);

    private AirBaseSnapshot ToAirBaseSnapshot(AirBaseState airBase)
    {
        // Every known cell of every map in the base's area, since a base is matched to cells by
        // area alone.
        var cells = mapCells
            .Where(map => map.Key.AreaId == airBase.AreaId)
            .SelectMany(map => map.Value.Values)
            .ToArray();
        // A node label is the node number written in invariant digits.
        AirBaseTargetSnapshot ToTarget(MapCellState cell) =>
            new(cell.EdgeId, NodeLabel(cell.NodeNo), cell.Distance);
        // Reachable targets are cells with a known distance at or below the base's radius, and a
        // cell with no distance is never listed. A strike edge missing from the area's cells gets
        // a cell built from the edge id alone, so edge 7 shows with label 7 and no distance.
        return new AirBaseSnapshot(
            airBase.AreaId,
            mapAreas.TryGetValue(airBase.AreaId, out var area) ? area.Name : null,
            airBase.BaseId,
            airBase.Name,
            airBase.ActionKind,
            airBase.Distance,
            airBase.BaseDistance,
            airBase.BonusDistance,
            airBase.CurrentHp,
            airBase.MaxHp,
            airBase.Squadrons
                .Select(squadron =>
                {
                    // The equipment id comes from the owned instance when it exists, else from the
                    // id the squadron itself carries.
                    equipment.TryGetValue(squadron.SlotItemInstanceId, out var item);
                    var equipmentId = item?.EquipmentId ?? squadron.EquipmentId;
                    // Fighter power is all zeros when the master is unknown or the squadron is not
                    // in the normal state. Otherwise it comes from the master's category,
                    // anti-air, evasion and accuracy, with the piece's improvement level, aircraft
                    // level and the current aircraft count.
                    equipmentMasters.TryGetValue(equipmentId, out var master);
                    // Interceptors carry interception in api_houk and anti-bomber in api_houm.
                    var power = master is null || squadron.State != AirBaseSquadronSnapshot.StateNormal
                        ? new AirBaseSquadronFighterPower(0, 0, 0, 0)
                        : AirBaseFighterPowerCalculator.Compute(
                            master.CategoryId,
                            master.AntiAir,
                            master.Evasion,
                            master.Accuracy,
                            item?.Level ?? 0,
                            item?.AircraftLevel ?? 0,
                            squadron.AircraftCount);
                    return new AirBaseSquadronSnapshot(
                        squadron.SquadronId,
                        squadron.State,
                        squadron.SlotItemInstanceId,
                        equipmentId,
                        master?.Name ?? string.Empty,
                        squadron.AircraftCount,
                        squadron.MaxAircraftCount,
                        squadron.Condition,
                        item?.AircraftLevel ?? 0,
                        master?.Distance ?? 0,
                        power.Sortie,
                        power.SortieMin,
                        power.Defense,
                        power.DefenseMin);
                })
                .ToArray(),
            cells.Where(cell => cell.Distance is { } distance && distance <= airBase.Distance).Select(ToTarget).ToArray(),
            airBase.StrikeTargetEdges
                .Select(edge => cells.FirstOrDefault(cell => cell.EdgeId == edge) ?? new MapCellState(edge, edge, null, 0))
                .Select(ToTarget)
                .ToArray());
    }

    /// <summary>
    /// The display name is "area-map" followed by the map's name when one is known, and only "5-3"
    /// for area 5 map 3 without a name. Gauge types 1 to 3 and selected ranks 1 to 4 get fixed
    /// labels; any other code gets an empty label.
    /// </summary>
    private MapGaugeSnapshot ToMapGaugeSnapshot(MapGaugeState gauge) =>
        new(
            gauge.MapId,
            gauge.AreaId,
            gauge.MapNo,
            mapAreas.TryGetValue(gauge.AreaId, out var area) ? area.Name : null,
            mapNames.TryGetValue(gauge.MapId, out var name) && name.Length > 0
                ? $"{gauge.AreaId}-{gauge.MapNo} {name}"
                : $"{gauge.AreaId}-{gauge.MapNo}",
            gauge.Cleared,
            gauge.GaugeType,
            gauge.GaugeType switch
            {
                1 => "撃破",
                2 => "HP",
                3 => "輸送",
                _ => string.Empty,
            },
            gauge.CurrentHp,
            gauge.MaxHp,
            gauge.DefeatCount,
            gauge.RequiredDefeatCount,
            gauge.SelectedRank,
            gauge.SelectedRank switch
            {
                1 => "丁",
                2 => "丙",
                3 => "乙",
                4 => "甲",
                _ => string.Empty,
            });

    private static string NodeLabel(int nodeNo) => nodeNo.ToString(CultureInfo.InvariantCulture);
}
