/*
 * Drives one SafeGamePipeline per test through game API routes and checks how the harbor state
 * folds workshop, fleet, sortie, supply, quest and restore responses. The constructor first sends
 * masters, equipment and a port, so every test starts with fleet 1 holding roster ships 11 and 12
 * (睦月 and 長良). Send wraps a body in the game's envelope and, when a request is given, adds a
 * sanitized request. Fleet1 and Members read the current state by sending an empty deck list and
 * processing its update.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.Security.Sanitizer;
using static KantaiCommsRoom.Tests.Core.SafeGamePipelineTests;

namespace KantaiCommsRoom.Tests.Core;

/// <summary>
/// The folding rules of the harbor state, fed through the pipeline as the app feeds it.
/// </summary>
public sealed class HarborStateReducerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own pipeline and no state
    /// carries over.
    /// </summary>
    private readonly SafeGamePipeline pipeline = new();

    public HarborStateReducerTests()
    {
        // Order matters: the masters name the ships and equipment, require_info adds the
        // equipment, and the port places the ships.
        Send("api_start2/getData", Masters);
        Send("api_get_member/require_info", SlotItems);
        Send("api_port/port", Port());
    }

    [Fact]
    public void ConstructionIsRecordedWhenItsDockShowsTheShip()
    {
        // The request supplies the dock (1) and the costs (30 of each resource, 1 development
        // material); the empty response alone gives no record.
        Send("api_req_kousyou/createship", Ok("{}"), "api_verno=1&api_kdock_id=1&api_item1=30&api_item2=30&api_item3=30&api_item4=30&api_item5=1&api_large_flag=0&api_highspeed=0");
        // Completion is 22 minutes after At, in the Unix milliseconds the dock reports.
        var completeMs = At.AddMinutes(22).ToUnixTimeMilliseconds();
        // Dock 1 now shows ship 21 in state 2, and that is when the record is written; dock 2 is
        // idle.
        var update = Send("api_get_member/kdock", Ok($$"""[{"api_id":1,"api_state":2,"api_created_ship_id":21,"api_complete_time":{{completeMs}}},{"api_id":2,"api_state":0,"api_created_ship_id":0,"api_complete_time":0}]"""));

        var record = Assert.Single(update.WorkshopRecords);
        // The result is 長良 (master 21), the secretary is 睦月 as fleet 1's flagship, and admiral
        // level 100 comes from the port.
        Assert.Equal(("construction", "長良", "睦月", 100), (record.Type, record.ResultName, record.SecretaryName, record.AdmiralLevel));
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(completeMs), record.CompleteAt);
        var candidate = update.ConstructionStatistics!;
        // OwnedSameNameCountBefore is 1 because the roster already holds a 長良.
        Assert.Equal((21, 1, 30, 1, 1), (candidate.ResultShipId, candidate.SecretaryShipId, candidate.Fuel, candidate.DevelopmentMaterial, candidate.OwnedSameNameCountBefore));
        Assert.Equal("長良", update.Snapshot!.ConstructionDocks[0].ShipName);
        // Seeing the same dock again, even with another complete time, adds no second record.
        Assert.Empty(Send("api_get_member/kdock", Ok("""[{"api_id":1,"api_state":2,"api_created_ship_id":21,"api_complete_time":1}]""")).WorkshopRecords);
    }

    [Fact]
    public void DevelopmentRecordsEachResultAndAddsTheNewEquipment()
    {
        // api_multiple_flag=1 asks for more than one development; the response lists one success
        // (instance 503 of master 2) and one failure marked -1.
        var update = Send(
            "api_req_kousyou/createitem",
            Ok("""{"api_create_flag":1,"api_get_items":[{"api_id":503,"api_slotitem_id":2},{"api_id":-1,"api_slotitem_id":-1}],"api_material":[990,1990,2990,3990,5,6,5,8]}"""),
            "api_item1=10&api_item2=10&api_item3=10&api_item4=10&api_multiple_flag=1");

        // Each entry of api_get_items gives its own record, and a -1 entry is named 失敗.
        Assert.Equal(new[] { (true, "12.7cm連装砲"), (false, "失敗") }, update.WorkshopRecords.Select(record => (record.Success, record.ResultName)));
        // The two pieces from the constructor plus the new instance 503.
        Assert.Equal(3, pipeline.Roster.Snapshot().Equipment.Count);
        Assert.Equal(5, update.Snapshot!.Resources!.DevelopmentMaterials);
    }

    [Fact]
    public void ImprovementAndModernizationReportWhatChanged()
    {
        var remodel = Send(
            "api_req_kousyou/remodel_slot",
            Ok("""{"api_remodel_flag":1,"api_remodel_id":[2,2],"api_after_material":[980,1990,2990,3990,5,6,2,5],"api_after_slot":{"api_id":501,"api_slotitem_id":2,"api_level":5,"api_locked":1}}"""),
            "api_slot_id=501&api_certain_flag=0");
        var record = Assert.Single(remodel.RemodelRecords);
        // ★4 comes from the roster and ★5 from api_after_slot; 長良 is not in the response, so the
        // second ship's name comes from the harbor state.
        Assert.Equal(("12.7cm連装砲", 4, 5, true, "長良"), (record.EquipmentName, record.StarBefore, record.StarAfter, record.Success, record.SecondShipName));
        Assert.Equal((20, 5, 3), (record.Fuel, record.DevelopmentMaterial, record.ImprovementMaterial));

        var powerUp = Send(
            "api_req_kaisou/powerup",
            Ok("""{"api_powerup_flag":1,"api_ship":{"api_id":11,"api_ship_id":1,"api_lv":25,"api_nowhp":16,"api_maxhp":16,"api_cond":49,"api_fuel":15,"api_bull":15,"api_slot":[501,-1,-1,-1,-1],"api_slotnum":2,"api_onslot":[0,0,0,0,0],"api_karyoku":[23,29],"api_raisou":[30,59],"api_taiku":[15,39],"api_soukou":[10,19],"api_lucky":[12,49],"api_taisen":[30,59]},"api_deck":[{"api_id":1,"api_name":"第1艦隊","api_mission":[0,0,0,0],"api_ship":[11,-1,-1,-1,-1,-1]}]}"""),
            "api_id=11&api_id_items=12&api_slot_dest_flag=1");
        // Only firepower moved: the new 23 against the 20 held before gives +3, and stats that did
        // not move give no gain.
        var gain = Assert.Single(powerUp.ModernizationResult!.Gains);
        Assert.Equal(("火力", 3, 23, 29), (gain.Label, gain.Delta, gain.Current, gain.Max));
        // Ship 12, named in api_id_items, is consumed and leaves the roster.
        Assert.Equal(new[] { 11 }, pipeline.Roster.Snapshot().Ships.Select(ship => ship.RosterId));
        Assert.DoesNotContain(pipeline.Roster.Snapshot().Equipment, item => item.InstanceId == 502);
    }

    [Fact]
    public void FleetChangesSwapRemoveAndClearAsTheGameDoes()
    {
        // Ship 12 is already in fleet 1, so putting it into fleet 2's slot 0 moves it there, and
        // fleet 1 keeps only 11.
        Send("api_req_hensei/change", Ok("{}"), "api_id=2&api_ship_idx=0&api_ship_id=12");
        Assert.Equal(new[] { 11 }, Members(1));
        Assert.Equal(new[] { 12 }, Members(2));

        // Putting 12 into fleet 1's slot 0, where 11 sits, swaps the two: 11 takes 12's old place
        // in fleet 2.
        Send("api_req_hensei/change", Ok("{}"), "api_id=1&api_ship_idx=0&api_ship_id=12");
        Assert.Equal(new[] { 12 }, Members(1));
        Assert.Equal(new[] { 11 }, Members(2));

        // 11 moves from fleet 2 into fleet 1's slot 1, then ship id -1 at slot 0 removes 12,
        // leaving fleet 1 as [11] and fleet 2 empty.
        Send("api_req_hensei/change", Ok("{}"), "api_id=1&api_ship_idx=1&api_ship_id=11");
        Send("api_req_hensei/change", Ok("{}"), "api_id=1&api_ship_idx=0&api_ship_id=-1");
        Assert.Equal(new[] { 11 }, Members(1));
        Assert.Equal(Array.Empty<int>(), Members(2));

        Send("api_req_hensei/change", Ok("{}"), "api_id=1&api_ship_idx=1&api_ship_id=12");
        // Ship id -2 clears every ship after the flagship, taking [11, 12] back to [11].
        Send("api_req_hensei/change", Ok("{}"), "api_id=1&api_ship_idx=0&api_ship_id=-2");
        Assert.Equal(new[] { 11 }, Members(1));
    }

    [Fact]
    public void ShipsOfferedForEscapeAreEvacuatedOnlyWhenTheFleetGoesOn()
    {
        // Gives the sortie its map, 1-1, and two cells, so the snapshot can list them after the
        // escape.
        Send("api_req_map/start", Ok("""{"api_maparea_id":1,"api_mapinfo_no":1,"api_no":1,"api_color_no":4,"api_cell_data":[{"api_id":1,"api_no":1,"api_color_no":4},{"api_id":2,"api_no":2,"api_color_no":5,"api_distance":3}]}"""));
        // The result offers ship index 2 to escape with index 1 as its tow, but nothing is marked
        // yet.
        Send("api_req_sortie/battleresult", Ok("""{"api_win_rank":"S","api_escape_flag":1,"api_escape":{"api_escape_idx":[2],"api_tow_idx":[1]}}"""));
        Assert.DoesNotContain(Fleet1().Ships, ship => ship.Evacuated);

        // Advancing with goback_port confirms the escape, and both the escaping ship and its tow
        // are marked.
        var update = Send("api_req_sortie/goback_port", Ok("{}"));
        Assert.All(update.Snapshot!.GetFleet(1)!.Ships, ship => Assert.True(ship.Evacuated));
        // Evacuated ships raise no damage warning for fleet 1.
        Assert.Empty(update.Snapshot.GetDamageWarningSubjects([1], At));
        // The cells of the start response stay readable as (edge id, node number) after the
        // escape.
        Assert.Equal(new[] { (1, 1), (2, 2) }, update.Snapshot.GetMapCells(1, 1).Select(cell => (cell.EdgeId, cell.NodeNo)));

        // A later port rebuilds the fleet and drops the evacuated flags.
        Assert.DoesNotContain(Send("api_port/port", Port()).Snapshot!.GetFleet(1)!.Ships, ship => ship.Evacuated);
    }

    [Fact]
    public void BattleOutcomeIsAppliedToTheSortiedFleetAtOnce()
    {
        // The friendly states are applied straight to fleet 1 without waiting for a port.
        var update = pipeline.ApplyBattleFriendlyStates(
            1,
            [new FriendlyShipState("睦月", CombatantFleetRole.Main, 1, 4, 16, "大破", false), new FriendlyShipState("長良", CombatantFleetRole.Main, 2, 6, 26, "大破", true)],
            At);

        var ships = update.Snapshot!.GetFleet(1)!.Ships;
        // HP and evacuation follow the states in order: 睦月 at 4, and 長良 at 6 and evacuated.
        Assert.Equal(new[] { (4, false), (6, true) }, ships.Select(ship => (ship.CurrentHp, ship.Evacuated)));
        // The returned snapshot is the very object the pipeline now holds as its latest.
        Assert.Same(update.Snapshot, pipeline.LatestHarborSnapshot);
        Assert.Equal(4, update.Roster.Ships[0].CurrentHp);
        Assert.Null(pipeline.ApplyBattleFriendlyStates(3, [new FriendlyShipState("睦月", CombatantFleetRole.Main, 1, 1, 16, "大破", false)], At).Snapshot);
    }

    [Fact]
    public void StrikePointsChosenBeforeTheSortieGoToTheBasesOfItsArea()
    {
        // One base in area 7, with range 6 plus bonus 1 and no planes.
        Send("api_get_member/base_air_corps", Ok("""[{"api_area_id":7,"api_rid":1,"api_name":"第1航空隊","api_action_kind":1,"api_distance":{"api_base":6,"api_bonus":1},"api_plane_info":[]}]"""));
        // The strike points 3 and 4 arrive before any map start names the area, so they are held
        // until the start.
        Send("api_req_map/start_air_base", Ok("{}"), "api_strike_point_1=3,4");

        // Starting in area 7 ties the held points to that area's base and gives them the distances
        // 5 and 8.
        var update = Send("api_req_map/start", Ok("""{"api_maparea_id":7,"api_mapinfo_no":2,"api_no":1,"api_cell_data":[{"api_id":3,"api_no":3,"api_color_no":4,"api_distance":5},{"api_id":4,"api_no":4,"api_color_no":5,"api_distance":8}]}"""));

        var airBase = Assert.Single(update.Snapshot!.AirBases);
        Assert.Equal(new[] { (3, (int?)5), (4, (int?)8) }, airBase.StrikeTargets!.Select(target => (target.EdgeId, target.Distance)));
        // Only cell 3 is in reach: 5 fits within 6 + 1 = 7, and 8 does not.
        Assert.Equal(new[] { 3 }, airBase.ReachableTargets!.Select(target => target.EdgeId));
    }

    [Fact]
    public void SupplyArrayKeepsTheConsumablesAndRefillsTheShips()
    {
        // Called directly rather than through Send because the test also needs the result's
        // ResourceSnapshot.
        var result = pipeline.ProcessObservedResponse(
            Host + "api_req_hokyu/charge",
            Ok("""{"api_ship":[{"api_id":12,"api_fuel":25,"api_bull":25,"api_onslot":[0,0,0,0,0]}],"api_material":[900,1900,3000,4000]}"""),
            At,
            Request("api_req_hokyu/charge", "api_kind=3&api_id_items=12"));

        Assert.Equal(HarborUpdateKind.ResupplyPerformed, result.HarborUpdate!.Kind);
        // api_material has only four entries, so fuel and ammo take 900 and 1900, while instant
        // build 5 and improvement 8 keep their earlier values.
        Assert.Equal((900, 1900, 5, 8), (result.ResourceSnapshot!.Fuel, result.ResourceSnapshot.Ammo, result.ResourceSnapshot.InstantBuild, result.ResourceSnapshot.ImprovementMaterials));
        // Ship 12, second in fleet 1, is refilled to fuel and ammo 25.
        Assert.False(Fleet1().Ships[1].NeedsSupply());
    }

    [Fact]
    public void QuestListReplacesTheQuestsAndClearedQuestsLeave()
    {
        var update = Send("api_get_member/questlist", Ok("""
            {"api_exec_count":2,"api_list":[
            {"api_no":201,"api_category":2,"api_type":1,"api_label_type":1,"api_state":2,"api_title":"敵艦隊を撃破せよ！","api_detail":"","api_get_material":[50,50,50,50],"api_progress_flag":1},
            {"api_no":303,"api_category":3,"api_type":1,"api_label_type":1,"api_state":3,"api_title":"「演習」で練度向上！","api_detail":"","api_get_material":[50,50,0,0],"api_progress_flag":0},
            {"api_no":214,"api_category":2,"api_type":2,"api_label_type":2,"api_state":1,"api_title":"あ号作戦","api_detail":"","api_get_material":[300,300,300,100],"api_progress_flag":2}]}
            """),
            "api_tab_id=0");

        Assert.True(update.QuestsRefreshed);
        // Sorted by quest id; progress flag 1 gives 50 and flag 2 gives 80, state 3 gives 100
        // whatever its flag, and type 1 reads daily while type 2 reads weekly.
        Assert.Equal(new[] { (201, 50, "daily"), (214, 80, "weekly"), (303, 100, "daily") },
            update.Snapshot!.Quests.Select(quest => (quest.QuestId, quest.ProgressPercent, quest.Periodicity)));
        Assert.Equal(2, update.Snapshot.ActiveQuestCount);

        // Clearing 303 removes it and lowers the active count by one without a new list.
        var cleared = Send("api_req_quest/clearitemget", Ok("""{"api_material":[0,0,0,0]}"""), "api_quest_id=303");
        Assert.Equal(new[] { 201, 214 }, cleared.Snapshot!.Quests.Select(quest => quest.QuestId));
        Assert.Equal(1, cleared.Snapshot.ActiveQuestCount);
    }

    [Fact]
    public void RestoredSnapshotIsShownUntilThePortAndKeepsItsQuests()
    {
        // Gives the stored snapshot a quest to carry into the restart.
        Send("api_get_member/questlist", Ok("""{"api_exec_count":1,"api_list":[{"api_no":201,"api_category":2,"api_type":1,"api_state":2,"api_title":"敵艦隊を撃破せよ！","api_detail":"","api_get_material":[50,50,50,50],"api_progress_flag":0}]}"""));
        // A JSON round trip stands for a snapshot saved and read back in a later run.
        var stored = System.Text.Json.JsonSerializer.Deserialize<HarborSnapshot>(
            System.Text.Json.JsonSerializer.Serialize(pipeline.Process(Send("api_get_member/deck", Ok("[]"))!)))!;
        using var restarted = new SafeGamePipeline();

        // Seeded before any response, while the restarted pipeline has neither masters nor a port.
        restarted.SeedLastKnownAuxiliaryState(stored);
        var masters = restarted.ProcessObservedResponse(Host + "api_start2/getData", Masters, At, null).HarborUpdate!;
        var port = restarted.ProcessObservedResponse(Host + "api_port/port", Port(), At, null).HarborUpdate!;

        // Until the port arrives, the masters update shows the restored snapshot itself.
        Assert.Same(stored, masters.Snapshot);
        Assert.Equal(new[] { "睦月", "長良" }, stored.GetFleet(1)!.Ships.Select(ship => ship.Name));
        // No questlist was sent to the restarted pipeline, so the quest after the port is the one
        // from the restored snapshot.
        Assert.Equal("敵艦隊を撃破せよ！", Assert.Single(port.Snapshot!.Quests).Name);
    }

    /// <summary>
    /// Returns the HarborUpdate of a response observed at At, building the sanitized request first
    /// when a body is given.
    /// </summary>
    private HarborUpdate Send(string route, string body, string? request = null) =>
        pipeline.ProcessObservedResponse(Host + route, body, At, request is null ? null : Request(route, request)).HarborUpdate!;

    /// <summary>
    /// Classifies the route, prepends an api_token field to the body and sanitizes it; the
    /// TrySanitize result is not checked, and the out value is returned as non-null.
    /// </summary>
    private static SanitizedGameRequest Request(string route, string body)
    {
        new RequestBodySanitizer().TrySanitize(new ResponseClassifier().Classify(Host + route), "api_token=secret&" + body, At, out var request);
        return request!;
    }

    /// <summary>
    /// Wraps api_data in the svdata= envelope with api_result 1.
    /// </summary>
    private static string Ok(string data) => "svdata={\"api_result\":1,\"api_result_msg\":\"成功\",\"api_data\":" + data + "}";

    /// <summary>
    /// The empty deck list is only a way to get a fresh snapshot; the tests rely on it leaving the
    /// fleets as they are.
    /// </summary>
    private FleetSnapshot Fleet1() => pipeline.Process(Send("api_get_member/deck", Ok("[]")))!.GetFleet(1)!;

    private int[] Members(int fleetId) => pipeline.Process(Send("api_get_member/deck", Ok("[]")))!.GetFleet(fleetId)!.Ships.Select(ship => ship.RosterId).ToArray();
}
