using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;

namespace KantaiCommsRoom.Tests.Core;

public sealed class ShipFullArtPlacementTests
{
    // The face at (100, 50) 80x60; the port draws the normal art at (10, 20) and the damaged at (30, 5).
    private const string ShipGraph = """
        svdata={"api_result":1,"api_data":{"api_mst_shipgraph":[
          {"api_id":1,"api_filename":"abc","api_weda":[100,50],"api_wedb":[80,60],"api_boko_n":[10,20],"api_boko_d":[30,5]}]}}
        """;

    [Theory]
    // At half HP the damaged art shows; the face moves by normal minus damaged offset.
    [InlineData(8, 16, 0, false, 80, 65, 80, 60)]
    // Square around the face (80x80), then one pixel wider on every side.
    [InlineData(16, 16, 1, true, 99, 39, 82, 82)]
    public void TheFaceComesFromTheShipGraphMaster(int hp, int maxHp, int outward, bool square, int x, int y, int w, int h)
    {
        using var pipeline = new SafeGamePipeline();
        // The placement is read from the ship graph master, which only getData loads.
        pipeline.ProcessObservedResponse(SafeGamePipelineTests.Host + "api_start2/getData", ShipGraph, SafeGamePipelineTests.At, null);

        // First row: 100 + (10 − 30) = 80 and 50 + (20 − 5) = 65. Second row: the height grows
        // from 60 to 80 and y becomes 50 − 10 = 40; one pixel outward gives (99, 39, 82, 82).
        var placement = pipeline.ResolveShipFullArtPlacement(1, hp, maxHp, shipOutwardOffsetPx: outward, emulate2dShipIllustrationScale: square);

        Assert.Equal(new ShipFullArtPlacement(x, y, w, h), placement);
        // Ship id 2 is absent from the master, so there is no placement.
        Assert.Null(pipeline.ResolveShipFullArtPlacement(2, 1, 1));
    }
}
