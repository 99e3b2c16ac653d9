/*
 * Drives SafeGamePipeline end to end with canned svdata responses: masters from
 * api_start2/getData, owned equipment and use items from require_info, the harbor from
 * api_port/port, then a ship_deck update. It checks the resulting harbor snapshot, the roster and
 * the name lookups. Ship names, ship types and equipment names in later results can come only from
 * the masters and slot items fed earlier, which is why the calls run in this order. It also checks
 * two failures: a truncated body throws, and an error api_result is not handled. Neither failure
 * replaces the stored snapshot or roster. Unfollowed routes and non-game URLs are ignored.
 */
using System.Text.Json;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.Security.Sanitizer;

namespace KantaiCommsRoom.Tests.Core;

public sealed class SafeGamePipelineTests
{
    /// <summary>
    /// Host and At are internal so ShipFullArtPlacementTests can reuse them.
    /// </summary>
    internal const string Host = "https://game.example/kcsapi/";
    /// <summary>
    /// The one clock every response is observed at. The repair and expedition completion times are
    /// offsets from it, so the assertions can compare exact values.
    /// </summary>
    internal static readonly DateTimeOffset At = new(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));
    /// <summary>
    /// Kept as Unix milliseconds, the form the port body uses in api_complete_time and in the third
    /// element of api_mission. The assertions convert back with FromUnixTimeMilliseconds.
    /// </summary>
    private static readonly long RepairDoneMs = At.AddMinutes(40).ToUnixTimeMilliseconds();
    private static readonly long ExpeditionDoneMs = At.AddMinutes(90).ToUnixTimeMilliseconds();

    /// <summary>
    /// The two ship types differ only in key "24" of api_equip_type, which the roster reads back as
    /// CanEquipDaihatsu: true for 睦月 (type 2), false for 長良 (type 3). Ship 1501 has no sortno or
    /// yomi and is looked up as an enemy. Mission 2 supplies the expedition name.
    /// </summary>
    internal const string Masters = """
        svdata={"api_result":1,"api_result_msg":"成功","api_data":{
          "api_mst_stype":[{"api_id":2,"api_name":"駆逐艦","api_equip_type":{"1":1,"24":1}},{"api_id":3,"api_name":"軽巡洋艦","api_equip_type":{"1":1,"24":0}}],
          "api_mst_ship":[
            {"api_id":1,"api_sortno":1,"api_name":"睦月","api_yomi":"むつき","api_stype":2,"api_ctype":28,"api_afterlv":20,"api_aftershipid":"254","api_fuel_max":15,"api_bull_max":15,"api_maxeq":[0,0,0,0,0]},
            {"api_id":21,"api_sortno":21,"api_name":"長良","api_yomi":"ながら","api_stype":3,"api_ctype":20,"api_afterlv":20,"api_aftershipid":"218","api_fuel_max":25,"api_bull_max":25,"api_maxeq":[0,0,0,0,0]},
            {"api_id":1501,"api_name":"駆逐イ級","api_stype":2,"api_ctype":1}],
          "api_mst_slotitem":[{"api_id":2,"api_name":"12.7cm連装砲","api_type":[1,1,1,1,0],"api_houg":2,"api_tyku":2}],
          "api_mst_slotitem_equiptype":[{"api_id":1,"api_name":"小口径主砲"}],
          "api_mst_useitem":[{"api_id":10,"api_name":"家具箱（小）"}],
          "api_mst_maparea":[{"api_id":1,"api_name":"鎮守府海域","api_type":0}],
          "api_mst_mission":[{"api_id":2,"api_maparea_id":1,"api_disp_no":"02","api_name":"長距離練習航海","api_time":30,"api_details":"","api_win_item1":[10,1],"api_win_item2":[0,0]}]}}
        """;

    /// <summary>
    /// Instance 501 has improvement level 4 and instance 502 has level 0, both of master item 2.
    /// The use item with id 10 has a count of 3.
    /// </summary>
    internal const string SlotItems = """
        svdata={"api_result":1,"api_data":{"api_slot_item":[
          {"api_id":501,"api_slotitem_id":2,"api_level":4,"api_locked":1},
          {"api_id":502,"api_slotitem_id":2,"api_level":0,"api_locked":0}],
          "api_kdock":[],"api_useitem":[{"api_id":10,"api_count":3}]}}
        """;

    /// <summary>
    /// This is a method rather than a const because it interpolates the completion times. In a $$$
    /// raw string only triple braces interpolate, so the single braces stay JSON. Fleet 1 holds
    /// ships 11 and 12, fleet 2 is away on mission 2, and dock 1 repairs ship 12.
    /// </summary>
    internal static string Port() => $$$"""
        svdata={"api_result":1,"api_data":{
          "api_material":[{"api_id":1,"api_value":1000},{"api_id":2,"api_value":2000},{"api_id":3,"api_value":3000},{"api_id":4,"api_value":4000},
                          {"api_id":5,"api_value":5},{"api_id":6,"api_value":6},{"api_id":7,"api_value":7},{"api_id":8,"api_value":8}],
          "api_deck_port":[
            {"api_id":1,"api_name":"第1艦隊","api_mission":[0,0,0,0],"api_ship":[11,12,-1,-1,-1,-1]},
            {"api_id":2,"api_name":"第2艦隊","api_mission":[1,2,{{{ExpeditionDoneMs}}},0],"api_ship":[-1,-1,-1,-1,-1,-1]}],
          "api_ndock":[
            {"api_id":1,"api_state":1,"api_ship_id":12,"api_complete_time":{{{RepairDoneMs}}}},
            {"api_id":2,"api_state":0,"api_ship_id":0,"api_complete_time":0},
            {"api_id":3,"api_state":-1,"api_ship_id":0,"api_complete_time":0}],
          "api_ship":[
            {"api_id":11,"api_ship_id":1,"api_lv":25,"api_exp":[9000,500,30],"api_nowhp":16,"api_maxhp":16,"api_cond":49,"api_fuel":15,"api_bull":15,
             "api_slot":[501,-1,-1,-1,-1],"api_slotnum":2,"api_slot_ex":0,"api_onslot":[0,0,0,0,0],"api_karyoku":[20,29],"api_raisou":[30,59],"api_taiku":[15,39],
             "api_soukou":[10,19],"api_kaihi":[40,69],"api_taisen":[30,59],"api_sakuteki":[10,19],"api_lucky":[12,49],"api_soku":10,"api_leng":1,"api_locked":1,"api_sally_area":0},
            {"api_id":12,"api_ship_id":21,"api_lv":10,"api_exp":[1000,100,10],"api_nowhp":6,"api_maxhp":26,"api_cond":30,"api_fuel":20,"api_bull":25,
             "api_slot":[502,-1,-1,-1,-1],"api_slotnum":3,"api_slot_ex":-1,"api_onslot":[0,0,0,0,0],"api_karyoku":[14,39],"api_raisou":[20,79],"api_taiku":[13,49],
             "api_soukou":[11,29],"api_kaihi":[37,79],"api_taisen":[20,59],"api_sakuteki":[8,39],"api_lucky":[10,49],"api_soku":10,"api_leng":2,"api_locked":0,"api_sally_area":0}],
          "api_basic":{"api_nickname":"提督","api_level":100,"api_rank":5,"api_max_chara":300,"api_max_slotitem":1500},
          "api_combined_flag":0}}
        """;

    /// <summary>
    /// Only ship 11 changes here: 3/16 HP, condition 38, fuel 10, ammo 12 and api_sally_area 2.
    /// Ship 12 is absent, so its port values must survive the update.
    /// </summary>
    private const string ShipDeck = """
        svdata={"api_result":1,"api_data":{
          "api_ship_data":[{"api_id":11,"api_ship_id":1,"api_lv":25,"api_exp":[9000,500,30],"api_nowhp":3,"api_maxhp":16,"api_cond":38,"api_fuel":10,"api_bull":12,
             "api_slot":[501,-1,-1,-1,-1],"api_slotnum":2,"api_slot_ex":0,"api_onslot":[0,0,0,0,0],"api_karyoku":[20,29],"api_raisou":[30,59],"api_taiku":[15,39],
             "api_soukou":[10,19],"api_kaihi":[40,69],"api_taisen":[30,59],"api_sakuteki":[10,19],"api_lucky":[12,49],"api_soku":10,"api_leng":1,"api_locked":1,"api_sally_area":2}],
          "api_deck_data":[{"api_id":1,"api_name":"第1艦隊","api_mission":[0,0,0,0],"api_ship":[11,12,-1,-1,-1,-1]}]}}
        """;

    [Fact]
    public void MastersPortAndShipDeckBecomeTheHarborAndTheRoster()
    {
        using var pipeline = new SafeGamePipeline();

        var masters = pipeline.ProcessObservedResponse(Host + "api_start2/getData", Masters, At, null);
        pipeline.ProcessObservedResponse(Host + "api_get_member/require_info", SlotItems, At, null);
        var port = pipeline.ProcessObservedResponse(Host + "api_port/port", Port(), At, null);
        var shipDeck = pipeline.ProcessObservedResponse(Host + "api_get_member/ship_deck", ShipDeck, At.AddMinutes(5), null);
        // The snapshot comes from the ship_deck update, yet it still holds ship 12, the docks and
        // fleet 2, which only the port body carried.
        var snapshot = pipeline.Process(shipDeck.HarborUpdate!);

        Assert.Equal("長距離練習航海", Assert.Single(masters.HarborUpdate!.MissionMasters).Name);
        Assert.True(port.Classification.IsActualPort);
        Assert.Equal(HarborUpdateKind.HomeportScreen, port.HarborUpdate!.Kind);
        // Material ids 1 to 8 map in order onto Fuel through ImprovementMaterials.
        Assert.Equal(new[] { 1000, 2000, 3000, 4000, 5, 6, 7, 8 }, new[]
        {
            port.ResourceSnapshot!.Fuel, port.ResourceSnapshot.Ammo, port.ResourceSnapshot.Steel, port.ResourceSnapshot.Bauxite,
            port.ResourceSnapshot.InstantBuild, port.ResourceSnapshot.InstantRepair, port.ResourceSnapshot.DevelopmentMaterials,
            port.ResourceSnapshot.ImprovementMaterials,
        });

        Assert.NotNull(snapshot);
        Assert.Equal(2, snapshot.Admiral.ShipCount);
        Assert.Equal(300, snapshot.Admiral.MaxShips);
        var fleet = snapshot.GetFleet(1)!;
        Assert.Equal(new[] { "睦月", "長良" }, fleet.Ships.Select(ship => ship.Name));
        var mutsuki = fleet.Ships[0];
        // IsHeavilyDamaged holds at 3 of 16 HP. NeedsSupply holds because fuel 10 and ammo 12 are
        // below the master maxima of 15.
        Assert.Equal((3, 16, 38), (mutsuki.CurrentHp, mutsuki.MaxHp, mutsuki.Condition));
        Assert.True(mutsuki.IsHeavilyDamaged());
        Assert.True(mutsuki.NeedsSupply());
        Assert.Equal("駆逐艦", mutsuki.ShipTypeName);
        // There are two slots because api_slotnum is 2, even though api_slot has five entries.
        // Slot 0 is instance 501, which takes master 2's name and level 4 from SlotItems. Slot 1
        // holds -1 and reads as empty.
        Assert.Equal(2, mutsuki.EquipmentSlots.Count);
        Assert.Equal(("12.7cm連装砲", 4), (mutsuki.EquipmentSlots[0].Name, mutsuki.EquipmentSlots[0].ImprovementLevel));
        Assert.True(mutsuki.EquipmentSlots[1].IsEmpty);
        // The single entry is ship 11, carrying the area 2 from the ship_deck body.
        Assert.Equal(2, Assert.Single(shipDeck.HarborUpdate!.SallyAreaAssigned).SallyArea);

        var nagara = fleet.Ships[1];
        // 長良 is in dock 1, which finishes 40 minutes after At. It therefore counts as under repair
        // at At and is left out of the damage warnings despite its 6/26 HP.
        Assert.True(nagara.InRepair);
        Assert.True(snapshot.IsShipUnderRepair(nagara, At));
        Assert.DoesNotContain(nagara, snapshot.GetDamageWarningSubjects([1], At));
        var dock = snapshot.RepairDocks[0];
        Assert.Equal(("長良", DateTimeOffset.FromUnixTimeMilliseconds(RepairDoneMs)), (dock.ShipName, dock.CompleteAt));
        // Dock states are kept as sent, including -1 for dock 3.
        Assert.Equal(new[] { 1, 0, -1 }, snapshot.RepairDocks.Select(item => item.State));
        // The completion time comes from fleet 2's api_mission, and the name from mission master
        // 2.
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(ExpeditionDoneMs), snapshot.GetFleet(2)!.Expedition!.CompleteAt);
        Assert.Equal("長距離練習航海", snapshot.GetFleet(2)!.Expedition!.Name);

        // Roster ships are listed by roster id, and both are in fleet 1. 睦月's level 25 passes its
        // api_afterlv of 20.
        var roster = pipeline.Roster.Snapshot();
        Assert.Equal(new[] { 11, 12 }, roster.Ships.Select(ship => ship.RosterId));
        Assert.All(roster.Ships, ship => Assert.Equal(1, ship.FleetId));
        Assert.True(roster.Ships[0].CanRemodel);
        Assert.True(roster.Ships[0].CanEquipDaihatsu);
        Assert.False(roster.Ships[1].CanEquipDaihatsu);
        Assert.Equal(new[] { (501, 11), (502, 12) }, roster.Equipment.Select(item => (item.InstanceId, item.EquippedByRosterId)));
        // CategoryName comes from equipment-type master entry 1.
        Assert.Equal("小口径主砲", roster.Equipment[0].CategoryName);
        Assert.Equal(3, pipeline.GetOwnedUseItemCount(10));
        // ResolveEnemyShipName finds 1501 in the ship master. The Akashi map instead returns the
        // fallback "艦#1501" for that id.
        Assert.Equal("駆逐イ級", pipeline.ResolveEnemyShipName(1501));
        var akashiNames = pipeline.GetAkashiNameMaps();
        Assert.Equal(("12.7cm連装砲", "睦月", "艦#1501"), (akashiNames.ResolveEquipmentName(2), akashiNames.ResolveShipName(1), akashiNames.ResolveShipName(1501)));
    }

    [Fact]
    public void BodyThatIsNotJsonThrowsAndLeavesTheHarborAsItWas()
    {
        using var pipeline = new SafeGamePipeline();
        pipeline.ProcessObservedResponse(Host + "api_start2/getData", Masters, At, null);
        // The reference snapshot after the masters and a good port response.
        var before = pipeline.Process(pipeline.ProcessObservedResponse(Host + "api_port/port", Port(), At, null).HarborUpdate!);

        // A truncated body makes ProcessObservedResponse throw a JsonException instead of
        // returning an unhandled result.
        Assert.ThrowsAny<JsonException>(() =>
            pipeline.ProcessObservedResponse(Host + "api_port/port", "svdata={\"api_result\":1,\"api_data\":{", At, null));
        // A well-formed body with api_result 201 does not throw; it comes back unhandled.
        var error = pipeline.ProcessObservedResponse(Host + "api_port/port", "svdata={\"api_result\":201}", At, null);

        Assert.False(error.IsHandled);
        // Assert.Same checks reference equality, so neither failed response produced a new
        // snapshot.
        Assert.Same(before, pipeline.LatestHarborSnapshot);
        Assert.Equal(2, pipeline.Roster.Snapshot().Ships.Count);
    }

    [Fact]
    public void UnfollowedRoutesAndNonGameUrlsAreNotHandled()
    {
        using var pipeline = new SafeGamePipeline();

        // get_incentive is a game route with a valid body but is not followed. main.js lies
        // outside kcsapi, so its non-JSON body is never parsed.
        Assert.False(pipeline.ProcessObservedResponse(Host + "api_req_member/get_incentive", "svdata={\"api_result\":1,\"api_data\":{}}", At, null).IsHandled);
        Assert.False(pipeline.ProcessObservedResponse("https://w01a.kancolle-server.com/kcs2/js/main.js", "not json", At, null).IsHandled);
    }
}
