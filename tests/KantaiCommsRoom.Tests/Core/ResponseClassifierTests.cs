using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Tests.Core;

public sealed class ResponseClassifierTests
{
    private const string ApiBase = "https://w01a.kancolle-server.com/kcsapi/";

    [Theory]
    [InlineData("api_port/port", KancolleResponseKind.Port)]
    [InlineData("api_req_map/start", KancolleResponseKind.SortieStart)]
    [InlineData("api_req_map/next", KancolleResponseKind.MapNext)]
    [InlineData("api_req_sortie/battle", KancolleResponseKind.BattleApi)]
    [InlineData("api_req_battle_midnight/sp_midnight", KancolleResponseKind.Battle)]
    [InlineData("api_req_battle_midnight/battle", KancolleResponseKind.NightBattle)]
    [InlineData("api_req_combined_battle/ec_midnight_battle", KancolleResponseKind.NightBattle)]
    [InlineData("api_req_sortie/ld_airbattle", KancolleResponseKind.LdaStart)]
    [InlineData("api_req_sortie/battleresult", KancolleResponseKind.BattleResultApi)]
    [InlineData("api_req_combined_battle/battleresult", KancolleResponseKind.BattleStageFinished)]
    [InlineData("api_req_practice/battle", KancolleResponseKind.PracticeBattle)]
    [InlineData("api_req_practice/midnight_battle", KancolleResponseKind.PracticeMidnightApi)]
    [InlineData("api_req_practice/battle_result", KancolleResponseKind.PracticeBattleResult)]
    [InlineData("api_req_mission/start", KancolleResponseKind.ExpeditionStart)]
    [InlineData("api_get_member/mission", KancolleResponseKind.ExpeditionStart)]
    [InlineData("api_req_mission/return_instruction", KancolleResponseKind.MissionCanceled)]
    [InlineData("api_get_member/ship_deck", KancolleResponseKind.ShipApi)]
    [InlineData("api_req_mission/result", KancolleResponseKind.Unknown)]
    [InlineData("api_req_future/unheard_of", KancolleResponseKind.Unknown)]
    public void GameRoutesAreClassifiedAndTheirBodiesFetched(string route, KancolleResponseKind kind)
    {
        var classification = new ResponseClassifier().Classify(ApiBase + route + "?api_token=abc");

        Assert.Equal(kind, classification.Kind);
        Assert.Equal(route, classification.RouteName);
        Assert.True(classification.ShouldFetchBody);
        Assert.Equal(route == "api_port/port", classification.IsActualPort);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not a url")]
    [InlineData("https://w01a.kancolle-server.com/kcs2/img/common/common_main.png")]
    [InlineData("https://example.com/index.html?route=/kcsapi/api_port/port")]
    [InlineData("file:///kcsapi/api_port/port")]
    public void OtherUrlsAreUnknownAndNotFetched(string? url)
    {
        var classification = new ResponseClassifier().Classify(url);

        Assert.Equal(new ResponseClassification(KancolleResponseKind.Unknown, string.Empty, false, false), classification);
    }
}
