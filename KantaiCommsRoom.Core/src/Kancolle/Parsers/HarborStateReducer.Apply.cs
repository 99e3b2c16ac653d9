/*
 * Keeps the harbor state up to date from game API responses. Apply routes each response to one
 * handler by its route, and every handler works under one lock. A handler changes the shared
 * dictionaries and fields (ships, fleets, equipment, docks, quests, map gauges, air bases,
 * masters) and returns whether the result is worth a new snapshot. Some routes are only understood
 * together with another: a construction request waits for a dock response, strike points wait for
 * the sortie start, and evacuation offers wait for goback_port. Each call also fills an
 * UpdateContext with notifications, workshop and remodel records and other events, and these go
 * out on the returned HarborUpdate.
 */
using System.Globalization;
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Statistics;

namespace KantaiCommsRoom.Core.Kancolle.Parsers;

public sealed partial class HarborStateReducer
{
    /// <summary>
    /// A shared empty request, so a null request needs no allocation per call and handlers can read
    /// from the dictionary without null checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NoRequest = new Dictionary<string, string>();

    /// <summary>
    /// Folds one response's api_data into the state. Returns null for a route the harbor state does
    /// not follow; otherwise the update, whose Snapshot is null when the response carried nothing the
    /// harbor shows.
    /// </summary>
    public HarborUpdate? Apply(
        string route,
        JsonElement data,
        IReadOnlyDictionary<string, string>? request,
        DateTimeOffset observedAt)
    {
        // From here on every handler can treat the request as present. A missing request reads as
        // having no keys, so handlers that need request values return false.
        request ??= NoRequest;
        // Every read and write of the shared state goes through this lock, including the snapshot
        // and roster built at the end. An update therefore never mixes two responses.
        lock (gate)
        {
            // The context collects this response's side results: notifications, records and the
            // update kind. Handlers that set no kind leave it at Other.
            var context = new UpdateContext(route, observedAt);
            // Each arm gives true (changed, take a snapshot), false (handled, but no snapshot) or
            // null (route not followed). The practice arm sets its kind without touching state.
            // The two battleresult and goback_port routes for normal and combined fleets share one
            // handler each.
            var handled = route switch
            {
                "api_start2/getData" => ApplyMasters(data, context),
                "api_port/port" => ApplyPort(data, context),
                "api_get_member/require_info" => ApplyRequireInfo(data),
                "api_get_member/ship2" => ApplyShip2(data, context),
                "api_get_member/ship3" => ApplyShip3(data, context),
                "api_get_member/ship_deck" => ApplyShipDeck(data, context),
                "api_get_member/deck" => ApplyDecks(data),
                "api_get_member/ndock" => ApplyRepairDocks(data),
                "api_get_member/kdock" => ApplyConstructionDocks(data, context),
                "api_get_member/slot_item" => ApplySlotItems(data),
                "api_get_member/useitem" => ApplyUseItems(data),
                "api_get_member/material" => ApplyMaterials(data, observedAt),
                "api_get_member/questlist" => ApplyQuestList(data, request, context),
                "api_get_member/mapinfo" => ApplyMapInfo(data),
                "api_get_member/base_air_corps" => ApplyAirBases(data),
                "api_req_hokyu/charge" => ApplyCharge(data, context),
                "api_req_nyukyo/start" => ApplyRepairStart(request),
                "api_req_nyukyo/speedchange" => ApplyRepairSpeedChange(request),
                "api_req_kousyou/createship" => ApplyCreateShip(request, observedAt),
                "api_req_kousyou/createship_speedchange" => ApplyConstructionSpeedChange(request),
                "api_req_kousyou/getship" => ApplyGetShip(data),
                "api_req_kousyou/createitem" => ApplyCreateItem(data, request, context),
                "api_req_kousyou/destroyship" => ApplyDestroyShip(data, request, observedAt),
                "api_req_kousyou/destroyitem2" => ApplyDestroyItem(request),
                "api_req_kousyou/remodel_slot" => ApplyRemodelSlot(data, request, context),
                "api_req_kaisou/powerup" => ApplyPowerUp(data, request, context),
                "api_req_hensei/change" => ApplyFleetChange(request),
                "api_req_hensei/preset_select" => ApplyDeck(data),
                "api_req_hensei/combined" => ApplyCombined(data, request),
                "api_req_air_corps/set_plane" => ApplyAirCorpsPlanes(data, request),
                "api_req_air_corps/set_action" => ApplyAirCorpsActions(request),
                "api_req_air_corps/supply" => ApplyAirCorpsPlanes(data, request),
                "api_req_air_corps/change_name" => ApplyAirCorpsName(request),
                "api_req_map/start_air_base" => ApplyStrikePoints(request),
                "api_req_map/start" => ApplyMapCells(data, context, started: true),
                "api_req_map/next" => ApplyMapCells(data, context, started: false),
                "api_req_map/select_eventmap_rank" => ApplyEventMapRank(request),
                "api_req_sortie/battleresult" or "api_req_combined_battle/battleresult" => ApplyBattleResult(data, context),
                "api_req_sortie/goback_port" or "api_req_combined_battle/goback_port" => ApplyEvacuation(),
                "api_req_practice/battle" => context.Kind(HarborUpdateKind.Practice, changed: false),
                "api_req_mission/start" => ApplyMissionStart(data, request, observedAt),
                "api_req_mission/return_instruction" => ApplyMissionReturn(data, request),
                "api_req_mission/result" => ApplyMissionResult(data, request, context),
                "api_req_quest/start" => ApplyQuestState(request, 2),
                "api_req_quest/stop" => ApplyQuestState(request, 1),
                "api_req_quest/clearitemget" => ApplyQuestCleared(request),
                _ => (bool?)null,
            };
            // Only the default arm gives null. Unknown routes leave the state unchanged and give
            // no update at all.
            if (handled is null)
            {
                return null;
            }

            // A false result still yields an update with the roster and the context's events, only
            // without a snapshot. For example, a construction request gives false and so sends no
            // snapshot.
            var snapshot = handled.Value ? CurrentSnapshot(observedAt) : null;
            // The roster is rebuilt on every followed route, whether or not a snapshot is taken.
            return new HarborUpdate(context.UpdateKind, route, snapshot, BuildRoster(observedAt))
            {
                QuestsRefreshed = context.QuestsRefreshed,
                Notifications = context.Notifications,
                WorkshopRecords = context.WorkshopRecords,
                RemodelRecords = context.RemodelRecords,
                ConstructionStatistics = context.ConstructionStatistics,
                MissionMasters = context.MissionMasters,
                MapAreaMasters = context.MapAreaMasters,
                ModernizationResult = context.ModernizationResult,
                SallyAreaAssigned = context.SallyAreaAssigned,
                ExpeditionResultFleetId = context.ExpeditionResultFleetId,
                ExpeditionResultName = context.ExpeditionResultName,
                ExpeditionResultMissionId = context.ExpeditionResultMissionId,
                ExpeditionClearResult = context.ExpeditionClearResult,
            };
        }
    }

    /// <summary>
    /// Takes the hit points and evacuations a battle left on the sortied fleet (its escort is the
    /// next fleet). The update has no snapshot when no ship of the states was found.
    /// </summary>
    public HarborUpdate ApplyBattleFriendlyStates(int fleetId, IReadOnlyList<FriendlyShipState> states, DateTimeOffset observedAt)
    {
        // Runs under the same lock as Apply, because it writes the same ship dictionary.
        lock (gate)
        {
            var applied = false;
            foreach (var state in states)
            {
                // An escort ship's state is looked up in the fleet after the sortied one. With
                // fleetId 1, escort states go to fleet 2.
                var stateFleetId = state.FleetRole == CombatantFleetRole.Escort ? fleetId + 1 : fleetId;
                // State slots are 1-based. A slot of 0, or one beyond the fleet's current member
                // count, is skipped, and so is a roster id with no known ship.
                if (!fleets.TryGetValue(stateFleetId, out var fleet)
                    || state.Slot < 1
                    || state.Slot > fleet.ShipRosterIds.Count
                    || !ships.TryGetValue(fleet.ShipRosterIds[state.Slot - 1], out var ship))
                {
                    continue;
                }
                // Only the hit points change. Every other field of the ship record stays as last
                // read.
                ships[ship.RosterId] = ship with { CurrentHp = state.CurrentHp };
                if (state.Evacuated)
                {
                    // Evacuations are added to the set, never removed here. ApplyPort and a sortie
                    // start clear the set.
                    evacuatedShipIds.Add(ship.RosterId);
                }
                applied = true;
            }
            // This update uses the fixed route "battle" and kind Other. Its snapshot is built
            // directly and not through CurrentSnapshot.
            return new HarborUpdate(
                HarborUpdateKind.Other,
                "battle",
                applied ? BuildSnapshot(observedAt) : null,
                BuildRoster(observedAt));
        }
    }

    /// <summary>
    /// The harbor as now known; before the first port of this run it is the seeded snapshot, so that
    /// masters arriving first do not blank the restored dashboard.
    /// </summary>
    private HarborSnapshot CurrentSnapshot(DateTimeOffset observedAt) =>
        !hasHarborState && seededSnapshot is not null ? seededSnapshot : BuildSnapshot(observedAt);

