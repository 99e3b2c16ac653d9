using System.Runtime.CompilerServices;
using KantaiCommsRoom.Core.Battle.Events;

namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Releases timeline items at origin + ReleaseOffset, in offset then Seq order. Without an origin
/// the clock starts when the release starts. Items already due are released at once.
/// </summary>
public sealed class BattleTimelineScheduler
{
    private readonly TimeProvider timeProvider;

    public BattleTimelineScheduler(TimeProvider? timeProvider = null)
    {
        this.timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async IAsyncEnumerable<BattleTimelineItem> ReleaseAsync(
        IReadOnlyList<BattleTimelineItem> items,
        BattleTimelineReleaseOrigin? origin,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Without an origin, offsets count from this call, not from the response.
        var originTimestamp = origin?.Timestamp ?? timeProvider.GetTimestamp();
        // Items need not arrive sorted; equal offsets keep Seq order.
        foreach (var item in items.OrderBy(static item => item.ReleaseOffset).ThenBy(static item => item.Seq))
        {
            // Elapsed time is measured again for each item, so time the consumer spends between
            // items is absorbed, and late items go out without waiting.
            var wait = item.ReleaseOffset - timeProvider.GetElapsedTime(originTimestamp);
            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait, timeProvider, cancellationToken).ConfigureAwait(false);
            }

            // Checked even without a delay, so no due item is yielded after cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            yield return item;
        }
    }
}
