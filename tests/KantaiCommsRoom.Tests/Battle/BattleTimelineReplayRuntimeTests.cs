/*
 * Runs BattleTimelineReplayRuntime over a parsed day segment with one synthetic V8 coverage poll
 * and checks the reveal decisions it returns. The poll's time value sets how far the timers get.
 * When the poll falls past the last offset, each item is released by Timer at its own offset. When
 * it falls at an earlier cut, the remaining items come out as BattleEnd. In both tests each
 * timeline item gets one decision, in Seq order.
 */
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Windows;
using KantaiCommsRoom.Windows.Browser;
using static KantaiCommsRoom.Tests.Battle.BattleFixtures;

namespace KantaiCommsRoom.Tests.Battle;

public sealed class BattleTimelineReplayRuntimeTests
{
    [Fact]
    public async Task ReplayReleasesEveryItemOnceInOrderByItsOffsetAndCompletes()
    {
        using var pipeline = PipelineWithFleet();
        var segment = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];
        // Cast to long because the poll takes whole milliseconds.
        var lastOffset = (long)segment.Timeline[^1].ReleaseOffset.TotalMilliseconds;
        // One empty poll past the last offset: the timers alone release everything.
        var poll = new V8ExecutionCoverageCapturedEventArgs(
            1, "page", "main", "api_req_sortie/battle", "Battle", At, 0, At, 0, lastOffset + 500, "timer",
            [], [], [], "block", 100);

        var decisions = await BattleTimelineReplayRuntime.ReplayAsync(segment, [poll]);

        Assert.Equal(segment.Timeline.Select(item => item.Seq), decisions.Select(decision => decision.Item.Seq));
        Assert.All(decisions, decision => Assert.Equal(BattleRevealReason.Timer, decision.Reason));
        // At is the item's own ReleaseOffset, not the time of the poll.
        Assert.All(decisions, decision => Assert.Equal(decision.Item.ReleaseOffset, decision.At));
    }

    [Fact]
    public async Task ItemsStillHeldWhenTheBattleEndsAreReleasedAsBattleEnd()
    {
        using var pipeline = PipelineWithFleet();
        var segment = pipeline.ProcessObservedResponse(Host + "api_req_sortie/battle", DayBattle, At, null).BattleSegments[0];
        // The third item's offset. Items at or before it are released by timer, and later items
        // are still held when the replay ends, even if they share an offset with index 2.
        var cut = segment.Timeline[2].ReleaseOffset;
        var poll = new V8ExecutionCoverageCapturedEventArgs(
            1, "page", "main", "api_req_sortie/battle", "Battle", At, 0, At, 0, (long)cut.TotalMilliseconds, "timer",
            [], [], [], "block", 100);

        var decisions = await BattleTimelineReplayRuntime.ReplayAsync(segment, [poll]);

        Assert.Equal(segment.Timeline.Select(item => item.Seq), decisions.Select(decision => decision.Item.Seq));
        Assert.Equal(
            segment.Timeline.Select(item => item.ReleaseOffset <= cut ? BattleRevealReason.Timer : BattleRevealReason.BattleEnd),
            decisions.Select(decision => decision.Reason));
    }
}
