using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Tests.Core;

namespace KantaiCommsRoom.Tests.Battle;

/// <summary>
/// Battle responses for fleet 1 of SafeGamePipelineTests.Port (睦月 and 長良) against two 駆逐イ級.
/// </summary>
internal static class BattleFixtures
{
    /// <summary>
    /// Same host and time as SafeGamePipelineTests, so routes and timestamps line up with its
    /// fixtures.
    /// </summary>
    internal const string Host = SafeGamePipelineTests.Host;
    internal static readonly DateTimeOffset At = SafeGamePipelineTests.At;

    // Shelling: 睦月 hits enemy 1 for 9 (critical); enemy 1 misses 長良; 長良 double-attacks enemy 2
    // for 5 and 4. Closing torpedo: 睦月 hits enemy 1 for 11; enemy 1 hits 長良 for 13.
    internal const string DayBattle = """
        svdata={"api_result":1,"api_data":{
          "api_deck_id":1,"api_formation":[1,1,1],"api_search":[1,1],
          "api_f_nowhps":[16,26],"api_f_maxhps":[16,26],
          "api_ship_ke":[1501,1501],"api_e_nowhps":[20,8],"api_e_maxhps":[20,8],
          "api_midnight_flag":1,
          "api_hourai_flag":[1,0,0,1],
          "api_hougeki1":{"api_at_eflag":[0,1,0],"api_at_list":[0,0,1],"api_at_type":[0,0,2],
            "api_df_list":[[0],[1],[1,1]],"api_si_list":[[2],[-1],[2,2]],"api_cl_list":[[2],[0],[1,1]],"api_damage":[[9],[0],[5,4]]},
          "api_raigeki":{"api_frai":[0,-1],"api_fcl":[1,0],"api_fydam":[11,0],"api_fdam":[0,13],
            "api_erai":[1,-1],"api_ecl":[1,0],"api_eydam":[13,0],"api_edam":[11,0]}}}
        """;

    // 長良 (13/26 after the day battle) hits enemy 1 with a cut-in at night.
    internal const string NightBattle = """
        svdata={"api_result":1,"api_data":{
          "api_deck_id":1,"api_formation":[1,1,1],
          "api_f_nowhps":[16,13],"api_f_maxhps":[16,26],
          "api_ship_ke":[1501,1501],"api_e_nowhps":[9,0],"api_e_maxhps":[20,8],
          "api_hougeki":{"api_at_eflag":[0],"api_at_list":[1],"api_sp_list":[3],"api_df_list":[[0]],
            "api_si_list":[[2]],"api_cl_list":[[2]],"api_damage":[[30]]}}}
        """;

    /// <summary>
    /// The caller owns the returned pipeline and must dispose it; the tests hold it with using.
    /// </summary>
    internal static SafeGamePipeline PipelineWithFleet()
    {
        var pipeline = new SafeGamePipeline();
        // Masters go in first, then the port, so the pipeline has fleet 1's ships before any
        // battle response arrives.
        pipeline.ProcessObservedResponse(Host + "api_start2/getData", SafeGamePipelineTests.Masters, At, null);
        pipeline.ProcessObservedResponse(Host + "api_port/port", SafeGamePipelineTests.Port(), At, null);
        return pipeline;
    }
}
