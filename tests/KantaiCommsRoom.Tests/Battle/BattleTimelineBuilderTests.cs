/*
 * Checks the release offsets the timeline builder gives each item of a parsed day segment, and the
 * intro time that sets day and night segments apart. Offsets must not decrease along the timeline,
 * and a shelling sub-hit must carry a timing rule id ending in ":sub-hit". The intro lengths from
 * BattleAnimationDurations.Current must account for the whole gap between the day and night first
 * offsets.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Timeline;
using static KantaiCommsRoom.Tests.Battle.BattleFixtures;

namespace KantaiCommsRoom.Tests.Battle;

public sealed class BattleTimelineBuilderTests
{
    [Fact]
    public void OffsetsNeverGoBackAndSubHitsFollowTheirAttack()
    {
        using var pipeline = PipelineWithFleet();
        var segment = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];

        var offsets = segment.Timeline.Select(item => item.ReleaseOffset).ToArray();

        // Comparing against a sorted copy checks the order without checking each gap, so equal
        // neighbouring offsets still pass.
        Assert.Equal(offsets.Order(), offsets);
        Assert.True(offsets[^1] > offsets[0]);
        var subHit = segment.Timeline.Single(item => item.Event.Tags.GetValueOrDefault("subHitIndex") == "1" && item.Phase == BattlePhase.Shelling);
        Assert.EndsWith(":sub-hit", subHit.TimingRuleId);
    }

    [Fact]
    public void NightSegmentTakesTheNightIntro()
    {
        using var pipeline = PipelineWithFleet();
        var day = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];
        var night = pipeline.ProcessObservedResponse(Host + "api_req_battle_midnight/battle", NightBattle, At, null).BattleSegments[0];
        var contract = BattleAnimationDurations.Current;

        // Subtracting each segment's own intro leaves equal remainders, so the two first offsets
        // differ only by the difference between the night and day intros.
        Assert.Equal(
            day.Timeline[0].ReleaseOffset.TotalMilliseconds - contract.SegmentIntroMilliseconds(false),
            night.Timeline[0].ReleaseOffset.TotalMilliseconds - contract.SegmentIntroMilliseconds(true));
    }
}
