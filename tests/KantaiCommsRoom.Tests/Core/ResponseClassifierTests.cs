/*
 * Checks that ResponseClassifier recognises URLs under the kcsapi base, reports the path after it
 * as RouteName and asks for the body to be fetched. Any other URL gets the same empty, unfetched
 * Unknown classification.
 */
using KantaiCommsRoom.Core.Browser;

namespace KantaiCommsRoom.Tests.Core;

public sealed class ResponseClassifierTests
{
    private const string ApiBase = "https://w01a.kancolle-server.com/kcsapi/";

    [Theory]
    [InlineData("api_port/port", KancolleResponseKind.Port)]
    [InlineData("api_req_sortie/battle", KancolleResponseKind.Battle)]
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
    [InlineData("not a url")]
    [InlineData("https://w01a.kancolle-server.com/kcs2/img/common/common_main.png")]
    [InlineData("file:///kcsapi/api_port/port")]
    public void OtherUrlsAreUnknownAndNotFetched(string? url)
    {
        var classification = new ResponseClassifier().Classify(url);

        Assert.Equal(new ResponseClassification(KancolleResponseKind.Unknown, string.Empty, false, false), classification);
    }
}
