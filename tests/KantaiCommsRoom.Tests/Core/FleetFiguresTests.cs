/*
 * Loads masters, equipment and one port through SafeGamePipeline and checks the figures the harbor
 * snapshot derives for fleet 1: speed, the air power range, the parts and branch weights of the
 * search score, transport points, total HP, opening anti-submarine readiness and night contact.
 * The empty fleet 2 shows that these figures are null rather than zero. Host and At come from
 * SafeGamePipelineTests.
 */
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;

namespace KantaiCommsRoom.Tests.Core;

public sealed class FleetFiguresTests
{
    private const string Host = SafeGamePipelineTests.Host;
    private static readonly DateTimeOffset At = SafeGamePipelineTests.At;

    /// <summary>
    /// api_tyku, api_saku and api_tais are the anti-air, line-of-sight and anti-submarine values
    /// behind the traced figures below.
    /// </summary>
    private const string Masters = """
        svdata={"api_result":1,"api_data":{
          "api_mst_stype":[{"api_id":2,"api_name":"駆逐艦"},{"api_id":3,"api_name":"軽巡洋艦"},{"api_id":11,"api_name":"正規空母"}],
          "api_mst_ship":[
            {"api_id":83,"api_sortno":6,"api_name":"赤城","api_stype":11,"api_ctype":14,"api_fuel_max":75,"api_bull_max":75,"api_maxeq":[18,18,27,10]},
            {"api_id":9,"api_sortno":9,"api_name":"吹雪","api_stype":2,"api_ctype":12,"api_fuel_max":15,"api_bull_max":20,"api_maxeq":[0,0,0,0]},
            {"api_id":54,"api_sortno":54,"api_name":"川内","api_stype":3,"api_ctype":16,"api_fuel_max":25,"api_bull_max":25,"api_maxeq":[1,1,1]}],
          "api_mst_slotitem":[
            {"api_id":20,"api_name":"零式艦戦21型","api_type":[3,5,6,6,0],"api_tyku":5},
            {"api_id":16,"api_name":"九七式艦攻","api_type":[3,5,8,8,0],"api_raig":5,"api_tais":4,"api_saku":1},
            {"api_id":75,"api_name":"ドラム缶(輸送用)","api_type":[23,10,30,25,0]},
            {"api_id":68,"api_name":"大発動艇","api_type":[14,5,24,20,0]},
            {"api_id":28,"api_name":"22号対水上電探","api_type":[5,8,12,11,0],"api_saku":5,"api_houm":2},
            {"api_id":46,"api_name":"九三式水中聴音機","api_type":[7,18,14,18,0],"api_tais":6},
            {"api_id":102,"api_name":"九八式水上偵察機(夜偵)","api_type":[5,7,10,10,0],"api_saku":3,"api_houm":1}]}}
        """;

    /// <summary>
    /// Ids 601 to 607 match the api_slot arrays in Port; api_alv is proficiency and api_level is
    /// improvement stars, so the radar, 605, is at ★4.
    /// </summary>
    private const string Equipment = """
        svdata={"api_result":1,"api_data":{"api_slot_item":[
          {"api_id":601,"api_slotitem_id":20,"api_level":0,"api_alv":2},
          {"api_id":602,"api_slotitem_id":16,"api_level":0,"api_alv":7},
          {"api_id":603,"api_slotitem_id":75,"api_level":0},
          {"api_id":604,"api_slotitem_id":68,"api_level":0},
          {"api_id":605,"api_slotitem_id":28,"api_level":4},
          {"api_id":606,"api_slotitem_id":46,"api_level":0},
          {"api_id":607,"api_slotitem_id":102,"api_level":0}]}}
        """;

    // 赤城 carries a fighter (18 planes, proficiency 2) and a torpedo bomber (27 planes, proficiency
    // 7); 吹雪 a drum, a landing craft, a radar at ★4 and a sonar with 100 anti-submarine; 川内 a
    // night scout at level 64. The second fleet is empty.
    private const string Port = """
        svdata={"api_result":1,"api_data":{
          "api_deck_port":[
            {"api_id":1,"api_name":"第1艦隊","api_mission":[0,0,0,0],"api_ship":[21,22,23,-1,-1,-1]},
            {"api_id":2,"api_name":"第2艦隊","api_mission":[0,0,0,0],"api_ship":[-1,-1,-1,-1,-1,-1]}],
          "api_ndock":[],
          "api_ship":[
            {"api_id":21,"api_ship_id":83,"api_lv":50,"api_nowhp":69,"api_maxhp":69,"api_cond":49,"api_fuel":75,"api_bull":75,
             "api_slot":[601,602,-1,-1,-1],"api_slotnum":4,"api_slot_ex":0,"api_onslot":[18,27,0,0,0],"api_karyoku":[53,89],"api_raisou":[0,0],
             "api_taiku":[40,69],"api_soukou":[40,59],"api_kaihi":[30,59],"api_taisen":[0,0],"api_sakuteki":[60,89],"api_lucky":[20,79],"api_soku":5,"api_leng":1},
            {"api_id":22,"api_ship_id":9,"api_lv":30,"api_nowhp":15,"api_maxhp":15,"api_cond":49,"api_fuel":15,"api_bull":20,
             "api_slot":[603,604,605,606,-1],"api_slotnum":4,"api_slot_ex":0,"api_onslot":[0,0,0,0,0],"api_karyoku":[20,49],"api_raisou":[40,79],
             "api_taiku":[15,49],"api_soukou":[10,49],"api_kaihi":[50,89],"api_taisen":[100,89],"api_sakuteki":[15,39],"api_lucky":[10,49],"api_soku":10,"api_leng":1},
            {"api_id":23,"api_ship_id":54,"api_lv":64,"api_nowhp":27,"api_maxhp":27,"api_cond":49,"api_fuel":25,"api_bull":25,
             "api_slot":[607,-1,-1,-1,-1],"api_slotnum":3,"api_slot_ex":0,"api_onslot":[1,0,0,0,0],"api_karyoku":[30,69],"api_raisou":[24,79],
             "api_taiku":[13,59],"api_soukou":[20,49],"api_kaihi":[40,79],"api_taisen":[20,59],"api_sakuteki":[23,49],"api_lucky":[12,49],"api_soku":10,"api_leng":2}],
          "api_basic":{"api_nickname":"提督","api_level":100,"api_rank":5,"api_max_chara":300,"api_max_slotitem":1500},
          "api_combined_flag":0}}
        """;

