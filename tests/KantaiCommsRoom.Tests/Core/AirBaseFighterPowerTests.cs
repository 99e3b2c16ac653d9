/*
 * Sends masters, equipment, a port and base_air_corps through one SafeGamePipeline, then reads
 * each squadron's fighter power from the last processed snapshot. The masters and equipment must
 * come first, because the squadrons name equipment instances 601 and 602, whose master ids 175 and
 * 168 have to be known. Port and Host come from SafeGamePipelineTests.
 */
using KantaiCommsRoom.Core.Pipeline;
using static KantaiCommsRoom.Tests.Core.SafeGamePipelineTests;

namespace KantaiCommsRoom.Tests.Core;

/// <summary>
/// The fighter power the harbor state gives each land-based squadron, from the equipment master,
/// the squadron's count and its proficiency.
/// </summary>
public sealed class AirBaseFighterPowerTests
{
    /// <summary>
    /// 雷電 has anti-air 10, api_houk 2 and api_houm 5, and the comments below trace api_houk as the
    /// interception term and api_houm as the anti-bomber term; 九六式陸攻 has anti-air 1 and neither.
    /// </summary>
    private const string AirMasters = """
        svdata={"api_result":1,"api_data":{
          "api_mst_slotitem":[
            {"api_id":175,"api_name":"雷電","api_type":[22,39,48,44,0],"api_tyku":10,"api_houk":2,"api_houm":5,"api_distance":2},
            {"api_id":168,"api_name":"九六式陸攻","api_type":[21,37,47,37,0],"api_tyku":1,"api_houk":0,"api_houm":0,"api_distance":8}]}}
        """;

    /// <summary>
    /// Instance 601 is 雷電 at proficiency 7, and 602 is 九六式陸攻 at proficiency 0.
    /// </summary>
    private const string AirSlotItems = """
        svdata={"api_result":1,"api_data":{"api_slot_item":[
          {"api_id":601,"api_slotitem_id":175,"api_level":0,"api_alv":7,"api_locked":1},
          {"api_id":602,"api_slotitem_id":168,"api_level":0,"api_alv":0,"api_locked":1}],"api_kdock":[],"api_useitem":[]}}
        """;

    /// <summary>
    /// Squadrons 1 and 2 are in state 1, while squadron 3 is in state 2 and holds the same 雷電
    /// instance, 601, as squadron 1.
    /// </summary>
    private const string AirCorps = """
        svdata={"api_result":1,"api_data":[{"api_area_id":6,"api_rid":1,"api_name":"第1基地航空隊","api_action_kind":2,
          "api_distance":{"api_base":2,"api_bonus":0},"api_plane_info":[
            {"api_squadron_id":1,"api_state":1,"api_slotid":601,"api_count":18,"api_max_count":18,"api_cond":1},
            {"api_squadron_id":2,"api_state":1,"api_slotid":602,"api_count":18,"api_max_count":18,"api_cond":1},
            {"api_squadron_id":3,"api_state":2,"api_slotid":601,"api_count":18,"api_max_count":18,"api_cond":1}]}]}
        """;

    [Fact]
    public void InterceptorCountsInterceptionAndAntiBomberOnlyOnAirDefenseAndRedeployingSquadronsCountNothing()
    {
        using var pipeline = new SafeGamePipeline();
        pipeline.ProcessObservedResponse(Host + "api_start2/getData", AirMasters, At, null);
        pipeline.ProcessObservedResponse(Host + "api_get_member/require_info", AirSlotItems, At, null);
        // Each HarborUpdate is passed back to Process, and only the snapshot from the air-base
        // update is inspected.
        pipeline.Process(pipeline.ProcessObservedResponse(Host + "api_port/port", Port(), At, null).HarborUpdate!);
        var snapshot = pipeline.Process(pipeline.ProcessObservedResponse(Host + "api_get_member/base_air_corps", AirCorps, At, null).HarborUpdate!)!;

        var squadrons = Assert.Single(snapshot.AirBases).Squadrons;
        // 雷電 ×18 at >>: sortie (10 + 1.5 × 2) × √18 = 55.2, air defense (10 + 2 + 2 × 5) × √18 = 93.3,
        // plus √(100..120 / 10) + 22 for the proficiency.
        Assert.Equal((80, 80, 118, 118), (squadrons[0].FighterPower, squadrons[0].FighterPowerMin, squadrons[0].DefenseFighterPower, squadrons[0].DefenseFighterPowerMin));
        // 九六式陸攻 ×18 at proficiency 0: 1 × √18 = 4.2, plus up to √(9 / 10) for the internal value.
        Assert.Equal((5, 4, 5), (squadrons[1].FighterPower, squadrons[1].FighterPowerMin, squadrons[1].DefenseFighterPower));
        // The state-2 squadron scores zero on both, though it carries the same 雷電 as squadron 1.
        Assert.Equal((0, 0), (squadrons[2].FighterPower, squadrons[2].DefenseFighterPower));
    }
}