    /// <summary>
    /// Loads every master table present in the data into the dictionaries. The useitem names are
    /// loaded before the missions, because mission rewards look their names up in that dictionary.
    /// A later call overwrites entries by id but never removes any.
    /// </summary>
    private bool ApplyMasters(JsonElement data, UpdateContext context)
    {
        foreach (var item in Items(data, "api_mst_stype"))
        {
            // api_equip_type is an object whose property names are type ids. A type is kept only
            // when its value is a nonzero number, and a name that does not parse counts as id 0.
            var equipTypes = TryGet(item, "api_equip_type", out var types) && types.ValueKind == JsonValueKind.Object
                ? types.EnumerateObject()
                    .Where(property => property.Value.ValueKind == JsonValueKind.Number && property.Value.GetInt32() != 0)
                    .Select(property => int.TryParse(property.Name, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0)
                    .ToHashSet()
                : new HashSet<int>();
            shipTypes[Int(item, "api_id")] = new ShipTypeMaster(Text(item, "api_name"), equipTypes);
        }
        foreach (var item in Items(data, "api_mst_ship"))
        {
            var id = Int(item, "api_id");
            // api_aftershipid is read as text and parsed. When it is missing or does not parse,
            // the value is 0.
            shipMasters[id] = new ShipMaster(
                id,
                Text(item, "api_name"),
                TryGet(item, "api_yomi", out _) ? Text(item, "api_yomi") : null,
                Int(item, "api_stype"),
                Int(item, "api_ctype"),
                Int(item, "api_afterlv"),
                int.TryParse(Text(item, "api_aftershipid"), NumberStyles.None, CultureInfo.InvariantCulture, out var after) ? after : 0,
                Int(item, "api_fuel_max"),
                Int(item, "api_bull_max"),
                Ints(item, "api_maxeq"),
                !TryGet(item, "api_sortno", out _),
                Int(item, "api_backs"));
        }
        foreach (var item in Items(data, "api_mst_shipgraph"))
        {
            shipGraphs[Int(item, "api_id")] = new ShipGraphMaster(
                Ints(item, "api_weda"),
                Ints(item, "api_wedb"),
                Ints(item, "api_boko_n"),
                Ints(item, "api_boko_d"));
        }
        foreach (var item in Items(data, "api_mst_slotitem"))
        {
            var id = Int(item, "api_id");
            // Only positions 2 and 3 of api_type are kept. A shorter array gives 0 for the missing
            // position.
            var type = Ints(item, "api_type");
            equipmentMasters[id] = new EquipmentMaster(
                Text(item, "api_name"),
                type.Length > 2 ? type[2] : 0,
                type.Length > 3 ? type[3] : 0,
                Int(item, "api_houg"),
                Int(item, "api_raig"),
                Int(item, "api_baku"),
                Int(item, "api_tyku"),
                Int(item, "api_tais"),
                Int(item, "api_saku"),
                Int(item, "api_houm"),
                Int(item, "api_houk"),
                Int(item, "api_souk"),
                Int(item, "api_leng"),
                Int(item, "api_distance"));
        }
        // Each entry replaces the whole set for that ship id instead of merging with an earlier
        // one.
        foreach (var item in Items(data, "api_mst_equip_ship"))
        {
            shipEquipTypeOverrides[Int(item, "api_ship_id")] = Ints(item, "api_equip_type").ToHashSet();
        }
        foreach (var item in Items(data, "api_mst_slotitem_equiptype"))
        {
            equipmentCategoryNames[Int(item, "api_id")] = Text(item, "api_name");
        }
        foreach (var item in Items(data, "api_mst_useitem"))
        {
            useItemNames[Int(item, "api_id")] = Text(item, "api_name");
        }
        foreach (var item in Items(data, "api_mst_maparea"))
        {
            var area = new MapAreaMasterSnapshot(Int(item, "api_id"), Text(item, "api_name"));
            mapAreas[area.MapAreaId] = area;
        }
        foreach (var item in Items(data, "api_mst_mapinfo"))
        {
            mapNames[Int(item, "api_id")] = Text(item, "api_name");
        }
        // Reward entries shorter than two values, or with item id 0, are dropped. A reward whose
        // item has no known name gets an empty name.
        foreach (var item in Items(data, "api_mst_mission"))
        {
            // api_win_item1/2 are [useitem id, count]; an id of 0 is no item.
            var rewards = new[] { Ints(item, "api_win_item1"), Ints(item, "api_win_item2") }
                .Where(reward => reward.Length >= 2 && reward[0] > 0)
                .Select(reward => new MissionRewardItemSnapshot(
                    reward[0],
                    reward[1],
                    useItemNames.TryGetValue(reward[0], out var name) ? name : string.Empty))
                .ToArray();
            var mission = new MissionMasterSnapshot(
                Int(item, "api_id"),
                Int(item, "api_maparea_id"),
                Text(item, "api_disp_no"),
                Text(item, "api_name"),
                Int(item, "api_time"),
                TryGet(item, "api_details", out _) ? Text(item, "api_details") : null,
                rewards);
            missions[mission.MissionId] = mission;
        }
        // Both lists are the full masters known so far, sorted by id, and not only what this
        // response carried.
        context.MissionMasters = missions.Values.OrderBy(mission => mission.MissionId).ToArray();
        context.MapAreaMasters = mapAreas.Values.OrderBy(area => area.MapAreaId).ToArray();
        return true;
    }

    /// <summary>
    /// The home port response holds materials, the admiral, the ship list, the decks and the repair
    /// docks. The ships are replaced before the decks and docks are read, because the repair docks
    /// take their ship names from the ship dictionary.
    /// </summary>
    private bool ApplyPort(JsonElement data, UpdateContext context)
    {
        context.UpdateKind = HarborUpdateKind.HomeportScreen;
        // Its return value is ignored, because this handler always returns true.
        ApplyMaterials(data, context.ObservedAt);
        ApplyBasic(data);
        // Being in port ends any sortie, so evacuation marks and pending escape offers from the
        // last sortie are dropped.
        evacuatedShipIds.Clear();
        pendingEscapeRosterIds = [];
        if (TryGet(data, "api_ship", out var shipList))
        {
            ReplaceShips(shipList, context);
        }
        foreach (var deck in Items(data, "api_deck_port"))
        {
            ApplyDeck(deck);
        }
        // The repair docks are rebuilt only when api_ndock is present, so an older dock list
        // survives a port response without one.
        if (TryGet(data, "api_ndock", out var repair))
        {
            ApplyRepairDocks(repair);
        }
        // The flag is set to 0 when the field is absent.
        combinedFleetType = Int(data, "api_combined_flag");
        // From this point CurrentSnapshot uses the live state instead of the seeded snapshot.
        // Handlers that return hasHarborState also start giving snapshots.
        hasHarborState = true;
        return true;
    }

    /// <summary>
    /// Passes null as the context to the construction docks, so this response never completes a
    /// pending construction record. It returns hasHarborState, so before the first port it changes
    /// the state but gives no snapshot.
    /// </summary>
    private bool ApplyRequireInfo(JsonElement data)
    {
        if (TryGet(data, "api_slot_item", out var items))
        {
            ApplySlotItems(items);
        }
        if (TryGet(data, "api_kdock", out var docks))
        {
            ApplyConstructionDocks(docks, null);
        }
        if (TryGet(data, "api_useitem", out var useItems))
        {
            ApplyUseItems(useItems);
        }
        ApplyBasic(data);
        return hasHarborState;
    }

    /// <summary>
    /// The full ship list replaces the roster, and ships missing from it are removed.
    /// </summary>
    private bool ApplyShip2(JsonElement data, UpdateContext context)
    {
        context.UpdateKind = HarborUpdateKind.ShipList;
        ReplaceShips(data, context);
        return true;
    }

    /// <summary>
    /// Only upserts the listed ships, so ships not in the response are kept, and it sets the
    /// ShipList kind.
    /// </summary>
    private bool ApplyShip3(JsonElement data, UpdateContext context)
    {
        context.UpdateKind = HarborUpdateKind.ShipList;
        foreach (var ship in Items(data, "api_ship_data"))
        {
            UpsertShip(ship, context);
        }
        foreach (var deck in Items(data, "api_deck_data"))
        {
            ApplyDeck(deck);
        }
        return true;
    }

    /// <summary>
    /// Does the same as ApplyShip3 but leaves the update kind at Other.
    /// </summary>
    private bool ApplyShipDeck(JsonElement data, UpdateContext context)
    {
        foreach (var ship in Items(data, "api_ship_data"))
        {
            UpsertShip(ship, context);
        }
        foreach (var deck in Items(data, "api_deck_data"))
        {
            ApplyDeck(deck);
        }
        return true;
    }

    /// <summary>
    /// A non-array body is treated as an empty list, so no fleet is changed.
    /// </summary>
    private bool ApplyDecks(JsonElement data)
    {
        foreach (var deck in data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            ApplyDeck(deck);
        }
        return true;
    }

    /// <summary>
    /// Replaces the fleet record with the given api_id. A missing or non-positive id is ignored and
    /// gives false.
    /// </summary>
    private bool ApplyDeck(JsonElement deck)
    {
        var fleetId = Int(deck, "api_id");
        if (fleetId <= 0)
        {
            return false;
        }
        // api_mission is [state, mission id, return time in ms, 0]; state 0 is no expedition.
        var mission = Ints(deck, "api_mission");
        // The expedition is set only when the state is nonzero and the mission id is positive.
        // Otherwise the fleet is stored with no expedition.
        ExpeditionSnapshot? expedition = null;
        // For an unknown mission id, the display number falls back to the id as text and the name
        // to empty.
        if (mission.Length >= 3 && mission[0] != 0 && mission[1] > 0)
        {
            missions.TryGetValue(mission[1], out var master);
            expedition = new ExpeditionSnapshot(
                mission[1],
                master?.DisplayNo ?? mission[1].ToString(CultureInfo.InvariantCulture),
                master?.Name ?? string.Empty,
                FromEpochMilliseconds(TryGet(deck, "api_mission", out var values) && values[2].TryGetInt64(out var milliseconds) ? milliseconds : 0));
        }
        // Non-positive roster ids, such as empty slots, are dropped. The list is therefore the
        // ships present, in slot order, with no gaps.
        var shipIds = Ints(deck, "api_ship").Where(id => id > 0).ToArray();
        // Replaces the whole fleet record, so an expedition set earlier by ApplyMissionStart is
        // overwritten by what the deck says.
        fleets[fleetId] = new FleetState(fleetId, Text(deck, "api_name"), expedition, shipIds);
        return true;
    }

    /// <summary>
    /// Rebuilds the repair dock list from scratch. Only state 1 carries a ship name, a roster id
    /// and a completion time, and every other state gets an empty name and roster id 0.
    /// </summary>
    private bool ApplyRepairDocks(JsonElement data)
    {
        var docks = new List<DockState>();
        foreach (var dock in data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var state = Int(dock, "api_state");
            var rosterId = Int(dock, "api_ship_id");
            // The name comes from the ship's master. If the roster id is unknown, the name is
            // empty even in state 1.
            var name = state == 1 && ships.TryGetValue(rosterId, out var ship) ? ShipName(ship.ShipId) : string.Empty;
            docks.Add(new DockState(
                Int(dock, "api_id"),
                state,
                state == -1 ? "未開放" : "空き",
                name,
                state == 1 ? FromEpochMilliseconds(Long(dock, "api_complete_time")) : null,
                state == 1 ? rosterId : 0));
        }
        // The list is replaced as a whole, so docks missing from the response disappear.
        repairDocks = docks;
        return true;
    }

    /// <summary>
    /// Rebuilds the construction dock list. State 2 carries a completion time, and states 2 and 3
    /// carry the built ship's name. A context is needed to turn a pending createship request into a
    /// record.
    /// </summary>
    private bool ApplyConstructionDocks(JsonElement data, UpdateContext? context)
    {
        var docks = new List<DockState>();
        foreach (var dock in data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var state = Int(dock, "api_state");
            var shipId = Int(dock, "api_created_ship_id");
            // A dock in state 3 gets no completion time, so a record made from it has CompleteAt
            // null.
            var completeAt = state == 2 ? FromEpochMilliseconds(Long(dock, "api_complete_time")) : null;
            var docked = new DockState(
                Int(dock, "api_id"),
                state,
                state == -1 ? "未開放" : state == 3 ? "完成" : "空き",
                state is 2 or 3 ? ShipName(shipId) : string.Empty,
                completeAt);
            docks.Add(docked);
            // The request made by ApplyCreateShip becomes a record once its dock is seen busy or
            // finished, and it is cleared so that it is recorded only once. Other docks and calls
            // without a context leave it pending.
            if (context is not null && pendingConstruction is { } pending && pending.DockId == docked.DockId && state is 2 or 3)
            {
                RecordConstruction(pending, shipId, docked, context);
                pendingConstruction = null;
            }
        }
        constructionDocks = docks;
        return true;
    }

    /// <summary>
    /// Adds a notification, a workshop record and a statistics candidate for one finished
    /// construction. Their costs and time come from the request, and the ship comes from the dock.
    /// </summary>
    private void RecordConstruction(PendingConstruction pending, int shipId, DockState dock, UpdateContext context)
    {
        // The secretary is the first ship of fleet 1. It is null when that fleet is unknown,
        // empty, or its flagship is not in the roster.
        var secretary = fleets.TryGetValue(1, out var first) && first.ShipRosterIds.Count > 0
            && ships.TryGetValue(first.ShipRosterIds[0], out var flagship)
                ? flagship
                : null;
        var name = ShipName(shipId);
        // The id is built from the request time in Unix milliseconds and the dock id. For example,
        // dock 2 at 1000 ms gives "construction:1000:2".
        var recordId = $"construction:{pending.ObservedAt.ToUnixTimeMilliseconds()}:{pending.DockId}";
        context.Notifications.Add(new HarborNotification("建造", $"ドック{pending.DockId}: {name}"));
        context.WorkshopRecords.Add(new WorkshopRecord(
            recordId,
            pending.ObservedAt,
            "construction",
            "api_req_kousyou/createship",
            true,
            name,
            pending.Fuel,
            pending.Ammo,
            pending.Steel,
            pending.Bauxite,
            pending.DevelopmentMaterial,
            pending.Large,
            secretary is null ? null : ShipName(secretary.ShipId),
            admiral.Level,
            true,
            dock.CompleteAt));
        // The final count is the number of roster ships whose master name equals the built ship's
        // name, as the roster stands at this moment.
        context.ConstructionStatistics = new ConstructionStatisticsCandidate(
            recordId,
            pending.ObservedAt,
            admiral.Level ?? 0,
            pending.Fuel,
            pending.Ammo,
            pending.Steel,
            pending.Bauxite,
            pending.DevelopmentMaterial,
            pending.Large,
            secretary?.ShipId,
            shipId,
            ships.Values.Count(ship => ShipName(ship.ShipId) == name));
    }

    /// <summary>
    /// The equipment inventory is cleared and rebuilt from this list, so items missing from it are
    /// dropped.
    /// </summary>
    private bool ApplySlotItems(JsonElement data)
    {
        equipment.Clear();
        foreach (var item in data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            UpsertEquipment(item);
        }
        // Returns hasHarborState, so it changes the state but gives no snapshot before the first
        // port.
        return hasHarborState;
    }

    /// <summary>
    /// Entries with a non-positive instance id are ignored. Otherwise the entry is added or
    /// overwritten by its instance id.
    /// </summary>
    private void UpsertEquipment(JsonElement item)
    {
        var id = Int(item, "api_id");
        if (id > 0)
        {
            equipment[id] = new EquipmentState(
                id,
                Int(item, "api_slotitem_id"),
                Int(item, "api_level"),
                Int(item, "api_alv"),
                Int(item, "api_locked") == 1);
        }
    }

    /// <summary>
    /// The counts are replaced and the list is marked as seen. The handler always gives false, so
    /// this response alone never produces a snapshot.
    /// </summary>
    private bool ApplyUseItems(JsonElement data)
    {
        useItemCounts.Clear();
        useItemsListed = true;
        foreach (var item in data.ValueKind == JsonValueKind.Array ? data.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            useItemCounts[Int(item, "api_id")] = Int(item, "api_count");
        }
        // The changed counts reach the dashboard only in a later snapshot.
        return false;
    }

    /// <summary>
    /// api_material is either a list of {api_id, api_value} or, after supply and other actions, a
    /// plain array of the values in id order.
    /// </summary>
    private bool ApplyMaterials(JsonElement data, DateTimeOffset observedAt)
    {
        // Takes api_material from an object body, and otherwise uses the body itself. This lets
        // the port, charge, createitem and destroyship responses share one reader.
        var source = data.ValueKind == JsonValueKind.Object && TryGet(data, "api_material", out var material) ? material : data;
        if (source.ValueKind != JsonValueKind.Array)
        {
            return false;
        }
        // There are eight slots, and the first four are fuel, ammo, steel and bauxite. The rest
        // follow the order of the ResourceSnapshot constructor.
        var values = new int[8];
        var index = 0;
        foreach (var item in source.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number)
            {
                // In the plain number form, values fill the slots in order from index 0.
                values[index++] = item.GetInt32();
            }
            else if (Int(item, "api_id") is var id and >= 1 and <= 8)
            {
                // In the object form, api_id 1 to 8 picks slot id - 1. Any other id is skipped,
                // and its slot stays 0.
                values[id - 1] = Int(item, "api_value");
            }
        }
        // A four-value array holds only fuel, ammo, steel and bauxite. Without this, slots 4 to 7
        // would stay 0 and wipe the consumable counts. When no earlier snapshot exists they do
        // stay 0.
        if (source.GetArrayLength() == 4 && resources is { } previous)
        {
            // The four main resources only; the consumables keep their last known counts.
            values[4] = previous.InstantBuild;
            values[5] = previous.InstantRepair;
            values[6] = previous.DevelopmentMaterials;
            values[7] = previous.ImprovementMaterials;
        }
        // The timestamp is this response's time, even when the consumables were carried over.
        resources = new ResourceSnapshot(observedAt, values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7]);
        return hasHarborState;
    }

    /// <summary>
    /// Updates the admiral's fields from api_basic and leaves everything else unchanged. A response
    /// without api_basic changes nothing.
    /// </summary>
    private void ApplyBasic(JsonElement data)
    {
        if (!TryGet(data, "api_basic", out var basic))
        {
            return;
        }
        // The with expression keeps any admiral fields not listed here.
        admiral = admiral with
        {
            Nickname = Text(basic, "api_nickname"),
            Level = Int(basic, "api_level"),
            Rank = Int(basic, "api_rank"),
            MaxShips = Int(basic, "api_max_chara"),
            MaxEquipment = Int(basic, "api_max_slotitem"),
        };
        // The quest limit is updated only when the value is positive. A missing or zero value
        // keeps the last known limit.
        if (Int(basic, "api_max_quests") is > 0 and var max)
        {
            maxQuestCount = max;
        }
    }

    /// <summary>
    /// Marks the quests as refreshed even when the list is empty. The active count is taken from
    /// api_exec_count only when that field is present.
    /// </summary>
    private bool ApplyQuestList(JsonElement data, IReadOnlyDictionary<string, string> request, UpdateContext context)
    {
        context.QuestsRefreshed = true;
        if (TryGet(data, "api_exec_count", out _))
        {
            activeQuestCount = Int(data, "api_exec_count");
        }
        // The "all" tab lists every quest shown, so quests missing from it are gone.
        if (!request.TryGetValue("api_tab_id", out var tab) || tab == "0")
        {
            // Any other tab lists only a subset of the quests, so the stored quests are updated by
            // id without clearing.
            quests.Clear();
        }
        foreach (var item in Items(data, "api_list"))
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // Duplicate quest numbers in one list leave the last entry.
            var questId = Int(item, "api_no");
            var state = Int(item, "api_state");
            var progress = Int(item, "api_progress_flag");
            // The percent comes from the state first and then the progress flag. State 3 gives
            // 100, flag 2 gives 80, flag 1 gives 50, and anything else gives 0.
            quests[questId] = new QuestState(
                questId,
                Text(item, "api_title"),
                Text(item, "api_detail"),
                string.Join("/", Ints(item, "api_get_material")),
                Ints(item, "api_get_material"),
                state,
                progress,
                state == 3 ? 100 : progress == 2 ? 80 : progress == 1 ? 50 : 0,
                state == 3 ? "達成" : state == 2 ? "遂行中" : string.Empty,
                Int(item, "api_category"));
            // api_type 1 to 4 maps directly. For other types, api_label_type decides: 3 gives
            // quarterly, 4 or more gives yearly, and anything else gives other.
            questPeriodicity[questId] = Int(item, "api_type") switch
            {
                1 => "daily",
                2 => "weekly",
                3 => "monthly",
                4 => "once",
                _ => Int(item, "api_label_type") switch
                {
                    3 => "quarterly",
                    >= 4 => "yearly",
                    _ => "other",
                },
            };
        }
        return true;
    }

    /// <summary>
    /// Used for quest start (state 2) and stop (state 1). A quest id that is missing, does not
    /// parse or is not listed gives false and changes nothing.
    /// </summary>
    private bool ApplyQuestState(IReadOnlyDictionary<string, string> request, int state)
    {
        if (!TryGetInt(request, "api_quest_id", out var questId) || !quests.TryGetValue(questId, out var quest))
        {
            return false;
        }
        quests[questId] = quest with { State = state, Badge = state == 2 ? "遂行中" : string.Empty };
        // The active count is taken again from all quests in state 2 or 3, so it cannot drift
        // after a start or stop.
        activeQuestCount = quests.Values.Count(item => item.State is 2 or 3);
        return true;
    }

    /// <summary>
    /// Removes the cleared quest and counts the active quests again. An unknown id gives false.
    /// </summary>
    private bool ApplyQuestCleared(IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_quest_id", out var questId) || !quests.Remove(questId))
        {
            return false;
        }
        activeQuestCount = quests.Values.Count(item => item.State is 2 or 3);
        return true;
    }

    /// <summary>
    /// Updates one gauge per listed map and then, when present, the air bases in the same response.
    /// </summary>
    private bool ApplyMapInfo(JsonElement data)
    {
        foreach (var item in Items(data, "api_map_info"))
        {
            var mapId = Int(item, "api_id");
            var cleared = Int(item, "api_cleared") == 1;
            // The gauge fields stay null unless an event gauge or a defeat count is present.
            int? currentHp = null, maxHp = null, defeated = null, required = null;
            var gaugeType = Int(item, "api_gauge_type");
            // Gauge type 3 counts defeats: with max 4 and now 1, the defeat count is 3 of 4
            // required. Any other type keeps the values as hit points.
            if (TryGet(item, "api_eventmap", out var eventMap))
            {
                var now = Int(eventMap, "api_now_maphp");
                var max = Int(eventMap, "api_max_maphp");
                if (gaugeType == 3)
                {
                    required = max;
                    defeated = max - now;
                }
                else
                {
                    currentHp = now;
                    maxHp = max;
                }
            }
            else if (TryGet(item, "api_required_defeat_count", out _))
            {
                // A map that has a defeat count but gauge type 0 is treated as gauge type 1.
                gaugeType = gaugeType == 0 ? 1 : gaugeType;
                required = Int(item, "api_required_defeat_count");
                defeated = Int(item, "api_defeat_count");
            }
            // The earlier gauge is read only to keep the selected rank when this entry has no
            // event data.
            mapGauges.TryGetValue(mapId, out var previous);
            // The map id is split as area times ten plus map number, so id 54 gives area 5 and map
            // 4. On a cleared map with a known requirement, the defeat count is set to the
            // required count.
            mapGauges[mapId] = new MapGaugeState(
                mapId,
                mapId / 10,
                mapId % 10,
                cleared,
                gaugeType,
                currentHp,
                maxHp,
                cleared && required is not null ? required : defeated,
                required,
                TryGet(item, "api_eventmap", out var rankMap) ? Int(rankMap, "api_selected_rank") : previous?.SelectedRank ?? 0);
        }
        if (TryGet(data, "api_air_base", out var airBaseList))
        {
            ApplyAirBases(airBaseList);
        }
        return true;
    }

    /// <summary>
    /// Stores the rank chosen in the request on a gauge that is already known. The gauge key is
    /// area * 10 + map, matching ApplyMapInfo, and a missing value or unknown gauge gives false.
    /// </summary>
    private bool ApplyEventMapRank(IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_maparea_id", out var area)
            || !TryGetInt(request, "api_map_no", out var map)
            || !TryGetInt(request, "api_rank", out var rank)
            || !mapGauges.TryGetValue(area * 10 + map, out var gauge))
        {
            return false;
        }
        mapGauges[gauge.MapId] = gauge with { SelectedRank = rank };
        return true;
    }

    /// <summary>
    /// For every area in the list, all stored bases of that area are removed before the list is
    /// applied. A base missing from the response therefore disappears, while areas not listed keep
    /// their bases.
    /// </summary>
    private bool ApplyAirBases(JsonElement data)
    {
        var list = data.ValueKind == JsonValueKind.Array ? data.EnumerateArray().ToArray() : [];
        // Distinct means each area is cleared once, however many bases it lists.
        foreach (var area in list.Select(item => Int(item, "api_area_id")).Distinct().ToArray())
        {
            foreach (var key in airBases.Keys.Where(key => key.AreaId == area).ToArray())
            {
                airBases.Remove(key);
            }
        }
        // Each entry is written through UpsertAirBase, after its area's entries have been removed.
        foreach (var item in list)
        {
            UpsertAirBase(item);
        }
        return true;
    }

    /// <summary>
    /// Writes one base under its (area, rid) key. Fields absent from the item fall back to whatever
    /// is stored under that key at call time, or to 0, empty or null.
    /// </summary>
    private void UpsertAirBase(JsonElement item)
    {
        var key = (Int(item, "api_area_id"), Int(item, "api_rid"));
        airBases.TryGetValue(key, out var previous);
        // The total distance is the base value plus the bonus. For example, base 5 and bonus 1
        // give a distance of 6.
        var distance = TryGet(item, "api_distance", out var distanceValue)
            ? new AirBaseDistanceState(
                Int(distanceValue, "api_base") + Int(distanceValue, "api_bonus"),
                Int(distanceValue, "api_base"),
                Int(distanceValue, "api_bonus"))
            : new AirBaseDistanceState(previous?.Distance ?? 0, previous?.BaseDistance ?? 0, previous?.BonusDistance ?? 0);
        // The strike targets are kept from the stored base, because this response does not carry
        // them. ApplyMapCells sets them.
        airBases[key] = new AirBaseState(
            key.Item1,
            key.Item2,
            TryGet(item, "api_name", out _) ? Text(item, "api_name") : previous?.Name ?? string.Empty,
            TryGet(item, "api_action_kind", out _) ? Int(item, "api_action_kind") : previous?.ActionKind ?? 0,
            distance.Distance,
            distance.BaseDistance,
            distance.BonusDistance,
            TryGet(item, "api_now_hp", out _) ? Int(item, "api_now_hp") : previous?.CurrentHp,
            TryGet(item, "api_max_hp", out _) ? Int(item, "api_max_hp") : previous?.MaxHp,
            MergeSquadrons(previous?.Squadrons ?? [], Items(item, "api_plane_info")),
            previous?.StrikeTargetEdges ?? []);
    }

    /// <summary>
    /// Merges squadron updates into the existing list by squadron id. Listed squadrons replace the
    /// stored ones with the same id, and unlisted ones are kept.
    /// </summary>
    private static IReadOnlyList<AirBaseSquadronState> MergeSquadrons(
        IReadOnlyList<AirBaseSquadronState> previous,
        IEnumerable<JsonElement> planes)
    {
        // ToDictionary throws on duplicate squadron ids in the previous list, so that list must
        // hold each id at most once. The sorted output of this method keeps that true.
        var squadrons = previous.ToDictionary(squadron => squadron.SquadronId);
        foreach (var plane in planes)
        {
            var id = Int(plane, "api_squadron_id");
            squadrons[id] = new AirBaseSquadronState(
                id,
                Int(plane, "api_state"),
                Int(plane, "api_slotid"),
                0,
                Int(plane, "api_count"),
                Int(plane, "api_max_count"),
                Int(plane, "api_cond"));
        }
        // The result is sorted by squadron id, so the order does not depend on the order of the
        // response.
        return squadrons.Values.OrderBy(squadron => squadron.SquadronId).ToArray();
    }

    /// <summary>
    /// Used for both set_plane and supply. The base is chosen by the request, and only a base that
    /// is already known is changed.
    /// </summary>
    private bool ApplyAirCorpsPlanes(JsonElement data, IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_area_id", out var area) || !TryGetInt(request, "api_base_id", out var baseId))
        {
            return false;
        }
        if (!airBases.TryGetValue((area, baseId), out var airBase))
        {
            return false;
        }
        // When the response has no api_distance, the base keeps its old distances.
        var distance = TryGet(data, "api_distance", out var distanceValue)
            ? new AirBaseDistanceState(
                Int(distanceValue, "api_base") + Int(distanceValue, "api_bonus"),
                Int(distanceValue, "api_base"),
                Int(distanceValue, "api_bonus"))
            : new AirBaseDistanceState(airBase.Distance, airBase.BaseDistance, airBase.BonusDistance);
        airBases[(area, baseId)] = airBase with
        {
            Squadrons = MergeSquadrons(airBase.Squadrons, Items(data, "api_plane_info")),
            Distance = distance.Distance,
            BaseDistance = distance.BaseDistance,
            BonusDistance = distance.BonusDistance,
        };
        // The bauxite is updated only when a resource snapshot already exists. The other resources
        // and the timestamp are left unchanged.
        if (TryGet(data, "api_after_bauxite", out _) && resources is { } current)
        {
            resources = current with { Bauxite = Int(data, "api_after_bauxite") };
        }
        return true;
    }

    /// <summary>
    /// The request lists the bases and their new actions as matching comma-separated lists.
    /// </summary>
    private bool ApplyAirCorpsActions(IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_area_id", out var area)
            || !request.TryGetValue("api_base_id", out var baseIds)
            || !request.TryGetValue("api_action_kind", out var actions))
        {
            return false;
        }
        // Returns true only if at least one base was changed. Pairs with a value that does not
        // parse, or with an unknown base, are skipped.
        var changed = false;
        // Zip stops at the shorter list. With bases "1,2,3" and actions "1,2", base 3 is not
        // touched.
        foreach (var (baseText, actionText) in baseIds.Split(',').Zip(actions.Split(',')))
        {
            if (int.TryParse(baseText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var baseId)
                && int.TryParse(actionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var action)
                && airBases.TryGetValue((area, baseId), out var airBase))
            {
                airBases[(area, baseId)] = airBase with { ActionKind = action };
                changed = true;
            }
        }
        // Returns false when no pair matched, even though the request itself was valid.
        return changed;
    }

    /// <summary>
    /// Renames a base that is already known. A missing value or unknown base gives false.
    /// </summary>
    private bool ApplyAirCorpsName(IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_area_id", out var area)
            || !TryGetInt(request, "api_base_id", out var baseId)
            || !request.TryGetValue("api_name", out var name)
            || !airBases.TryGetValue((area, baseId), out var airBase))
        {
            return false;
        }
        airBases[(area, baseId)] = airBase with { Name = name };
        return true;
    }

    /// <summary>
    /// Records the cells that the node response reveals for this map, along with the current cell
    /// and the event gauge. A sortie start also clears evacuations and assigns pending strike
    /// points.
    /// </summary>
    private bool ApplyMapCells(JsonElement data, UpdateContext context, bool started)
    {
        var area = Int(data, "api_maparea_id");
        var map = Int(data, "api_mapinfo_no");
        // CellsOf gives the cell dictionary for this map, and the writes below change it in place.
        var cells = CellsOf(area, map);
        foreach (var cell in Items(data, "api_cell_data"))
        {
            var edge = Int(cell, "api_id");
            cells[edge] = new MapCellState(
                edge,
                Int(cell, "api_no"),
                TryGet(cell, "api_distance", out _) ? Int(cell, "api_distance") : null,
                Int(cell, "api_color_no"));
        }
        // A current cell number of 0 or less means no cell, and it is skipped.
        var current = Int(data, "api_no");
        if (current > 0)
        {
            cells.TryGetValue(current, out var known);
            // The current cell keeps a known node number and distance when this response leaves
            // them out, but always takes the new color.
            cells[current] = new MapCellState(
                current,
                known?.NodeNo ?? current,
                TryGet(data, "api_distance", out _) ? Int(data, "api_distance") : known?.Distance,
                Int(data, "api_color_no"));
        }
        // The gauge changes only if it is already known from mapinfo. Its stored gauge type
        // decides whether the values count defeats or hit points.
        if (TryGet(data, "api_eventmap", out var eventMap) && mapGauges.TryGetValue(area * 10 + map, out var gauge))
        {
            var now = Int(eventMap, "api_now_maphp");
            var max = Int(eventMap, "api_max_maphp");
            mapGauges[gauge.MapId] = gauge.GaugeType == 3
                ? gauge with { RequiredDefeatCount = max, DefeatCount = max - now }
                : gauge with { CurrentHp = now, MaxHp = max };
        }
        // Only a sortie start consumes the strike points. api_req_map/next leaves them pending.
        if (started)
        {
            context.UpdateKind = HarborUpdateKind.SortieStarted;
            evacuatedShipIds.Clear();
            // The strike points chosen just before the sortie belong to the bases of its area.
            foreach (var (baseId, edges) in pendingStrikePoints)
            {
                if (airBases.TryGetValue((area, baseId), out var airBase))
                {
                    airBases[(area, baseId)] = airBase with { StrikeTargetEdges = edges };
                }
            }
            // The strike points are cleared even when none of their bases existed in this area, so
            // they never carry over to a later sortie.
            pendingStrikePoints = [];
        }
        return true;
    }

    /// <summary>
    /// api_strike_point_N lists the cells base N strikes (two for a sortie base); the area comes with
    /// the sortie start that follows.
    /// </summary>
    private bool ApplyStrikePoints(IReadOnlyDictionary<string, string> request)
    {
        // Checks only the keys for bases 1 to 3. A key that is present but holds no valid id still
        // gives that base an empty list.
        pendingStrikePoints = Enumerable.Range(1, 3)
            .Where(baseId => request.ContainsKey($"api_strike_point_{baseId}"))
            .ToDictionary(baseId => baseId, baseId => (IReadOnlyList<int>)IdList(request, $"api_strike_point_{baseId}").ToArray());
        // Gives false, because nothing shown changes until the sortie start applies the points.
        return false;
    }

    /// <summary>
    /// Keeps the ships the battle result offers to evacuate (api_escape_idx, plus the escort of
    /// api_tow_idx); they become evacuated when the fleet goes on with goback_port.
    /// </summary>
    private bool ApplyBattleResult(JsonElement data, UpdateContext context)
    {
        // Any offer from an earlier battle is dropped first, so only the latest result can lead to
        // an evacuation.
        context.UpdateKind = HarborUpdateKind.BattleEnded;
        pendingEscapeRosterIds = [];
        if (TryGet(data, "api_escape", out var escape))
        {
            var ids = new List<int>();
            foreach (var index in Ints(escape, "api_escape_idx").Concat(Ints(escape, "api_tow_idx")))
            {
                // Indices are 1-based over fleet 1, then 7-12 over fleet 2 of a combined fleet.
                var fleetId = index > 6 ? 2 : 1;
                // For example, index 3 gives fleet 1 slot 2 (0-based), and index 7 gives fleet 2
                // slot 0.
                var slot = (index - 1) % 6;
                // An index past the fleet's current members is ignored, so stale or out-of-range
                // indices add nothing.
                if (fleets.TryGetValue(fleetId, out var fleet) && slot < fleet.ShipRosterIds.Count)
                {
                    ids.Add(fleet.ShipRosterIds[slot]);
                }
            }
            pendingEscapeRosterIds = ids;
        }
        // Gives false, because the ships are only noted for now. The battle's hit points arrive
        // through ApplyBattleFriendlyStates.
        return false;
    }

    /// <summary>
    /// Marks the offered ships as evacuated and clears the offer. Without a pending offer it
    /// changes nothing and gives false.
    /// </summary>
    private bool ApplyEvacuation()
    {
        if (pendingEscapeRosterIds.Count == 0)
        {
            return false;
        }
        // A union, so a ship marked earlier in the same sortie stays marked.
        evacuatedShipIds.UnionWith(pendingEscapeRosterIds);
        pendingEscapeRosterIds = [];
        return true;
    }

    /// <summary>
    /// Refills the fuel, ammo and aircraft counts of known ships from the response and then reads
    /// the new materials. Unknown roster ids are skipped.
    /// </summary>
    private bool ApplyCharge(JsonElement data, UpdateContext context)
    {
        context.UpdateKind = HarborUpdateKind.ResupplyPerformed;
        foreach (var item in Items(data, "api_ship"))
        {
            if (ships.TryGetValue(Int(item, "api_id"), out var ship))
            {
                ships[ship.RosterId] = ship with
                {
                    Fuel = Int(item, "api_fuel"),
                    Ammo = Int(item, "api_bull"),
                    OnSlots = Ints(item, "api_onslot"),
                };
            }
        }
        // Uses the plain-array materials form handled in ApplyMaterials.
        ApplyMaterials(data, context.ObservedAt);
        return true;
    }

    /// <summary>
    /// Only a bucket repair (api_highspeed "1") changes the ship here. It gives false when the ship
    /// is unknown.
    /// </summary>
    private bool ApplyRepairStart(IReadOnlyDictionary<string, string> request)
    {
        // A bucket repair ends at once; a normal one shows up in the next ndock response.
        if (request.TryGetValue("api_highspeed", out var highSpeed) && highSpeed == "1"
            && TryGetInt(request, "api_ship_id", out var rosterId))
        {
            return Repair(rosterId);
        }
        return false;
    }

    /// <summary>
    /// Finishes the ship in the dock at once and empties that dock. A dock that is unknown or has
    /// no ship gives false.
    /// </summary>
    private bool ApplyRepairSpeedChange(IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_ndock_id", out var dockId))
        {
            return false;
        }
        var dock = repairDocks.FirstOrDefault(item => item.DockId == dockId);
        if (dock is null || dock.ShipRosterId <= 0)
        {
            return false;
        }
        // The ship is healed even if it is no longer in the roster, and the dock is emptied either
        // way.
        Repair(dock.ShipRosterId);
        // The list is rebuilt with only the chosen dock reset to empty state 0.
        repairDocks = repairDocks
            .Select(item => item.DockId == dockId ? item with { State = 0, ShipName = string.Empty, CompleteAt = null, ShipRosterId = 0 } : item)
            .ToArray();
        return true;
    }

    /// <summary>
    /// Restores full hit points and raises the condition to at least 40. Condition 25 becomes 40,
    /// while 49 stays 49. An unknown roster id gives false.
    /// </summary>
    private bool Repair(int rosterId)
    {
        if (!ships.TryGetValue(rosterId, out var ship))
        {
            return false;
        }
        ships[rosterId] = ship with { CurrentHp = ship.MaxHp, Condition = Math.Max(ship.Condition, 40) };
        return true;
    }

    /// <summary>
    /// Only remembers the request: dock, five costs, large flag and time. A missing value becomes
    /// 0. The record is made later when ApplyConstructionDocks sees this dock busy.
    /// </summary>
    private bool ApplyCreateShip(IReadOnlyDictionary<string, string> request, DateTimeOffset observedAt)
    {
        TryGetInt(request, "api_kdock_id", out var dockId);
        TryGetInt(request, "api_item1", out var fuel);
        TryGetInt(request, "api_item2", out var ammo);
        TryGetInt(request, "api_item3", out var steel);
        TryGetInt(request, "api_item4", out var bauxite);
        TryGetInt(request, "api_item5", out var development);
        // A second request before the dock is seen replaces this one, so only the latest pending
        // construction is recorded.
        pendingConstruction = new PendingConstruction(
            dockId,
            fuel,
            ammo,
            steel,
            bauxite,
            development,
            request.TryGetValue("api_large_flag", out var large) && large == "1",
            observedAt);
        // Gives false, because the docks do not change until the kdock response.
        return false;
    }

    /// <summary>
    /// Marks a dock that is still building (state 2) as finished and clears its time. Docks in
    /// other states are left alone.
    /// </summary>
    private bool ApplyConstructionSpeedChange(IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_kdock_id", out var dockId))
        {
            return false;
        }
        constructionDocks = constructionDocks
            .Select(dock => dock.DockId == dockId && dock.State == 2 ? dock with { State = 3, Label = "完成", CompleteAt = null } : dock)
            .ToArray();
        return true;
    }

    /// <summary>
    /// Adds the received ship and its equipment and then refreshes the docks. The docks get a null
    /// context, so a pending construction is not recorded here.
    /// </summary>
    private bool ApplyGetShip(JsonElement data)
    {
        if (TryGet(data, "api_ship", out var ship))
        {
            ships[Int(ship, "api_id")] = ReadShip(ship);
        }
        foreach (var item in Items(data, "api_slotitem"))
        {
            UpsertEquipment(item);
        }
        if (TryGet(data, "api_kdock", out var docks))
        {
            // No context is passed, so only the dock list changes here.
            ApplyConstructionDocks(docks, null);
        }
        return true;
    }

    /// <summary>
    /// Records one workshop record and one notification per development result, with costs taken
    /// from the request. The materials are read from the response afterwards.
    /// </summary>
    private bool ApplyCreateItem(JsonElement data, IReadOnlyDictionary<string, string> request, UpdateContext context)
    {
        TryGetInt(request, "api_item1", out var fuel);
        TryGetInt(request, "api_item2", out var ammo);
        TryGetInt(request, "api_item3", out var steel);
        TryGetInt(request, "api_item4", out var bauxite);
        var results = new List<DevelopmentResult>();
        var items = Items(data, "api_get_items").ToArray();
        // Falls back to the single-item field when the list field is empty or missing.
        if (items.Length == 0 && TryGet(data, "api_slot_item", out var single))
        {
            items = [single];
        }
        if (items.Length == 0)
        {
            // A failed development without the multiple flag lists nothing.
            results.Add(new DevelopmentResult(0, string.Empty, false));
        }
        // An entry counts as success only when both its master id and instance id are positive.
        // Other entries are recorded as failures, and each result adds one record.
        foreach (var item in items)
        {
            var equipmentId = Int(item, "api_slotitem_id");
            if (equipmentId > 0 && Int(item, "api_id") > 0)
            {
                UpsertEquipment(item);
                results.Add(new DevelopmentResult(equipmentId, EquipmentName(equipmentId), true));
            }
            else
            {
                results.Add(new DevelopmentResult(0, string.Empty, false));
            }
        }
        // The secretary is the name of fleet 1's flagship, or null if that fleet or ship is
        // unknown.
        var secretary = fleets.TryGetValue(1, out var first) && first.ShipRosterIds.Count > 0
            && ships.TryGetValue(first.ShipRosterIds[0], out var flagship)
                ? ShipName(flagship.ShipId)
                : null;
        for (var index = 0; index < results.Count; index++)
        {
            var result = results[index];
            context.Notifications.Add(new HarborNotification("開発", result.Success ? $"{result.Name} 開発成功" : "開発失敗"));
            // The record id ends in the result's index, so several results from one response get
            // different ids. The development material column is 1 on success and 0 on failure.
            context.WorkshopRecords.Add(new WorkshopRecord(
                $"development:{context.ObservedAt.ToUnixTimeMilliseconds()}:{index}",
                context.ObservedAt,
                "development",
                context.Route,
                result.Success,
                result.Success ? result.Name : "失敗",
                fuel,
                ammo,
                steel,
                bauxite,
                result.Success ? 1 : 0,
                false,
                secretary,
                admiral.Level,
                true,
                null));
        }
        // Runs after the records, because they use costs from the request, not the material
        // difference.
        ApplyMaterials(data, context.ObservedAt);
        return true;
    }

    /// <summary>
    /// Removes each listed ship and then reads the new materials.
    /// </summary>
    private bool ApplyDestroyShip(JsonElement data, IReadOnlyDictionary<string, string> request, DateTimeOffset observedAt)
    {
        // The ships' equipment is removed only when api_slot_dest_flag is "1". Otherwise it stays
        // in the inventory.
        var removeEquipment = request.TryGetValue("api_slot_dest_flag", out var flag) && flag == "1";
        foreach (var rosterId in IdList(request, "api_ship_id"))
        {
            RemoveShip(rosterId, removeEquipment);
        }
        ApplyMaterials(data, observedAt);
        return true;
    }

    /// <summary>
    /// Removes the ship from the roster and from every fleet it is in. When asked, it also removes
    /// its slot and extra slot equipment. An unknown roster id changes nothing.
    /// </summary>
    private void RemoveShip(int rosterId, bool removeEquipment)
    {
        if (!ships.Remove(rosterId, out var ship))
        {
            return;
        }
        if (removeEquipment)
        {
            // Instance ids not in the inventory, such as empty slot values, make Remove do
            // nothing.
            foreach (var instanceId in ship.Slots.Append(ship.ExSlot))
            {
                equipment.Remove(instanceId);
            }
        }
        // The array is taken first, because fleets is changed inside the loop.
        foreach (var fleet in fleets.Values.Where(item => item.ShipRosterIds.Contains(rosterId)).ToArray())
        {
            fleets[fleet.FleetId] = fleet with { ShipRosterIds = fleet.ShipRosterIds.Where(id => id != rosterId).ToArray() };
        }
    }

    /// <summary>
    /// Returns true only if at least one listed instance was actually in the inventory.
    /// </summary>
    private bool ApplyDestroyItem(IReadOnlyDictionary<string, string> request)
    {
        var removed = false;
        foreach (var instanceId in IdList(request, "api_slotitem_ids"))
        {
            removed |= equipment.Remove(instanceId);
        }
        return removed;
    }

    /// <summary>
    /// Records one improvement attempt on the equipment instance named in the request. It takes the
    /// result item, removes consumed items and replaces resources, then builds a remodel record and
    /// notification. A missing api_slot_id gives false.
    /// </summary>
    private bool ApplyRemodelSlot(JsonElement data, IReadOnlyDictionary<string, string> request, UpdateContext context)
    {
        if (!TryGetInt(request, "api_slot_id", out var instanceId))
        {
            return false;
        }
        equipment.TryGetValue(instanceId, out var before);
        var success = Int(data, "api_remodel_flag") == 1;
        var remodelIds = Ints(data, "api_remodel_id");
        // When the instance is not known, the first api_remodel_id value is used as the item's
        // master id, or 0.
        var beforeId = before?.EquipmentId ?? (remodelIds.Length > 0 ? remodelIds[0] : 0);
        int? afterId = null;
        // The star level after the attempt defaults to the level before. A response with
        // api_after_slot overrides it.
        var starAfter = before?.Level ?? 0;
        if (TryGet(data, "api_after_slot", out var afterSlot))
        {
            UpsertEquipment(afterSlot);
            afterId = Int(afterSlot, "api_slotitem_id");
            starAfter = Int(afterSlot, "api_level");
        }
        foreach (var used in Ints(data, "api_use_slot_id"))
        {
            equipment.Remove(used);
        }
        // The after-material array replaces all eight resources only when it has at least eight
        // values. Otherwise resources stay as they were and each Spent value is 0.
        var cost = Ints(data, "api_after_material");
        var previous = resources;
        if (cost.Length >= 8)
        {
            resources = new ResourceSnapshot(context.ObservedAt, cost[0], cost[1], cost[2], cost[3], cost[4], cost[5], cost[6], cost[7]);
        }
        // This record names the second ship of fleet 1, not the flagship. It is null when there
        // are fewer than two ships.
        var secondShip = fleets.TryGetValue(1, out var first) && first.ShipRosterIds.Count > 1
            && ships.TryGetValue(first.ShipRosterIds[1], out var second)
                ? ShipName(second.ShipId)
                : null;
        context.Notifications.Add(new HarborNotification("改修", $"{EquipmentName(beforeId)} {(success ? "改修成功" : "改修失敗")}"));
        // The converted name is filled only when the item's master id changed. Each cost is the
        // drop from the resources held before to those held after.
        context.RemodelRecords.Add(new RemodelRecord(
            $"remodel:{context.ObservedAt.ToUnixTimeMilliseconds()}:{instanceId}",
            context.ObservedAt,
            EquipmentName(beforeId),
            before?.Level ?? 0,
            starAfter,
            success,
            request.TryGetValue("api_certain_flag", out var certain) && certain == "1",
            secondShip,
            afterId is { } converted && converted != beforeId ? EquipmentName(converted) : null,
            Spent(previous?.Fuel, resources?.Fuel),
            Spent(previous?.Ammo, resources?.Ammo),
            Spent(previous?.Steel, resources?.Steel),
            Spent(previous?.Bauxite, resources?.Bauxite),
            Spent(previous?.DevelopmentMaterials, resources?.DevelopmentMaterials),
            Spent(previous?.ImprovementMaterials, resources?.ImprovementMaterials)));
        return true;
    }

    /// <summary>
    /// Gives the drop from before to after, never below 0, and 0 when either side is unknown. For
    /// example, 1000 before and 990 after gives 10.
    /// </summary>
    private static int Spent(int? before, int? after) =>
        before is { } start && after is { } end ? Math.Max(0, start - end) : 0;

    /// <summary>
    /// The order here must match the order of StatMaxima's array, because ApplyPowerUp pairs them
    /// by index.
    /// </summary>
    private static readonly (string Label, Func<ShipState, int> Value)[] ModernizationStats =
    [
        ("火力", ship => ship.Firepower),
        ("雷装", ship => ship.Torpedo),
        ("対空", ship => ship.AntiAir),
        ("装甲", ship => ship.Armor),
        ("運", ship => ship.Luck),
        ("耐久", ship => ship.MaxHp),
        ("対潜", ship => ship.AntiSubmarine),
    ];

    /// <summary>
    /// Removes the fed ships, stores the modernized ship, and on success reports each stat that
    /// rose. Then it refreshes the decks listed in the response.
    /// </summary>
    private bool ApplyPowerUp(JsonElement data, IReadOnlyDictionary<string, string> request, UpdateContext context)
    {
        foreach (var rosterId in IdList(request, "api_id_items"))
        {
            // Equipment is removed unless api_slot_dest_flag is exactly "0", so when the flag is
            // missing the equipment is removed.
            RemoveShip(rosterId, removeEquipment: !(request.TryGetValue("api_slot_dest_flag", out var flag) && flag == "0"));
        }
        if (TryGet(data, "api_ship", out var shipData))
        {
            var rosterId = Int(shipData, "api_id");
            ships.TryGetValue(rosterId, out var before);
            var after = ReadShip(shipData);
            ships[rosterId] = after;
            // Gains are reported only if the ship was known before and the response's success flag
            // is 1. Either way the new ship data is stored.
            if (before is not null && Int(data, "api_powerup_flag") == 1)
            {
                // Gets the caps in ModernizationStats order. For the hit point entry the cap is
                // the current maximum.
                var maxima = StatMaxima(shipData);
                // Only stats that went up are kept. For example, a rise from 60 to 63 gives delta
                // 3 and value 63 with that stat's cap.
                var gains = ModernizationStats
                    .Select((stat, index) => new ModernizationGain(
                        stat.Label,
                        stat.Value(after) - stat.Value(before),
                        stat.Value(after),
                        maxima[index]))
                    .Where(gain => gain.Delta > 0)
                    .ToArray();
                context.ModernizationResult = new ModernizationResultSnapshot(context.ObservedAt, ShipName(after.ShipId), gains);
            }
        }
        foreach (var deck in Items(data, "api_deck"))
        {
            ApplyDeck(deck);
        }
        return true;
    }

    /// <summary>
    /// The caps of the modernization stats, from the second value of each stat array; 0 where the
    /// response gives none.
    /// </summary>
    private static int[] StatMaxima(JsonElement ship)
    {
        // A stat array with fewer than two values gives a cap of 0.
        static int Max(JsonElement element, string name)
        {
            var values = Ints(element, name);
            return values.Length > 1 ? values[1] : 0;
        }
        // Unlike the other entries, the hit point cap is the plain api_maxhp value.
        return
        [
            Max(ship, "api_karyoku"),
            Max(ship, "api_raisou"),
            Max(ship, "api_taiku"),
            Max(ship, "api_soukou"),
            Max(ship, "api_lucky"),
            Int(ship, "api_maxhp"),
            Max(ship, "api_taisen"),
        ];
    }

    /// <summary>
    /// api_ship_id -1 removes the ship at the index, -2 removes every ship but the flagship.
    /// </summary>
    private bool ApplyFleetChange(IReadOnlyDictionary<string, string> request)
    {
        // Edits the fleet's member list as the game does on a fleet change. The request needs the
        // fleet, the index and the ship, and the fleet must be known.
        if (!TryGetInt(request, "api_id", out var fleetId)
            || !TryGetInt(request, "api_ship_idx", out var index)
            || !TryGetInt(request, "api_ship_id", out var rosterId)
            || !fleets.TryGetValue(fleetId, out var fleet))
        {
            return false;
        }
        var members = fleet.ShipRosterIds.ToList();
        // With -2 only the flagship is kept. An empty fleet stays empty.
        if (rosterId == -2)
        {
            members = members.Take(1).ToList();
        }
        else if (rosterId == -1)
        {
            // An index past the current members removes nothing.
            if (index < members.Count)
            {
                members.RemoveAt(index);
            }
        }
        else
        {
            // A ship taken from another fleet swaps places with the one it replaces.
            var replaced = index < members.Count ? members[index] : 0;
            // The other fleet gets the replaced ship at the moved ship's position. When the target
            // slot was empty (replaced 0), the moved ship is simply removed there. For example,
            // moving ship 50 from fleet 2 [40,50] to slot 1 of fleet 1 [10,20,30] leaves fleet 2
            // as [40,20].
            foreach (var other in fleets.Values.Where(item => item.FleetId != fleetId && item.ShipRosterIds.Contains(rosterId)).ToArray())
            {
                var otherMembers = other.ShipRosterIds.ToList();
                var position = otherMembers.IndexOf(rosterId);
                if (replaced > 0)
                {
                    otherMembers[position] = replaced;
                }
                else
                {
                    otherMembers.RemoveAt(position);
                }
                fleets[other.FleetId] = other with { ShipRosterIds = otherMembers };
            }
            // A ship moved within its own fleet swaps with the target. Putting 30 at index 0 of
            // [10,20,30] first gives [10,20,10] and then [30,20,10].
            var current = members.IndexOf(rosterId);
            if (current >= 0)
            {
                members[current] = replaced;
                if (replaced == 0)
                {
                    members.RemoveAt(current);
                }
            }
            // An index at or past the end appends. Moving 10 to index 3 of [10,20,30] removes it
            // first and gives [20,30,10].
            if (index < members.Count)
            {
                members[index] = rosterId;
            }
            else
            {
                members.Add(rosterId);
            }
        }
        // Zero placeholders are dropped, so the stored list has no gaps.
        fleets[fleetId] = fleet with { ShipRosterIds = members.Where(id => id > 0).ToArray() };
        return true;
    }

    /// <summary>
    /// The request's combined type wins. The response's api_combined is used only when the request
    /// has no value that parses.
    /// </summary>
    private bool ApplyCombined(JsonElement data, IReadOnlyDictionary<string, string> request)
    {
        combinedFleetType = TryGetInt(request, "api_combined_type", out var type) ? type : Int(data, "api_combined");
        return true;
    }

    /// <summary>
    /// Sets the fleet's expedition when it is sent. A missing deck or mission id, or an unknown
    /// fleet, gives false.
    /// </summary>
    private bool ApplyMissionStart(JsonElement data, IReadOnlyDictionary<string, string> request, DateTimeOffset observedAt)
    {
        if (!TryGetInt(request, "api_deck_id", out var fleetId)
            || !TryGetInt(request, "api_mission_id", out var missionId)
            || !fleets.TryGetValue(fleetId, out var fleet))
        {
            return false;
        }
        missions.TryGetValue(missionId, out var master);
        // The completion time comes from the response. When that yields null, it is the observed
        // time plus the master's duration, and null when the mission is unknown.
        var completeAt = FromEpochMilliseconds(Long(data, "api_complatetime"))
            ?? (master is null ? null : observedAt.AddMinutes(master.TimeMinutes));
        fleets[fleetId] = fleet with
        {
            Expedition = new ExpeditionSnapshot(
                missionId,
                master?.DisplayNo ?? missionId.ToString(CultureInfo.InvariantCulture),
                master?.Name ?? string.Empty,
                completeAt),
        };
        return true;
    }

    /// <summary>
    /// The fleet is back: its expedition ends here, whatever the next deck says.
    /// </summary>
    private bool ApplyMissionResult(JsonElement data, IReadOnlyDictionary<string, string> request, UpdateContext context)
    {
        // The name and clear result are set on the context before any check, so the update carries
        // them even when the fleet is unknown.
        context.UpdateKind = HarborUpdateKind.ExpeditionResultRevealed;
        context.ExpeditionResultName = Text(data, "api_quest_name");
        context.ExpeditionClearResult = Int(data, "api_clear_result");
        // Without a deck id the fleet cannot be matched, so the update has no fleet or mission id
        // and no snapshot.
        if (!TryGetInt(request, "api_deck_id", out var fleetId))
        {
            return false;
        }
        context.ExpeditionResultFleetId = fleetId;
        if (!fleets.TryGetValue(fleetId, out var fleet) || fleet.Expedition is null)
        {
            return false;
        }
        // The mission id comes from the stored expedition, so it is known only if the start or a
        // deck response was seen.
        context.ExpeditionResultMissionId = fleet.Expedition.MissionId;
        fleets[fleetId] = fleet with { Expedition = null };
        return true;
    }

    /// <summary>
    /// A recall of a fleet on an expedition changes only the return time. A fleet with no stored
    /// expedition gives false.
    /// </summary>
    private bool ApplyMissionReturn(JsonElement data, IReadOnlyDictionary<string, string> request)
    {
        if (!TryGetInt(request, "api_deck_id", out var fleetId) || !fleets.TryGetValue(fleetId, out var fleet) || fleet.Expedition is null)
        {
            return false;
        }
        // api_mission is [state, mission id, return time in ms, 0], as in the deck.
        var completeAt = TryGet(data, "api_mission", out var mission)
            && mission.ValueKind == JsonValueKind.Array
            && mission.GetArrayLength() >= 3
            && mission[2].TryGetInt64(out var milliseconds)
                ? FromEpochMilliseconds(milliseconds)
                : fleet.Expedition.CompleteAt;
        fleets[fleetId] = fleet with { Expedition = fleet.Expedition with { CompleteAt = completeAt } };
        return true;
    }

    /// <summary>
    /// Treats the list as the full roster: every ship in it is upserted, and then every stored ship
    /// not in it is removed.
    /// </summary>
    private void ReplaceShips(JsonElement list, UpdateContext context)
    {
        var seen = new HashSet<int>();
        foreach (var ship in list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            seen.Add(UpsertShip(ship, context));
        }
        // The array is taken first, because ships is changed inside the loop.
        foreach (var gone in ships.Keys.Where(id => !seen.Contains(id)).ToArray())
        {
            ships.Remove(gone);
        }
    }

    /// <summary>
    /// Stores the ship and returns its roster id. It also notes when a known ship gets a sally area
    /// for the first time.
    /// </summary>
    private int UpsertShip(JsonElement item, UpdateContext context)
    {
        var ship = ReadShip(item);
        // Only a change from 0 to a positive area counts. A ship seen for the first time, or one
        // whose area changes between two nonzero values, is not reported.
        if (ships.TryGetValue(ship.RosterId, out var previous) && previous.SallyArea == 0 && ship.SallyArea > 0)
        {
            // The fleet is the first one holding the ship. It is 0 when the ship is in none.
            var fleetId = fleets.Values.FirstOrDefault(fleet => fleet.ShipRosterIds.Contains(ship.RosterId))?.FleetId ?? 0;
            context.SallyAreaAssigned.Add(new SallyAreaAssignedSnapshot(context.ObservedAt, fleetId, ship.SallyArea, ShipName(ship.ShipId)));
        }
        ships[ship.RosterId] = ship;
        return ship.RosterId;
    }

    /// <summary>
    /// Builds a ShipState from one ship entry. Missing numbers read as 0.
    /// </summary>
    private static ShipState ReadShip(JsonElement item)
    {
        // api_exp is [total, to next level, percent].
        var experience = Ints(item, "api_exp");
        // The slot count falls back to the length of api_slot when api_slotnum is missing.
        return new ShipState(
            Int(item, "api_id"),
            Int(item, "api_ship_id"),
            Int(item, "api_lv"),
            experience.Length > 0 ? experience[0] : 0,
            experience.Length > 1 ? experience[1] : 0,
            Int(item, "api_nowhp"),
            Int(item, "api_maxhp"),
            Int(item, "api_cond"),
            Int(item, "api_fuel"),
            Int(item, "api_bull"),
            Ints(item, "api_slot"),
            Int(item, "api_slot_ex"),
            Ints(item, "api_onslot"),
            First(item, "api_karyoku"),
            First(item, "api_raisou"),
            First(item, "api_taiku"),
            First(item, "api_soukou"),
            First(item, "api_kaihi"),
            First(item, "api_taisen"),
            First(item, "api_sakuteki"),
            First(item, "api_lucky"),
            Int(item, "api_soku"),
            Int(item, "api_leng"),
            Int(item, "api_locked") == 1,
            Int(item, "api_sally_area"),
            Int(item, "api_slotnum", Ints(item, "api_slot").Length));
    }

    /// <summary>
    /// Gives false and 0 when the key is missing or the text is not an integer.
    /// </summary>
    private static bool TryGetInt(IReadOnlyDictionary<string, string> request, string key, out int value)
    {
        value = 0;
        return request.TryGetValue(key, out var text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Splits a comma list, trimming and skipping empty parts, and drops values that do not parse
    /// or are not positive. For example, "12, x,0,,7" gives 12 and 7.
    /// </summary>
    private static IEnumerable<int> IdList(IReadOnlyDictionary<string, string> request, string key) =>
        request.TryGetValue(key, out var text)
            ? text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(part => int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
                .Where(id => id > 0)
            : [];

    /// <summary>
    /// An unknown master id gives an empty name instead of throwing.
    /// </summary>
    private string ShipName(int shipId) =>
        shipMasters.TryGetValue(shipId, out var master) ? master.Name : string.Empty;

    private string EquipmentName(int equipmentId) =>
        equipmentMasters.TryGetValue(equipmentId, out var master) ? master.Name : string.Empty;

    /// <summary>
    /// What one response adds to its update besides the state.
    /// </summary>
    private sealed class UpdateContext(string route, DateTimeOffset observedAt)
    {
        public string Route { get; } = route;

        public DateTimeOffset ObservedAt { get; } = observedAt;

        /// <summary>
        /// The handlers that set a kind overwrite this default, and the last one to set it wins.
        /// </summary>
        public HarborUpdateKind UpdateKind { get; set; } = HarborUpdateKind.Other;

        public bool QuestsRefreshed { get; set; }

        /// <summary>
        /// Handlers add to these lists, and Apply copies them onto the update as they are.
        /// </summary>
        public List<HarborNotification> Notifications { get; } = [];

        public List<WorkshopRecord> WorkshopRecords { get; } = [];

        public List<RemodelRecord> RemodelRecords { get; } = [];

        public ConstructionStatisticsCandidate? ConstructionStatistics { get; set; }

        public IReadOnlyList<MissionMasterSnapshot> MissionMasters { get; set; } = [];

        public IReadOnlyList<MapAreaMasterSnapshot> MapAreaMasters { get; set; } = [];

        public ModernizationResultSnapshot? ModernizationResult { get; set; }

        public List<SallyAreaAssignedSnapshot> SallyAreaAssigned { get; } = [];

        public int? ExpeditionResultFleetId { get; set; }

        public string? ExpeditionResultName { get; set; }

        public int? ExpeditionResultMissionId { get; set; }

        public int? ExpeditionClearResult { get; set; }

        /// <summary>
        /// Lets a switch arm set the kind and give its result in one expression, as the practice
        /// route does.
        /// </summary>
        public bool Kind(HarborUpdateKind kind, bool changed)
        {
            UpdateKind = kind;
            return changed;
        }
    }
}
