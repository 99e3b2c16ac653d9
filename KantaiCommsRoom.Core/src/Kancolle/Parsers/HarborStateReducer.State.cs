/*
 * Holds the reducer's state: the game's master tables, the player's ships, equipment, fleets,
 * quests, air bases, map gauges and cells, and the counters around them, all guarded by one lock
 * object. Seeding fills quests, air bases, gauges, cells and quest counts from a stored snapshot
 * only where nothing is held yet. The public lookups each take the lock for their read. The static
 * JSON helpers read fields with fallbacks, so a missing or mistyped field yields 0, an empty
 * string or an empty array instead of an exception.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

/// <summary>
/// Folds the game's API responses into harbor state. One instance is fed one response at a time;
/// the lookups may be called from other threads and take the same lock.
/// </summary>
public sealed partial class HarborStateReducer
{
    /// <summary>
    /// Each member that reads or writes the fields below locks this object; the full-art lookup
    /// holds it only for its dictionary read.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<int, ShipMaster> shipMasters = new();
    private readonly Dictionary<int, EquipmentMaster> equipmentMasters = new();
    private readonly Dictionary<int, ShipTypeMaster> shipTypes = new();
    private readonly Dictionary<int, string> useItemNames = new();
    private readonly Dictionary<int, ShipGraphMaster> shipGraphs = new();
    private readonly Dictionary<int, string> equipmentCategoryNames = new();
    private readonly Dictionary<int, MapAreaMasterSnapshot> mapAreas = new();
    private readonly Dictionary<int, string> mapNames = new();
    /// <summary>
    /// Names for the current event's areas, checked before the map area master; they are replaced
    /// whole when set or seeded.
    /// </summary>
    private IReadOnlyDictionary<int, string> eventAreaNameOverrides = new Dictionary<int, string>();
    private readonly Dictionary<int, MissionMasterSnapshot> missions = new();
    /// <summary>
    /// Equippable category sets per ship id that take the place of the ship type's set when
    /// present.
    /// </summary>
    private readonly Dictionary<int, IReadOnlySet<int>> shipEquipTypeOverrides = new();

    private readonly Dictionary<int, ShipState> ships = new();
    private readonly Dictionary<int, EquipmentState> equipment = new();
    /// <summary>
    /// Sorted so that fleets come out in fleet id order.
    /// </summary>
    private readonly SortedDictionary<int, FleetState> fleets = new();
    private readonly Dictionary<int, int> useItemCounts = new();
    private readonly Dictionary<int, QuestState> quests = new();
    private readonly Dictionary<int, string> questPeriodicity = new();
    private readonly Dictionary<(int AreaId, int BaseId), AirBaseState> airBases = new();
    private readonly Dictionary<int, MapGaugeState> mapGauges = new();
    /// <summary>
    /// Cells per map, keyed by (area, map number) and then by edge id; filled through CellsOf.
    /// </summary>
    private readonly Dictionary<(int AreaId, int MapNo), Dictionary<int, MapCellState>> mapCells = new();
    /// <summary>
    /// Roster ids that ship snapshots report with their evacuated flag set.
    /// </summary>
    private readonly HashSet<int> evacuatedShipIds = new();
    private IReadOnlyList<DockState> repairDocks = [];
    private IReadOnlyList<DockState> constructionDocks = [];
    /// <summary>
    /// Starts with unknown values; harbor snapshots overwrite its ship and equipment counts from
    /// the collections.
    /// </summary>
    private AdmiralSnapshot admiral = new(null, null, null, null, 0, null, 0, null);
    private ResourceSnapshot? resources;
    private int combinedFleetType;
    private int? activeQuestCount;
    private int? maxQuestCount;
    private bool hasHarborState;
    /// <summary>
    /// Stays false until the game lists owned use items, so counts read as unknown rather than 0
    /// before then.
    /// </summary>
    private bool useItemsListed;
    private HarborSnapshot? seededSnapshot;
    private IReadOnlyList<int> pendingEscapeRosterIds = [];
    private PendingConstruction? pendingConstruction;
    private Dictionary<int, IReadOnlyList<int>> pendingStrikePoints = [];

    private sealed partial record ShipState(
        int RosterId,
        int ShipId,
        int Level,
        long Experience,
        long ExperienceToNext,
        int CurrentHp,
        int MaxHp,
        int Condition,
        int Fuel,
        int Ammo,
        IReadOnlyList<int> Slots,
        int ExSlot,
        IReadOnlyList<int> OnSlots,
        int Firepower,
        int Torpedo,
        int AntiAir,
        int Armor,
        int Evasion,
        int AntiSubmarine,
        int LineOfSight,
        int Luck,
        int Speed,
        int Range,
        bool Locked,
        int SallyArea,
        int SlotCount);

    /// <summary>
    /// IsEnemy separates enemy masters, which the name catalog exports and the banner lookup
    /// accepts, from player ships, which the rarity and Akashi maps use.
    /// </summary>
    private sealed record ShipMaster(
        int ShipId,
        string Name,
        string? Yomi,
        int ShipTypeId,
        int ClassId,
        int RemodelLevel,
        int RemodelShipId,
        int FuelMax,
        int AmmoMax,
        IReadOnlyList<int> MaxEq,
        bool IsEnemy,
        int Rarity);

    private sealed record EquipmentMaster(
        string Name,
        int CategoryId,
        int IconType,
        int Firepower,
        int Torpedo,
        int Bombing,
        int AntiAir,
        int AntiSubmarine,
        int LineOfSight,
        int Accuracy,
        int Evasion,
        int Armor,
        int Range,
        int Distance);

    /// <summary>
    /// From api_mst_shipgraph: the face in the full art (api_weda x, y and api_wedb w, h) and where
    /// the port draws the normal and the damaged art (api_boko_n, api_boko_d).
    /// </summary>
    private sealed record ShipGraphMaster(int[] FaceOrigin, int[] FaceSize, int[] PortNormal, int[] PortDamaged);

    /// <summary>
    /// EquipTypes is the set of equipment category ids the ship type may carry.
    /// </summary>
    private sealed record ShipTypeMaster(string Name, IReadOnlySet<int> EquipTypes);

    private sealed record EquipmentState(int InstanceId, int EquipmentId, int Level, int AircraftLevel, bool Locked);

    private sealed record PendingConstruction(
        int DockId,
        int Fuel,
        int Ammo,
        int Steel,
        int Bauxite,
        int DevelopmentMaterial,
        bool Large,
        DateTimeOffset ObservedAt);

    /// <summary>
    /// Starts from the state a stored snapshot held: quests, air bases, map gauges and cells, which
    /// the game sends only on their own screens, and the snapshot itself until the first port.
    /// </summary>
    public void SeedLastKnownAuxiliaryState(HarborSnapshot snapshot)
    {
        lock (gate)
        {
            // The snapshot itself is always replaced, whatever else is held.
            seededSnapshot = snapshot;
            // Quest counts are taken only while unknown.
            activeQuestCount ??= snapshot.ActiveQuestCount;
            maxQuestCount ??= snapshot.MaxQuestCount;
            // Each collection is filled only when empty, so seeding after the game has sent live
            // data changes nothing there.
            if (quests.Count == 0)
            {
                foreach (var quest in snapshot.Quests)
                {
                    quests[quest.QuestId] = new QuestState(
                        quest.QuestId, quest.Name, quest.DetailText, quest.RewardText, quest.RewardMaterials ?? [],
                        quest.State, quest.ProgressFlag, quest.ProgressPercent, quest.Badge, quest.Category);
                    questPeriodicity[quest.QuestId] = quest.Periodicity;
                }
            }
            if (airBases.Count == 0)
            {
                foreach (var airBase in snapshot.AirBases)
                {
                    // Only the strike targets' edge ids are kept; the snapshot builder looks them
                    // up among the cells again.
                    airBases[(airBase.AreaId, airBase.BaseId)] = new AirBaseState(
                        airBase.AreaId, airBase.BaseId, airBase.Name, airBase.ActionKind,
                        airBase.Distance, airBase.BaseDistance, airBase.BonusDistance, airBase.CurrentHp, airBase.MaxHp,
                        airBase.Squadrons.Select(squadron => new AirBaseSquadronState(
                            squadron.SquadronId, squadron.State, squadron.SlotItemInstanceId, squadron.EquipmentId,
                            squadron.AircraftCount, squadron.MaxAircraftCount, squadron.Condition)).ToArray(),
                        airBase.StrikeTargets?.Select(target => target.EdgeId).ToArray() ?? []);
                }
            }
            if (mapGauges.Count == 0)
            {
                foreach (var gauge in snapshot.MapGauges)
                {
                    mapGauges[gauge.MapId] = new MapGaugeState(
                        gauge.MapId, gauge.AreaId, gauge.MapNo, gauge.Cleared, gauge.GaugeType,
                        gauge.CurrentHp, gauge.MaxHp, gauge.DefeatCount, gauge.RequiredDefeatCount, gauge.SelectedRank);
                }
            }
            // Cells are regrouped under their map through CellsOf and keyed by edge id.
            if (mapCells.Count == 0)
            {
                foreach (var cell in snapshot.MapCells)
                {
                    CellsOf(cell.MapAreaId, cell.MapInfoNo)[cell.EdgeId] =
                        new MapCellState(cell.EdgeId, cell.NodeNo, cell.Distance, cell.ColorNo);
                }
            }
            // Senka is taken from the stored snapshot only while none is known.
            if (admiral.Senka is null && snapshot.Admiral.Senka is { } senka)
            {
                admiral = admiral with { Senka = senka };
            }
        }
    }

    /// <summary>
    /// The resources as last reported, whether or not a harbor snapshot has been built since.
    /// </summary>
    public ResourceSnapshot? Resources
    {
        get
        {
            lock (gate)
            {
                return resources;
            }
        }
    }

    public int ResolveCombinedFleetType()
    {
        lock (gate)
        {
            return combinedFleetType;
        }
    }

    public IReadOnlyList<int> GetFleetShipRosterIds(int fleetId)
    {
        lock (gate)
        {
            // An unknown fleet gives an empty list.
            return fleets.TryGetValue(fleetId, out var fleet) ? fleet.ShipRosterIds : [];
        }
    }

    public int? ResolveFriendlyShipId(int fleetId, int slot)
    {
        lock (gate)
        {
            // slot is a zero-based position in the fleet. An unknown fleet, a position out of
            // range, or a roster id with no ship state gives null.
            return fleets.TryGetValue(fleetId, out var fleet)
                && slot >= 0 && slot < fleet.ShipRosterIds.Count
                && ships.TryGetValue(fleet.ShipRosterIds[slot], out var ship)
                    ? ship.ShipId
                    : null;
        }
    }

    public string? ResolveShipName(int masterShipId)
    {
        lock (gate)
        {
            // A master name comes first; the seeded enemy names cover ids the masters do not hold
            // yet.
            return shipMasters.TryGetValue(masterShipId, out var master) ? master.Name
                : seededNames.EnemyShipNames.TryGetValue(masterShipId, out var seeded) ? seeded
                : null;
        }
    }

    public int? ResolveShipTypeId(int masterShipId)
    {
        lock (gate)
        {
            return shipMasters.TryGetValue(masterShipId, out var master) ? master.ShipTypeId : null;
        }
    }

    public string? ResolveEquipmentName(int equipmentId)
    {
        lock (gate)
        {
            return equipmentMasters.TryGetValue(equipmentId, out var master) ? master.Name : null;
        }
    }

    /// <summary>
    /// The equipment's icon type (type[3] of the master); 0 when the equipment is unknown.
    /// </summary>
    public int ResolveEquipmentIconType(int equipmentId)
    {
        lock (gate)
        {
            return equipmentMasters.TryGetValue(equipmentId, out var master) ? master.IconType : 0;
        }
    }

    /// <summary>
    /// The face in the ship's full art, from the ship graph master; null before the master or for a
    /// ship without a face. A ship at half its HP or less shows the damaged art, which the port
    /// draws at another offset, so the face moves by the difference. shipOutwardOffsetPx widens the
    /// cut on every side; emulate2dShipIllustrationScale makes it square around the face, as the
    /// game frames its 2D illustrations.
    /// </summary>
    public ShipFullArtPlacement? ResolveShipFullArtPlacement(
        int shipId,
        int currentHp = 1,
        int maxHp = 1,
        int shipOutwardOffsetPx = 0,
        bool emulate2dShipIllustrationScale = false)
    {
        // Only the dictionary read takes the lock; the arithmetic below works on the record
        // fetched.
        ShipGraphMaster? graph;
        lock (gate)
        {
            if (!shipGraphs.TryGetValue(shipId, out graph))
            {
                return null;
            }
        }

        // Arrays shorter than two entries, or a face without a positive width and height, give
        // null.
        if (graph.FaceOrigin.Length < 2 || graph.FaceSize.Length < 2 || graph.FaceSize[0] <= 0 || graph.FaceSize[1] <= 0)
        {
            return null;
        }

        double x = graph.FaceOrigin[0];
        double y = graph.FaceOrigin[1];
        double width = graph.FaceSize[0];
        double height = graph.FaceSize[1];
        // The damaged art applies when current HP is at most half of max: 20 of 40 passes because
        // 40 <= 40. The defaults 1 and 1 give 2 > 1, so the normal art is used. Example: normal
        // (10, 0) and damaged (4, 2) move the face by (6, -2).
        if (maxHp > 0 && currentHp * 2 <= maxHp && graph.PortNormal.Length >= 2 && graph.PortDamaged.Length >= 2)
        {
            x += graph.PortNormal[0] - graph.PortDamaged[0];
            y += graph.PortNormal[1] - graph.PortDamaged[1];
        }

        // Example: a 60 by 40 face becomes 60 by 60 and moves up by 10, so it stays centred.
        if (emulate2dShipIllustrationScale && width != height)
        {
            var side = Math.Max(width, height);
            x -= (side - width) / 2;
            y -= (side - height) / 2;
            width = height = side;
        }

        // Each side widens by the offset: 5 moves the origin by -5 and adds 10 to width and
        // height.
        x -= shipOutwardOffsetPx;
        y -= shipOutwardOffsetPx;
        width += shipOutwardOffsetPx * 2;
        height += shipOutwardOffsetPx * 2;
        // Left and top are clamped at 0, while the right and bottom edges stay where rounding puts
        // them. An origin at x -3 with width 70 gives left 0 and width 67.
        var left = Math.Max(0, (int)Math.Round(x));
        var top = Math.Max(0, (int)Math.Round(y));
        return new ShipFullArtPlacement(
            left,
            top,
            (int)Math.Round(x + width) - left,
            (int)Math.Round(y + height) - top);
    }

    /// <summary>
    /// An event area's name from the names set for the current event, before the game's master.
    /// </summary>
    public string? ResolveMapAreaName(int mapAreaId)
    {
        lock (gate)
        {
            // The lookup order is event override, then the live area master, then the seeded name.
            return eventAreaNameOverrides.TryGetValue(mapAreaId, out var overridden) ? overridden
                : mapAreas.TryGetValue(mapAreaId, out var area) ? area.Name
                : seededNames.MapAreaNames.TryGetValue(mapAreaId, out var seeded) ? seeded
                : null;
        }
    }

    public void SetCurrentEventAreaNameOverrides(IReadOnlyDictionary<int, string> names)
    {
        lock (gate)
        {
            // A copy is kept, so later changes to the caller's dictionary do not reach the
            // lookups.
            eventAreaNameOverrides = new Dictionary<int, string>(names);
        }
    }

    /// <summary>
    /// The banner of an enemy ship; null for an id the master does not list as an enemy.
    /// </summary>
    public string? ResolveEnemyShipBannerPath(int masterShipId)
    {
        lock (gate)
        {
            return shipMasters.TryGetValue(masterShipId, out var master) && master.IsEnemy ? BannerPath(masterShipId) : null;
        }
    }

    /// <summary>
    /// The rarity (api_backs) of the player ship with this name; 0 when no such ship is known.
    /// </summary>
    public int ResolveShipRarity(string shipName)
    {
        lock (gate)
        {
            // Names are compared exactly. With several player masters of one name, the first in
            // dictionary enumeration wins.
            return shipMasters.Values.FirstOrDefault(master => !master.IsEnemy && master.Name == shipName)?.Rarity ?? 0;
        }
    }

    public string? ResolveMapName(int mapAreaId, int mapNo)
    {
        lock (gate)
        {
            // Map names are keyed by area id times 10 plus map number, so area 7 map 2 is key 72;
            // live master names come before seeded ones.
            return mapNames.TryGetValue(mapAreaId * 10 + mapNo, out var name) ? name
                : seededNames.MapNames.TryGetValue(mapAreaId * 10 + mapNo, out var seeded) ? seeded
                : null;
        }
    }

    public IReadOnlyDictionary<int, string> GetUseItemNames()
    {
        lock (gate)
        {
            // A copy, so callers cannot change the reducer's table.
            return new Dictionary<int, string>(useItemNames);
        }
    }

    /// <summary>
    /// Null until the game has listed the owned use items; an item missing from the list is 0.
    /// </summary>
    public int? GetOwnedUseItemCount(int useItemId)
    {
        lock (gate)
        {
            return !useItemsListed ? null : useItemCounts.TryGetValue(useItemId, out var count) ? count : 0;
        }
    }

    /// <summary>
    /// How many pieces of one equipment are owned, and how many of them no ship carries.
    /// </summary>
    public (int Owned, int Unequipped) DescribeEquipmentStock(int equipmentId)
    {
        lock (gate)
        {
            // Example: three pieces of one equipment, one of them in a ship's ex-slot, give (3,
            // 2).
            var equipped = EquippedInstanceIds();
            var owned = equipment.Values.Where(item => item.EquipmentId == equipmentId).ToArray();
            return (owned.Length, owned.Count(item => !equipped.Contains(item.InstanceId)));
        }
    }

    public AkashiNameMaps GetAkashiNameMaps()
    {
        lock (gate)
        {
            // Each map is a fresh dictionary built under the lock; ship names leave out enemy
            // masters.
            return new AkashiNameMaps(
                equipmentMasters.ToDictionary(pair => pair.Key, pair => pair.Value.Name),
                equipmentMasters.ToDictionary(pair => pair.Key, pair => pair.Value.IconType),
                shipMasters.Where(pair => !pair.Value.IsEnemy).ToDictionary(pair => pair.Key, pair => pair.Value.Name),
                new Dictionary<int, string>(useItemNames));
        }
    }

    public void Dispose()
    {
        // Clears the ships, equipment, fleets, quests, air bases, gauges and cells; master tables,
        // counts and name tables stay as they are.
        lock (gate)
        {
            ships.Clear();
            equipment.Clear();
            fleets.Clear();
            quests.Clear();
            airBases.Clear();
            mapGauges.Clear();
            mapCells.Clear();
        }
    }

    /// <summary>
    /// Instance ids in any ship's regular slots or ex-slot; ids of 0 or less mark empty slots and
    /// are left out.
    /// </summary>
    private HashSet<int> EquippedInstanceIds() =>
        ships.Values.SelectMany(ship => ship.Slots.Append(ship.ExSlot)).Where(id => id > 0).ToHashSet();

    /// <summary>
    /// Returns the cell table of a map, creating and registering an empty one on first use so that
    /// callers can write into it directly.
    /// </summary>
    private Dictionary<int, MapCellState> CellsOf(int areaId, int mapNo)
    {
        if (!mapCells.TryGetValue((areaId, mapNo), out var cells))
        {
            cells = new Dictionary<int, MapCellState>();
            mapCells[(areaId, mapNo)] = cells;
        }
        return cells;
    }

    /// <summary>
    /// A non-object element, a missing field, a non-number value or a number that does not fit an
    /// int all give the fallback.
    /// </summary>
    private static int Int(JsonElement element, string name, int fallback = 0) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : fallback;

    /// <summary>
    /// Works as Int does, but reads 64-bit values and always falls back to 0.
    /// </summary>
    private static long Long(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var number)
            ? number
            : 0;

    /// <summary>
    /// Anything but a JSON string gives an empty string.
    /// </summary>
    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// A JSON null counts as absent, so callers never receive a null element as present.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out value)
            && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
        {
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Empty when the field is absent, null or not an array.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : [];

    /// <summary>
    /// Elements that are not int numbers become 0 in place, so positions are kept: [3, null, 5]
    /// gives [3, 0, 5].
    /// </summary>
    private static int[] Ints(JsonElement element, string name) =>
        TryGet(element, name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
                .Select(item => item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var number) ? number : 0)
                .ToArray()
            : [];

    /// <summary>
    /// The first value of a stat array such as api_karyoku [current, max]; a plain number is taken
    /// as it is.
    /// </summary>
    private static int First(JsonElement element, string name)
    {
        if (!TryGet(element, name, out var value))
        {
            return 0;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetInt32(out var number) ? number : 0;
        }
        // Example: api_karyoku [30, 79] gives 30, a plain 30 gives 30, and an empty array gives 0.
        var values = Ints(element, name);
        return values.Length > 0 ? values[0] : 0;
    }

    /// <summary>
    /// 0 or a negative value means no time and gives null.
    /// </summary>
    private static DateTimeOffset? FromEpochMilliseconds(long milliseconds) =>
        milliseconds > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds) : null;
}
