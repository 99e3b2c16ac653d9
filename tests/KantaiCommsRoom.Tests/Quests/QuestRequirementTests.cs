using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.QuestTracking;
using static KantaiCommsRoom.Tests.Core.SafeGamePipelineTests;

namespace KantaiCommsRoom.Tests.Quests;

/// <summary>
/// The fleet and holding conditions the quest list shows, answered from the harbor state.
/// </summary>
public sealed class QuestRequirementTests
{
    [Fact]
    public void FleetAndHoldConditionsAreCheckedAgainstTheHarbor()
    {
        using var pipeline = new SafeGamePipeline();
        pipeline.ProcessObservedResponse(Host + "api_start2/getData", Masters, At, null);
        pipeline.ProcessObservedResponse(Host + "api_get_member/require_info", SlotItems, At, null);
        var harbor = pipeline.Process(pipeline.ProcessObservedResponse(Host + "api_port/port", Port(), At, null).HarborUpdate!)!;

        var fleetLines = pipeline.DescribeFleetRequirements(
            [
                new QuestFleetRequirement("旗艦軽巡", ShipTypeIds: [3], FlagshipOnly: true),
                new QuestFleetRequirement("駆逐艦", ShipTypeIds: [2], MinCount: 2),
                new QuestFleetRequirement("長良", ShipNames: ["長良"]),
            ],
            harbor.GetFleet(1));
        var holdLines = pipeline.EvaluateHoldGate(new QuestHoldGate(
            [
                new QuestHoldRequirement(QuestRewardIconKind.Equipment, 2, "12.7cm連装砲", 2),
                new QuestHoldRequirement(QuestRewardIconKind.Item, 10, "家具箱（小）", 4),
                new QuestHoldRequirement(QuestRewardIconKind.Item, 3, "開発資材", 7),
            ])).Lines;

        Assert.Equal(new[] { ("旗艦軽巡 0/1", false), ("駆逐艦 1/2", false), ("長良 1/1", true) }, fleetLines.Select(line => (line.Text, line.Satisfied)));
        Assert.Equal(new[] { ("12.7cm連装砲 2/2", true), ("家具箱（小） 3/4", false), ("開発資材 7/7", true) }, holdLines.Select(line => (line.Text, line.Satisfied)));
    }
}
