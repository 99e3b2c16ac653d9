/*
 * Parses a map info JSON with MapRouteDocument.ParseInfo, round-trips it through ToJson and
 * FromJson, and checks that both copies hold the same background frames, spots, start points and
 * marker offsets. Spot 0, the only spot without a line, is the only start point. Spot 3 has no x
 * and is left out of Spots. The offsets key "x" is not a number and is skipped.
 */
using System.Text;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class MapRouteDocumentTests
{
    [Fact]
    public void TheInfoJsonGivesSpotsStartPointsOffsetsAndBackgroundAndSurvivesTheRouteCache()
    {
        var info = Encoding.UTF8.GetBytes("""
            {"bg":["map1-1_bg",{"img":"map1-1_sea"}],
             "spots":[
               {"no":0,"x":100,"y":300},
               {"no":1,"x":250,"y":280,"line":{"x":120,"y":290,"img":"route_1"}},
               {"no":2,"x":400,"y":200,"line":{"x":260,"y":250},"offsets":{"4":{"x":-3,"y":5},"x":{"x":1,"y":1}}},
               {"no":3,"y":10}]}
            """);

        var route = MapRouteDocument.ParseInfo(info)!;
        var cached = MapRouteDocument.FromJson(route.ToJson())!;

        foreach (var document in new[] { route, cached })
        {
            Assert.Equal(["map1-1_bg", "map1-1_sea"], document.BackgroundFrames);
            Assert.Equal([0, 1, 2], document.Spots.Keys.Order());
            Assert.Equal(new MapRoutePoint(400, 200), document.Spots[2]);
            Assert.Equal([new MapRoutePoint(100, 300)], document.StartPoints);
            Assert.Equal([2], document.MarkerOffsets.Keys);
            var offset = Assert.Single(document.MarkerOffsets[2]);
            Assert.Equal((4, new MapRoutePoint(-3, 5)), (offset.Key, offset.Value));
        }
    }

    [Fact]
    public void InfoWithoutSpotsGivesNoRoute()
    {
        // An empty spots array makes ParseInfo return null, even when a background is present.
        Assert.Null(MapRouteDocument.ParseInfo(Encoding.UTF8.GetBytes("""{"bg":["a"],"spots":[]}""")));
    }
}
