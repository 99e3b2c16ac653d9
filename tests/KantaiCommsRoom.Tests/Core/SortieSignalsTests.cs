/*
 * Checks signals read during a sortie. SafeGamePipeline takes the map-gimmick flag from api_m1 on
 * node and battle-result responses and builds the enemy preview list. DestructionBattleParser
 * reads air raids on the bases.
 */
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Pipeline;

namespace KantaiCommsRoom.Tests.Core;

public sealed class SortieSignalsTests
{
    private const string Host = "https://game.example/kcsapi/";
    private static readonly DateTimeOffset At = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    /// <summary>
    /// An api_m1 of 1 sets MapGimmickCleared on either route, while a missing or zero api_m1 leaves
    /// it false. PortGimmickCleared stays false in every case.
    /// </summary>
    [Theory]
    [InlineData("api_req_map/next", """{"api_no":3,"api_m1":1}""", true)]
    [InlineData("api_req_map/next", """{"api_no":3}""", false)]
    [InlineData("api_req_sortie/battleresult", """{"api_win_rank":"S","api_m1":1}""", true)]
    [InlineData("api_req_sortie/battleresult", """{"api_win_rank":"S","api_m1":0}""", false)]
    public void MapGimmickFlagComesFromTheNodeOrTheBattleResult(string route, string data, bool expected)
    {
        using var pipeline = new SafeGamePipeline();

        // In this $$ raw string, {{data}} interpolates while single braces stay literal JSON.
        var result = pipeline.ProcessObservedResponse(Host + route, $$"""svdata={"api_result":1,"api_data":{{data}}}""", At, null);

        Assert.Equal(expected, result.MapGimmickCleared);
        Assert.False(result.PortGimmickCleared);
    }

    [Fact]
    public void EnemyDeckPreviewListsTheMainThenEscortEnemiesWithoutEmptySlots()
    {
        using var pipeline = new SafeGamePipeline();

        var preview = pipeline.BuildEnemyDeckPreview(
            """svdata={"api_result":1,"api_data":{"api_ship_ke":[1501,1502,-1],"api_ship_ke_combined":[1575,-1]}}""");

        // The -1 slots are dropped, and the main fleet ids come before the combined escort ids.
        Assert.Equal(new[] { 1501, 1502, 1575 }, preview.ShipIds);
        // Missing enemy arrays give an empty list rather than an error.
        Assert.Empty(pipeline.BuildEnemyDeckPreview("""svdata={"api_result":1,"api_data":{}}""").ShipIds);
    }

    [Fact]
    public void AirRaidOnTheBasesIsReadFromTheNodeResponse()
    {
        Assert.True(DestructionBattleParser.TryParse(
            """svdata={"api_result":1,"api_data":{"api_no":2,"api_destruction_battle":{"api_lost_kind":3,"api_f_nowhps":[180,200],"api_f_maxhps":[200,200]}}}""",
            out var raid));
        // LostKind comes from api_lost_kind, and BaseHps keeps api_f_nowhps in order.
        Assert.Equal(3, raid.LostKind);
        Assert.Equal(new[] { 180, 200 }, raid.BaseHps);
        // Without api_destruction_battle the parser returns false.
        Assert.False(DestructionBattleParser.TryParse("""svdata={"api_result":1,"api_data":{"api_no":2}}""", out _));
    }
}
