/*
 * Checks that RequestBodySanitizer turns a form-encoded request body into a request tagged with
 * the classification's route, kind and observation time. It drops api_token and api_verno and
 * URL-decodes the remaining keys and values. A blank body or an empty route gives false and a null
 * request.
 */
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Security.Sanitizer;

namespace KantaiCommsRoom.Tests.Core;

public sealed class RequestBodySanitizerTests
{
    /// <summary>
    /// Shared by both tests; the second one replaces only RouteName with a with-expression.
    /// </summary>
    private static readonly ResponseClassification MapStart =
        new(KancolleResponseKind.SortieStart, "api_req_map/start", false, true);

    [Fact]
    public void TokenAndVersionAreDroppedAndTheOtherFieldsDecoded()
    {
        var observedAt = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.FromHours(9));

        Assert.True(new RequestBodySanitizer().TrySanitize(
            MapStart,
            "api%5Ftoken=abc123&api%5Fverno=1&api%5Fdeck%5Fid=2&api%5Fmapinfo%5Fno=3&api_name=%E5%A4%A7%E5%92%8C+%E6%94%B9",
            observedAt,
            out var request));

        Assert.NotNull(request);
        Assert.Equal(("api_req_map/start", KancolleResponseKind.SortieStart, observedAt), (request.RouteName, request.Kind, request.ObservedAt));
        // The keys come back with %5F decoded to underscores, and Order() keeps the check
        // independent of dictionary order.
        Assert.Equal(["api_deck_id", "api_mapinfo_no", "api_name"], request.Fields.Keys.Order());
        // The '+' in the encoded value decodes to the space between the two words.
        Assert.Equal("大和 改", request.Fields["api_name"]);
        Assert.DoesNotContain("abc123", request.Fields.Values);
        Assert.True(request.TryGetInt("api_deck_id", out var deckId));
        Assert.Equal(2, deckId);
        // TryGetInt fails both for a value that is not a number and for a key that was dropped.
        Assert.False(request.TryGetInt("api_name", out _));
        Assert.False(request.TryGetInt("api_token", out _));
    }

    [Theory]
    [InlineData("api_req_map/start", "")]
    [InlineData("api_req_map/start", "  ")]
    [InlineData("", "api%5Fdeck%5Fid=2")]
    public void EmptyBodiesAndNonGameRequestsGiveNoRequest(string route, string body)
    {
        var classification = MapStart with { RouteName = route };

        Assert.False(new RequestBodySanitizer().TrySanitize(classification, body, DateTimeOffset.Now, out var request));
        Assert.Null(request);
    }
}
