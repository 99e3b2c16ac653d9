using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.QuestTracking;

namespace KantaiCommsRoom.Tests.Core;

public sealed class QuestFleetRequirementTests
{
    [Fact]
    public void EachRequirementCountsTheShipsOfTheFleetThatFitIt()
    {
        using var pipeline = new SafeGamePipeline();
        pipeline.ProcessObservedResponse(SafeGamePipelineTests.Host + "api_start2/getData", SafeGamePipelineTests.Masters, SafeGamePipelineTests.At, null);
        var snapshot = pipeline.ProcessObservedResponse(SafeGamePipelineTests.Host + "api_port/port", SafeGamePipelineTests.Port(), SafeGamePipelineTests.At, null).HarborUpdate!.Snapshot;

        // Fleet 1 is 睦月 (destroyer, flagship) and 長良 (light cruiser).
        var lines = pipeline.DescribeFleetRequirements(
            [
                new QuestFleetRequirement("駆逐艦", ShipTypeIds: [2], MinCount: 2),
                new QuestFleetRequirement("駆逐艦・軽巡", ShipTypeIds: [2, 3], MinCount: 2),
                new QuestFleetRequirement("旗艦 睦月", ShipNames: ["睦月"], FlagshipOnly: true),
                new QuestFleetRequirement("旗艦 長良", ShipNames: ["長良"], FlagshipOnly: true),
            ],
            snapshot!.GetFleet(1));

        Assert.Equal(
            [("駆逐艦 1/2", false), ("駆逐艦・軽巡 2/2", true), ("旗艦 睦月 1/1", true), ("旗艦 長良 0/1", false)],
            lines.Select(line => (line.Text, line.Satisfied)));
    }
}