    [Fact]
    public void TheHarborSnapshotCarriesTheFleetFiguresOfItsShipsAndEquipment()
    {
        using var pipeline = new SafeGamePipeline();
        pipeline.ProcessObservedResponse(Host + "api_start2/getData", Masters, At, null);
        pipeline.ProcessObservedResponse(Host + "api_get_member/require_info", Equipment, At, null);
        // Masters and equipment go in first so the port's ships and slots resolve.
        var snapshot = pipeline.Process(pipeline.ProcessObservedResponse(Host + "api_port/port", Port, At, null).HarborUpdate!)!;

        var fleet = snapshot.GetFleet(1)!;
        // The fleet speed is the lowest of the ships' api_soku values (5, 10, 10).
        Assert.Equal(5, fleet.Speed);
        // Fighter: 5 × √18 = 21.21, + √(25/10) + 2 = 24.79 and + √(39/10) + 2 = 25.19; bomber: no
        // anti-air, + √(100/10) = 3.16 and + √(120/10) = 3.46.
        Assert.Equal((21, 27, 28), (fleet.AirPowerBasic, fleet.AirPower, fleet.AirPowerMax));

        // Bare line of sight √59 + √10 + √20; equipment 0.8 × 1 + 0.6 × (5 + 1.25 × √4) + 1.2 × 3 = 8.9;
        // HQ level 100 costs 40; three empty ship slots give 6.
        var search = fleet.SearchScore!;
        // Each bare value is the ship's current api_sakuteki less its equipment's: 60 - 1, 15 - 5
        // and 23 - 3.
        double shipLoS = Math.Sqrt(59) + Math.Sqrt(10) + Math.Sqrt(20);
        Assert.Equal(shipLoS, search.ShipLoS, 6);
        Assert.Equal(8.9, search.EquipmentLoS, 6);
        Assert.Equal((40d, 6d), (search.AdmiralPenalty, search.EmptySlotBonus));
        // Branch weight n is equipment × n + ship - 40 + 6, written here as - 34 for n = 1.
        Assert.Equal(8.9 + shipLoS - 34, search.BranchWeight1, 6);
        // Only the equipment term scales with the branch weight.
        Assert.Equal(8.9 * 4 + shipLoS - 34, search.BranchWeight4, 6);

        // Destroyer 5 + drum 5 + landing craft 8, light cruiser 2, carrier 0.
        Assert.Equal(20, fleet.TransportPoint);
        // The estimate's second figure, 14, is 70% of 20.
        Assert.Equal(new TransportPointEstimate(20, 14), TransportPointEstimator.Estimate([fleet]));
        Assert.True(TransportPointEstimator.HasTransportEquipment([fleet]));
        // Total HP is the sum of the three current HPs, 111.
        Assert.Equal(69 + 15 + 27, fleet.CombatStats!.Hp);

        var fubuki = fleet.Ships[1];
        Assert.True(fubuki.CombatReadiness!.OpeningAsw);
        // 赤城, at anti-submarine 0, is the negative case.
        Assert.False(fleet.Ships[0].CombatReadiness!.OpeningAsw);
        // √64 × 3 = 24, × 4 = 96 %.
        var sendai = fleet.Ships[2].CombatReadiness!;
        // The probability is given in percent, and NightScoutCount counts the single night scout
        // in 川内's slots.
        Assert.Equal((96d, 1), (sendai.NightContactProbability, sendai.NightScoutCount));
        // A ship without a night scout gets null, not 0.
        Assert.Null(fleet.Ships[0].CombatReadiness!.NightContactProbability);

        // The empty second fleet gets no search score or transport point at all.
        Assert.Null(snapshot.GetFleet(2)!.SearchScore);
        Assert.Null(snapshot.GetFleet(2)!.TransportPoint);
    }
}
