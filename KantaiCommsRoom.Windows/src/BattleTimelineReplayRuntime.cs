/*
 * Replays recorded V8 coverage polls, and optionally recorded Pixi damage-number probe results,
 * through a live battle timeline release session on a virtual clock, then returns every reveal
 * decision the session produced. ReplayAsync feeds inputs in time order, moving the
 * ReplayTimeProvider clock forward before each one and firing any timers that come due along the
 * way. The session's work is started by the inline scheduler and resumed by those virtual timers,
 * so the advance and drain helpers stand in for wall-clock waiting. After the inputs run out,
 * remaining work is released and every pending timer is run before the decisions are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows
{
    public static class BattleTimelineReplayRuntime
    {
        /// <summary>
        /// Two input modes exist: when at least one probe record has a non-blank ResultJson,
        /// coverage and probes are merged on absolute replay offsets; otherwise coverage polls are
        /// replayed alone, spaced by the gap between consecutive polls.
        /// </summary>
        public static async Task<IReadOnlyList<BattleRevealDecision>> ReplayAsync(
            BattleSegment segment,
            IEnumerable<V8ExecutionCoverageCapturedEventArgs> coveragePolls,
            string? flowLogPath = null,
            bool battleTimelinePinDrivenShelling = false,
            CancellationToken cancellationToken = default,
            IEnumerable<ReplayPixiProbeRecord>? pixiProbeRecords = null)
        {
            // The virtual clock starts at 0 ms and moves only when the helpers below call
            // AdvanceTo, so the session and the flow log see replay time rather than wall time.
            var timeProvider = new ReplayTimeProvider();
            // The writer exists only for a non-blank path, hence the null-conditional calls
            // further down; it is declared before the session, so await using disposes the session
            // first.
            await using var flowLogWriter = string.IsNullOrWhiteSpace(flowLogPath)
                ? null
                : new BattleTimelineFlowLogWriter(
                    flowLogPath,
                    timeProvider,
                    timeProvider.GetTimestamp(),
                    null);
            await using var session = new BattleTimelineLiveReleaseSession(
                segment,
                null,
                null,
                flowLogWriter,
                timeProvider,
                true,
                InlineBattleTimelineRuntimeScheduler.Instance,
                battleTimelinePinDrivenShelling,
                null,
                cancellationToken);
            // Probes with a blank ResultJson are dropped here; if none remain, the coverage-only
            // branch runs instead.
            var replayProbeRecords = pixiProbeRecords?
                .Where(static record => !string.IsNullOrWhiteSpace(record.ResultJson))
                .ToArray();
            if (replayProbeRecords is { Length: > 0 })
            {
                // Sort keys in order: absolute offset, then observed timestamp, then Priority
                // (coverage 0 before probe 1), then position within its own source. For example, a
                // coverage poll and a probe both at 500 ms with equal timestamps replay coverage
                // first.
                foreach (var item in coveragePolls
                             .Select(static (coverage, index) => ReplayInputEvent.FromCoverage(
                                 coverage,
                                 CoverageReplayOffsetMilliseconds(coverage),
                                 index))
                             .Concat(replayProbeRecords.Select(static (probe, index) => ReplayInputEvent.FromPixi(
                                 probe,
                                 index)))
                             .OrderBy(static item => item.ReplayOffsetMilliseconds)
                             .ThenBy(static item => item.ObservedTimestamp)
                             .ThenBy(static item => item.Priority)
                             .ThenBy(static item => item.SourceOrder)
                             .ToArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Offsets here are absolute from the start of capture, so the clock is moved
                    // to the offset rather than by a delta; it never moves backwards, so an
                    // earlier offset leaves it where it is.
                    await AdvanceRuntimeAsync(timeProvider, item.ReplayOffsetMilliseconds).ConfigureAwait(false);
                    if (item.Coverage is { } coverage)
                    {
                        // The coverage is restamped with the current virtual time so the session
                        // reads the same offset the clock reports.
                        var coverageOnReplayRuntime = RebaseCoverageOffset(
                            coverage,
                            timeProvider.CurrentTimestampMilliseconds);
                        flowLogWriter?.WriteCoveragePollIngress(
                            coverageOnReplayRuntime,
                            session.SnapshotCoverageIngress(),
                            routedToLiveSession: true,
                            reason: string.Empty);
                        session.ConsumeCoverage(coverageOnReplayRuntime);
                    }
                    else if (item.PixiProbe is { } probe)
                    {
                        // Only the partial-push flag, the JSON result and the observed time reach
                        // the event args; the other two arguments are passed as null.
                        var observation = PixiDamageNumberProbeObservation.From(new PixiProbeResultEventArgs(
                            probe.IsPartialPush ? "binding-push" : string.Empty,
                            probe.ResultJson,
                            null,
                            probe.ObservedAt,
                            null));
                        flowLogWriter?.WritePixiDamageNumberProbe(session.SnapshotCoverageIngress(), observation);
                        session.ConsumePixiDamageNumberProbe(observation);
                    }

                    // Work released by this input that is due at or before the current time runs
                    // before the next input is handled.
                    await DrainDueRuntimeAsync(timeProvider).ConfigureAwait(false);
                }
            }
            else
            {
                V8ExecutionCoverageCapturedEventArgs? previousCoverage = null;
                foreach (var coverage in coveragePolls)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Unlike the merged branch, time advances by the gap from the previous poll,
                    // so the first poll moves the clock from 0 by its own elapsed time.
                    await AdvanceRuntimeByAsync(
                        timeProvider,
                        PollAdvanceDeltaMilliseconds(previousCoverage, coverage)).ConfigureAwait(false);
                    var coverageOnReplayRuntime = RebaseCoverageOffset(
                        coverage,
                        timeProvider.CurrentTimestampMilliseconds);
                    var snapshot = session.SnapshotCoverageIngress();
                    // Polls without frame details are logged with a reason and not routed to the
                    // session, but still become the previous poll so the next gap is measured from
                    // them.
                    if (coverageOnReplayRuntime.MainScriptCoverageFrameDetails.Count == 0)
                    {
                        flowLogWriter?.WriteCoveragePollIngress(
                            coverageOnReplayRuntime,
                            snapshot,
                            routedToLiveSession: false,
                            reason: "no-coverage-frames");
                        previousCoverage = coverage;
                        continue;
                    }

                    flowLogWriter?.WriteCoveragePollIngress(
                        coverageOnReplayRuntime,
                        snapshot,
                        routedToLiveSession: true,
                        reason: string.Empty);
                    session.ConsumeCoverage(coverageOnReplayRuntime);
                    await DrainDueRuntimeAsync(timeProvider).ConfigureAwait(false);
                    previousCoverage = coverage;
                }
            }

            // First drain settles anything left at the last input time; ReleaseRemaining may then
            // schedule more work at the same time, which the second drain runs, and the final call
            // runs every later timer regardless of due time.
            await DrainDueRuntimeAsync(timeProvider).ConfigureAwait(false);
            session.ReleaseRemaining(timeProvider.GetTimestamp(), reachedBattleEnd: true);
            await DrainDueRuntimeAsync(timeProvider).ConfigureAwait(false);
            await DrainRemainingRuntimeAsync(timeProvider).ConfigureAwait(false);
            List<BattleRevealDecision> decisions = [];
            await foreach (var decision in session.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                decisions.Add(decision);
            }

            return decisions;
        }

        private static async Task AdvanceRuntimeByAsync(
            ReplayTimeProvider timeProvider,
            long deltaMilliseconds)
        {
            // Negative deltas are treated as zero, so this never asks for an earlier time.
            var targetTimestamp = timeProvider.CurrentTimestampMilliseconds
                                  + Math.Max(0, deltaMilliseconds);
            await AdvanceRuntimeAsync(timeProvider, targetTimestamp).ConfigureAwait(false);
        }

        /// <summary>
        /// Fires timers in waves, earliest first, until none is due at or before the target, then
        /// sets the clock to the target. The 100,000-wave cap turns a scheduler that keeps
        /// rescheduling inside the window into an exception instead of a hang.
        /// </summary>
        private static async Task AdvanceRuntimeAsync(ReplayTimeProvider timeProvider, long targetMilliseconds)
        {
            targetMilliseconds = Math.Max(0, targetMilliseconds);
            var iterations = 0;
            while (timeProvider.NextDueTimestampMilliseconds is { } nextDue
                   && nextDue <= targetMilliseconds)
            {
                if (++iterations > 100_000)
                {
                    throw new InvalidOperationException("Replay virtual scheduler did not quiesce before the next coverage poll.");
                }

                // A task may schedule an earlier continuation after its
                // timer fires. Re-read the queue between waves.
                timeProvider.AdvanceTo(nextDue);
                // Yielding lets continuations queued by the fired callbacks run before the queue
                // is read again.
                await Task.Yield();
                await DrainDueRuntimeAsync(timeProvider).ConfigureAwait(false);
            }

            timeProvider.AdvanceTo(targetMilliseconds);
            await Task.Yield();
        }

        /// <summary>
        /// Prefers real elapsed time between captures and falls back to recorded offsets. Example:
        /// previous offset 1200 ms, current 1500 ms, unusable timestamps gives 300 ms; an offset
        /// going down gives 0.
        /// </summary>
        private static long PollAdvanceDeltaMilliseconds(
            V8ExecutionCoverageCapturedEventArgs? previousCoverage,
            V8ExecutionCoverageCapturedEventArgs coverage)
        {
            if (previousCoverage is null)
            {
                return TryElapsedMilliseconds(coverage.StartedTimestamp, coverage.ObservedTimestamp)
                       ?? Math.Max(0, coverage.OffsetMilliseconds);
            }

            return TryElapsedMilliseconds(
                       previousCoverage.ObservedTimestamp,
                       coverage.ObservedTimestamp)
                   ?? Math.Max(
                       0,
                       coverage.OffsetMilliseconds - previousCoverage.OffsetMilliseconds);
        }

        /// <summary>
        /// Returns null when the start timestamp is missing (zero or negative) or the end is not
        /// strictly later, so equal timestamps also fall back to offsets. Conversion goes through
        /// the system TimeProvider, so both values are read as high-resolution system timestamps,
        /// rounded to whole milliseconds.
        /// </summary>
        private static long? TryElapsedMilliseconds(long startTimestamp, long endTimestamp)
        {
            if (startTimestamp <= 0 || endTimestamp <= startTimestamp)
            {
                return null;
            }

            return Math.Max(
                0,
                (long)Math.Round(System.TimeProvider.System
                    .GetElapsedTime(startTimestamp, endTimestamp)
                    .TotalMilliseconds));
        }

        /// <summary>
        /// Absolute replay position of a poll: elapsed time from capture start to observation, else
        /// its recorded offset clamped at zero.
        /// </summary>
        private static long CoverageReplayOffsetMilliseconds(
            V8ExecutionCoverageCapturedEventArgs coverage)
        {
            return TryElapsedMilliseconds(coverage.StartedTimestamp, coverage.ObservedTimestamp)
                ?? Math.Max(0, coverage.OffsetMilliseconds);
        }

        private static V8ExecutionCoverageCapturedEventArgs RebaseCoverageOffset(
            V8ExecutionCoverageCapturedEventArgs coverage,
            long offsetMilliseconds)
        {
            // Returning the same instance when the offset already matches avoids a copy; otherwise
            // only the offset differs in the new args.
            if (coverage.OffsetMilliseconds == offsetMilliseconds)
            {
                return coverage;
            }

            return new V8ExecutionCoverageCapturedEventArgs(
                coverage.ProfileId,
                coverage.TargetScope,
                coverage.TargetLabel,
                coverage.StartRouteName,
                coverage.StartKind,
                coverage.StartedAt,
                coverage.StartedTimestamp,
                coverage.ObservedAt,
                coverage.ObservedTimestamp,
                offsetMilliseconds,
                coverage.Reason,
                coverage.MainScriptCoverageFrames,
                coverage.MainScriptCoverageFrameDetails,
                coverage.MainScriptCoverageFunctions,
                coverage.DiagnosticMode,
                coverage.CoveragePollIntervalMilliseconds);
        }

        /// <summary>
        /// Runs timers due at or before the current time without moving the clock, since AdvanceTo
        /// ignores earlier targets; timers scheduled for later are left for the next advance.
        /// </summary>
        private static async Task DrainDueRuntimeAsync(ReplayTimeProvider timeProvider)
        {
            var iterations = 0;
            while (timeProvider.NextDueTimestampMilliseconds is { } nextDue
                   && nextDue <= timeProvider.CurrentTimestampMilliseconds)
            {
                if (++iterations > 100_000)
                {
                    throw new InvalidOperationException("Replay virtual scheduler did not quiesce at the current timestamp.");
                }

                // Commit and release can cascade at one coverage
                // timestamp; stop at the current replay time.
                timeProvider.AdvanceTo(nextDue);
                await Task.Yield();
            }
        }

        /// <summary>
        /// Runs every remaining timer whatever its due time, advancing the clock to each in turn; a
        /// periodic timer that is never disposed keeps this loop going until the cap throws.
        /// </summary>
        private static async Task DrainRemainingRuntimeAsync(ReplayTimeProvider timeProvider)
        {
            var iterations = 0;
            while (timeProvider.NextDueTimestampMilliseconds is { } nextDue)
            {
                if (++iterations > 100_000)
                {
                    throw new InvalidOperationException("Replay virtual scheduler did not quiesce after the final boundary.");
                }

                timeProvider.AdvanceTo(nextDue);
                await Task.Yield();
                await DrainDueRuntimeAsync(timeProvider).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// TimeProvider whose clock moves only on AdvanceTo, with timestamps in milliseconds
        /// (frequency 1000). One lock guards the clock and the timer list; timers are never removed
        /// from the list, and disposed or finished ones stay in it as inactive.
        /// </summary>
        private sealed class ReplayTimeProvider : TimeProvider
        {
            private readonly object gate = new();
            private readonly List<ReplayTimer> timers = new();
            private long timestampMilliseconds;

            public long CurrentTimestampMilliseconds
            {
                get
                {
                    lock (gate)
                    {
                        return timestampMilliseconds;
                    }
                }
            }

            /// <summary>
            /// Earliest due time among active timers, or null when none is active, since
            /// FirstOrDefault over nullable longs yields null.
            /// </summary>
            public long? NextDueTimestampMilliseconds
            {
                get
                {
                    lock (gate)
                    {
                        return timers
                            .Where(static timer => timer.IsActive)
                            .Select(static timer => (long?)timer.DueTimestampMilliseconds)
                            .Order()
                            .FirstOrDefault();
                    }
                }
            }

            public override long TimestampFrequency => 1000;

            public override long GetTimestamp()
            {
                lock (gate)
                {
                    return timestampMilliseconds;
                }
            }

            public override DateTimeOffset GetUtcNow()
            {
                // Wall time is derived from the virtual clock, so replay time 1500 reads as 1.5
                // seconds after the Unix epoch.
                return DateTimeOffset.UnixEpoch.AddMilliseconds(GetTimestamp());
            }

            public override ITimer CreateTimer(
                TimerCallback callback,
                object? state,
                TimeSpan dueTime,
                TimeSpan period)
            {
                var timer = new ReplayTimer(this, callback, state, dueTime, period);
                lock (gate)
                {
                    timers.Add(timer);
                }

                return timer;
            }

            /// <summary>
            /// The clock only moves forward. Due timers are collected under the lock and their
            /// callbacks invoked after the loop and lock end, so a callback that creates a timer
            /// does not change the list while it is enumerated.
            /// </summary>
            public void AdvanceTo(long targetTimestampMilliseconds)
            {
                List<(TimerCallback Callback, object? State)> callbacks = [];
                lock (gate)
                {
                    if (targetTimestampMilliseconds > timestampMilliseconds)
                    {
                        timestampMilliseconds = targetTimestampMilliseconds;
                    }

                    foreach (var timer in timers)
                    {
                        // Each timer fires at most once per call; a timer made due again by its
                        // own rescheduling waits for the next call.
                        if (timer.TryFire(
                                timestampMilliseconds,
                                out var callback,
                                out var state))
                        {
                            callbacks.Add((callback, state));
                        }
                    }
                }

                foreach (var (callback, state) in callbacks)
                {
                    callback(state);
                }
            }

            /// <summary>
            /// Timer with no thread of its own: it only records when it is next due and is fired by
            /// AdvanceTo. long.MaxValue as the due time marks it as never firing.
            /// </summary>
            private sealed class ReplayTimer : ITimer
            {
                private static readonly TimeSpan Infinite = Timeout.InfiniteTimeSpan;
                private readonly ReplayTimeProvider owner;
                private readonly TimerCallback callback;
                private readonly object? state;
                private TimeSpan period;
                private bool disposed;

                public ReplayTimer(
                    ReplayTimeProvider owner,
                    TimerCallback callback,
                    object? state,
                    TimeSpan dueTime,
                    TimeSpan period)
                {
                    this.owner = owner;
                    this.callback = callback;
                    this.state = state;
                    this.period = period;
                    DueTimestampMilliseconds = CalculateDueTimestamp(
                        owner.timestampMilliseconds,
                        dueTime);
                }

                public bool IsActive
                    => !disposed && DueTimestampMilliseconds != long.MaxValue;

                public long DueTimestampMilliseconds { get; private set; }

                /// <summary>
                /// Rebases the due time on the current clock; after disposal it returns false and
                /// leaves the timer inactive.
                /// </summary>
                public bool Change(TimeSpan dueTime, TimeSpan period)
                {
                    lock (owner.gate)
                    {
                        if (disposed)
                        {
                            return false;
                        }

                        this.period = period;
                        DueTimestampMilliseconds = CalculateDueTimestamp(
                            owner.timestampMilliseconds,
                            dueTime);
                        return true;
                    }
                }

                /// <summary>
                /// The callback and state are handed out even when false is returned; callers use
                /// them only on true.
                /// </summary>
                public bool TryFire(
                    long currentTimestampMilliseconds,
                    out TimerCallback fireCallback,
                    out object? fireState)
                {
                    fireCallback = callback;
                    fireState = state;
                    if (!IsActive || DueTimestampMilliseconds > currentTimestampMilliseconds)
                    {
                        return false;
                    }

                    // One-shot timers become inactive after firing. Periodic ones are rescheduled
                    // from the firing time, not the old due time, so missed periods are not caught
                    // up: period 100, due 50, fired at 320 gives next due 420.
                    if (period == Infinite)
                    {
                        DueTimestampMilliseconds = long.MaxValue;
                    }
                    else
                    {
                        DueTimestampMilliseconds = CalculateDueTimestamp(
                            currentTimestampMilliseconds,
                            period);
                    }

                    return true;
                }

                public void Dispose()
                {
                    lock (owner.gate)
                    {
                        disposed = true;
                        DueTimestampMilliseconds = long.MaxValue;
                    }
                }

                public ValueTask DisposeAsync()
                {
                    Dispose();
                    return ValueTask.CompletedTask;
                }

                /// <summary>
                /// Infinite gives long.MaxValue; it is checked before clamping because its value is
                /// negative. Negative delays become 0 and fractions round up, so 0.2 ms at time
                /// 1000 gives 1001.
                /// </summary>
                private static long CalculateDueTimestamp(
                    long currentTimestampMilliseconds,
                    TimeSpan dueTime)
                {
                    if (dueTime == Infinite)
                    {
                        return long.MaxValue;
                    }

                    var delayMilliseconds = (long)Math.Ceiling(
                        Math.Max(0, dueTime.TotalMilliseconds));
                    return currentTimestampMilliseconds + delayMilliseconds;
                }
            }
        }

        /// <summary>
        /// Invokes the operation on the caller's thread, so it runs up to its first incomplete
        /// await before Run returns; the returned task is discarded rather than awaited.
        /// </summary>
        private sealed class InlineBattleTimelineRuntimeScheduler : IBattleTimelineRuntimeScheduler
        {
            public static InlineBattleTimelineRuntimeScheduler Instance { get; } = new();

            private InlineBattleTimelineRuntimeScheduler()
            {
            }

            public void Run(Func<Task> operation)
            {
                _ = operation();
            }
        }

        /// <summary>
        /// One replay input carrying exactly one of Coverage or PixiProbe; the other fields are
        /// only sort keys for the merged ordering in ReplayAsync.
        /// </summary>
        private sealed record ReplayInputEvent(
            long ReplayOffsetMilliseconds,
            long ObservedTimestamp,
            int Priority,
            int SourceOrder,
            V8ExecutionCoverageCapturedEventArgs? Coverage,
            ReplayPixiProbeRecord? PixiProbe)
        {
            public static ReplayInputEvent FromCoverage(
                V8ExecutionCoverageCapturedEventArgs coverage,
                long replayOffsetMilliseconds,
                int sourceOrder)
            {
                return new ReplayInputEvent(
                    replayOffsetMilliseconds,
                    coverage.ObservedTimestamp,
                    Priority: 0,
                    sourceOrder,
                    coverage,
                    null);
            }

            /// <summary>
            /// A negative recorded offset is clamped to 0 so such probes sort at the start of the
            /// replay.
            /// </summary>
            public static ReplayInputEvent FromPixi(
                ReplayPixiProbeRecord probe,
                int sourceOrder)
            {
                return new ReplayInputEvent(
                    Math.Max(0, probe.ReplayOffsetMilliseconds),
                    probe.ObservedTimestamp,
                    Priority: 1,
                    sourceOrder,
                    null,
                    probe);
            }
        }
    }
}
