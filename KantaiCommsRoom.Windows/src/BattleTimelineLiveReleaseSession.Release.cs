/*
 * Releases one battle segment's timeline items as reveal decisions, driven by a timer armed for
 * the next item's offset, by V8 coverage polls whose anchor matches move the cursor, and by PIXI
 * damage-number probes, with explicit drains and cancellation ending the session. All of these
 * share one cursor, the completed and degraded flags and the timer, guarded by the gate. Each path
 * collects decisions while holding the gate, publishes them to the flow log and the single-reader
 * channel after leaving it, and then rearms the timer. When the cursor reaches the end or Close
 * runs, the timer is disposed and the channel writer completed, so ReadAllAsync ends after the
 * last buffered decision.
 */
using System.Threading.Channels;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Releases one segment's timeline in step with the game: each item at its offset from the release
/// origin, earlier when V8 coverage shows the game running its phase or the PIXI probe sees a damage
/// number on screen, and everything still held when the segment or the battle closes. Items leave in
/// timeline order, each once; ReadAllAsync completes after the last one.
/// </summary>
public sealed partial class BattleTimelineLiveReleaseSession
{
    /// <summary>
    /// How far ahead of its offset a damage number on screen may pull an item.
    /// </summary>
    private static readonly TimeSpan PixiPullForwardWindow = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// The segment's timeline, indexed by cursor; every item before cursor has been released.
    /// </summary>
    private readonly IReadOnlyList<BattleTimelineItem> items;
    private readonly BattlePresentationRuleSet ruleSet;
    private readonly BattleTimelineFlowLogWriter? flowLog;
    private readonly TimeProvider timeProvider;
    private readonly bool realTimeSync;
    private readonly IBattleTimelineRuntimeScheduler runtimeScheduler;
    private readonly bool pinDrivenShelling;
    /// <summary>
    /// Invoked outside the gate, only when realTimeSync is set and a coverage poll has just found
    /// the anchor catalog stale.
    /// </summary>
    private readonly Action<string>? onRealTimeSyncDegraded;
    /// <summary>
    /// Every release offset is compared against the time elapsed since this timestamp.
    /// </summary>
    private readonly long originTimestamp;
    /// <summary>
    /// Unbounded, so TryWrite in Publish fails only after CloseLocked has completed the writer;
    /// SingleReader means ReadAllAsync is meant to have one consumer.
    /// </summary>
    private readonly Channel<BattleRevealDecision> decisions = Channel.CreateUnbounded<BattleRevealDecision>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Continuations run asynchronously, so awaiters of UiDrainCompletion do not run inline on the
    /// thread that calls MarkUiDrainComplete or DisposeAsync.
    /// </summary>
    private readonly TaskCompletionSource uiDrain = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Guards cursor, completed, degraded and timer across the timer callback, coverage polls,
    /// probes and drains.
    /// </summary>
    private readonly Lock gate = new();
    private readonly CancellationTokenRegistration cancellationRegistration;
    private ITimer? timer;
    /// <summary>
    /// Index of the next unreleased item; only Release advances it, by one each call, and it never
    /// moves back.
    /// </summary>
    private int cursor;
    /// <summary>
    /// Set once by CloseLocked; every release loop checks it and then stops.
    /// </summary>
    private bool completed;
    /// <summary>
    /// Once set by a stale catalog, later coverage polls are ignored, while the timer and the PIXI
    /// probe keep releasing.
    /// </summary>
    private bool degraded;

    public BattleTimelineLiveReleaseSession(
        BattleSegment segment,
        BattleTimelineReleaseOrigin? releaseOrigin,
        BattlePresentationRuleSet? ruleSet,
        BattleTimelineFlowLogWriter? flowLog,
        TimeProvider? timeProvider = null,
        bool realTimeSync = false,
        IBattleTimelineRuntimeScheduler? runtimeScheduler = null,
        bool pinDrivenShelling = false,
        Action<string>? onRealTimeSyncDegraded = null,
        CancellationToken cancellationToken = default,
        bool traceReleaseLock = false)
    {
        items = segment.Timeline;
        this.ruleSet = ruleSet ?? BattlePresentationRuleSet.Empty;
        this.flowLog = flowLog;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        this.realTimeSync = realTimeSync;
        this.runtimeScheduler = runtimeScheduler ?? ThreadPoolRuntimeScheduler.Instance;
        this.pinDrivenShelling = pinDrivenShelling;
        this.onRealTimeSyncDegraded = onRealTimeSyncDegraded;
        // A network origin is a TimeProvider.System timestamp; without one the clock starts now.
        originTimestamp = releaseOrigin?.Timestamp ?? this.timeProvider.GetTimestamp();
        // With an empty timeline the segment id stands in as the battle id.
        BattleId = segment.Timeline.FirstOrDefault()?.BattleId ?? segment.SegmentId;
        SegmentId = segment.SegmentId;
        // The "N" format gives 32 hex digits without hyphens.
        SessionId = Guid.NewGuid().ToString("N");
        SegmentKind = segment.Kind.ToString();
        flowLog?.WriteSessionStart(segment);
        // Cancellation closes the session without flushing held items; an already-cancelled token
        // runs Close at once, inside this constructor.
        cancellationRegistration = cancellationToken.Register(() => Close());
        // The first pass runs through the scheduler, not on the constructor's thread: it releases
        // items whose offsets have already passed, for example when the network origin lies in the
        // past. It then arms the timer, or closes at once for an empty timeline.
        this.runtimeScheduler.Run(() =>
        {
            ReleaseDue();
            return Task.CompletedTask;
        });
    }

    public string BattleId { get; }

    public string SegmentId { get; }

    public string SessionId { get; }

    public string SegmentKind { get; }

    /// <summary>
    /// Completes when the UI has appended every item it read (MarkUiDrainComplete) or the session
    /// is disposed.
    /// </summary>
    public Task UiDrainCompletion => uiDrain.Task;

    public IAsyncEnumerable<BattleRevealDecision> ReadAllAsync(CancellationToken cancellationToken = default) =>
        decisions.Reader.ReadAllAsync(cancellationToken);

    public void MarkUiDrainComplete() => uiDrain.TrySetResult();

    /// <summary>
    /// Reports Completed also when every item has been released; with no next item the index is -1
    /// and the phase and source are empty.
    /// </summary>
    internal BattleTimelineCoverageSessionSnapshot SnapshotCoverageIngress()
    {
        lock (gate)
        {
            var next = cursor < items.Count ? items[cursor] : null;
            return new BattleTimelineCoverageSessionSnapshot(
                BattleId,
                SegmentId,
                SessionId,
                completed || next is null,
                next is null ? -1 : cursor,
                next?.Phase.ToString() ?? string.Empty,
                next is null ? string.Empty : Tag(next, "source"),
                ExpectedPhases().Select(static phase => phase.ToString()).ToArray());
        }
    }

    /// <summary>
    /// Each match against the next one or two phases is handled in turn. A match for the cursor's
    /// phase releases anchored attacks; a later phase first flushes every item before that phase's
    /// first item and then releases anchored attacks; an earlier phase is only counted. For
    /// example, with cursor 2 and a later phase whose first item is at 5, items 2, 3 and 4 go out
    /// as phase-advance-safety, then the anchored attacks from 5 follow.
    /// </summary>
    internal void ConsumeCoverage(V8ExecutionCoverageCapturedEventArgs coverage)
    {
        List<(BattleRevealDecision Decision, string Origin)> released = [];
        string? degradedReason = null;
        lock (gate)
        {
            // A degraded session ignores every further poll.
            if (completed || degraded || cursor >= items.Count)
            {
                return;
            }

            var expected = ExpectedPhases();
            var diagnostics = BattleTimelineCoverageAnchorCatalog.DiagnoseMatches(
                expected,
                coverage.MainScriptCoverageFrameDetails,
                coverage.MainScriptCoverageFunctions);
            flowLog?.WriteCoverageMatchSummary(BattleId, SegmentId, SessionId, coverage.OffsetMilliseconds, "live", 1, diagnostics);
            // A stale catalog marks the session degraded, and nothing is released from this poll.
            if (IsCatalogStale(diagnostics))
            {
                degraded = true;
                degradedReason = "coverage-catalog-stale";
                flowLog?.WriteCoverageCatalogStale(BattleId, SegmentId, SessionId, coverage.OffsetMilliseconds, degradedReason, diagnostics);
            }
            else
            {
                var reasons = new Dictionary<string, int>(StringComparer.Ordinal);
                var accepted = 0;
                foreach (var match in diagnostics.Matches)
                {
                    // An earlier match in the same poll may already have released the last item.
                    if (cursor >= items.Count)
                    {
                        Count(reasons, "sequence-complete");
                        continue;
                    }

                    var current = items[cursor].Phase;
                    if (match.Phase == current)
                    {
                        ReleaseAnchored(match, coverage.OffsetMilliseconds, released);
                        accepted++;
                        Count(reasons, "expected-phase");
                    }
                    else if (PhaseRank(match.Phase) > PhaseRank(current) && FirstIndexOf(match.Phase) is int boundary)
                    {
                        // Kept for the flush log entry before the cursor moves.
                        var previous = items[cursor];
                        var flushed = new List<BattleRevealDecision>();
                        // FirstIndexOf searches from the cursor and the phase differs from the
                        // current one, so boundary lies beyond the cursor and the loop always
                        // releases at least one item.
                        while (cursor < boundary)
                        {
                            var decision = Release(BattleRevealReason.PhaseAdvanceSafety, "phase-advance-safety");
                            flushed.Add(decision);
                            released.Add((decision, "phase-advance-safety"));
                        }

                        flowLog?.WritePhaseAdvanceSafetyFlush(BattleId, SegmentId, match, coverage.OffsetMilliseconds, previous, flushed);
                        // After the flush the cursor sits on the matched phase's first item, so
                        // the anchored release has something to take.
                        ReleaseAnchored(match, coverage.OffsetMilliseconds, released);
                        accepted++;
                        Count(reasons, "later-phase");
                    }
                    else
                    {
                        // Matches for an earlier phase leave the cursor where it is.
                        Count(reasons, "earlier-phase");
                    }
                }

                flowLog?.WriteCoverageConsumeSummary(
                    BattleId,
                    SegmentId,
                    SessionId,
                    coverage.OffsetMilliseconds,
                    cursor < items.Count ? cursor : -1,
                    cursor < items.Count ? items[cursor].Phase.ToString() : null,
                    cursor < items.Count ? Tag(items[cursor], "source") : null,
                    expected.Select(static phase => phase.ToString()).ToArray(),
                    diagnostics.Matches.Count,
                    accepted,
                    diagnostics.Matches.Count - accepted,
                    reasons);
            }
        }

        // Logging and channel writes happen outside the gate.
        Publish(released);
        // Only the poll that set degraded has a reason here, so the callback fires once per
        // session.
        if (degradedReason is not null && realTimeSync)
        {
            onRealTimeSyncDegraded?.Invoke(degradedReason);
        }

        // The cursor may have moved, so the timer is rearmed for the new next item.
        ScheduleNext();
    }

    internal void ConsumePixiDamageNumberProbe(PixiDamageNumberProbeObservation observation)
    {
        List<(BattleRevealDecision Decision, string Origin)> released = [];
        lock (gate)
        {
            // This probe path does not check degraded; a stale catalog stops only the coverage
            // path.
            if (completed || cursor >= items.Count || !observation.ShouldConsume)
            {
                return;
            }

            // A damage number or the MISS display on screen means the game is showing a hit; the
            // next hit is shown at once if it is due soon, never far ahead of the game.
            if (observation.CandidateCount <= 0
                && !observation.ActiveBannerRoles.Keys.Any(static role => role.StartsWith("miss:", StringComparison.Ordinal)))
            {
                return;
            }

            var next = items[cursor];
            var elapsed = Elapsed();
            // Only damage items are pulled, and only from at most 1.5 s ahead: with an offset of
            // 4.0 s, an elapsed 3.0 s releases and 2.0 s holds; an item already overdue always
            // passes.
            if (next.Event.Damage is null || next.ReleaseOffset - elapsed > PixiPullForwardWindow)
            {
                return;
            }

            // AttackUnit builds its indexes before the loop starts, so the loop count is the
            // unit's size, while each Release takes whatever item is at the advancing cursor.
            foreach (var index in AttackUnit(cursor))
            {
                _ = index;
                // Records when the game was seen showing the hit, beside the decision's own
                // release time.
                var decision = Release(BattleRevealReason.PixiProbe, "pixi-damage-number") with
                {
                    NativeDamageObservedAt = elapsed,
                };
                released.Add((decision, "pixi-damage-number"));
            }
        }

        // The pacing entry for each decision is logged before Publish logs its release decision.
        foreach (var (decision, _) in released)
        {
            flowLog?.WritePacingDecision(BattleId, SegmentId, decision, "emit", "pixi-damage-number");
        }

        Publish(released);
        ScheduleNext();
    }

    /// <summary>
    /// The battle ended (port) or the session is no longer needed: every held item is released in
    /// order, as battle end, or as never shown when the battle did not reach its end.
    /// </summary>
    public void ReleaseRemaining(long timestamp, bool reachedBattleEnd)
    {
        List<(BattleRevealDecision Decision, string Origin)> released = [];
        // The same text becomes the log origin and the decision's release reason.
        var origin = reachedBattleEnd ? "ReleaseRemainingAtBattleEnd" : "FinalFlushAtBattleResultOnly";
        lock (gate)
        {
            // After Close this loop releases nothing, so a second call publishes an empty list.
            while (!completed && cursor < items.Count)
            {
                released.Add((Release(reachedBattleEnd ? BattleRevealReason.BattleEnd : BattleRevealReason.NoVisibleClaim, origin), origin));
            }
        }

        Publish(released);
        // Close comes after Publish, so the reader receives every flushed decision before its
        // enumeration ends.
        Close();
    }

    /// <summary>
    /// The next response (night battle, result, next node) closed this segment: every held item is
    /// released in order before the next segment starts appending.
    /// </summary>
    public void ReleaseSegmentCloseDrain(long timestamp, string reason, string boundaryKind)
    {
        List<(BattleRevealDecision Decision, string Origin)> released = [];
        lock (gate)
        {
            while (!completed && cursor < items.Count)
            {
                // The caller's reason becomes ReleaseReason, while the log origin stays fixed.
                released.Add((Release(BattleRevealReason.SegmentCloseDrain, reason), "segment-close-drain"));
            }
        }

        // The drain is logged even when nothing was held, with an empty decision list.
        flowLog?.WriteSegmentCloseDrain(
            BattleId,
            SegmentId,
            SegmentKind,
            boundaryKind,
            reason,
            released.Select(static entry => entry.Decision).ToArray(),
            true,
            true);
        Publish(released);
        Close();
    }

    public async ValueTask DisposeAsync()
    {
        int pending;
        lock (gate)
        {
            // Items still held are only counted for the log; Close drops them without releasing
            // them.
            pending = items.Count - cursor;
        }

        flowLog?.WriteLiveSessionCleanup(BattleId, SegmentId, SessionId, "dispose", pending);
        Close();
        // Completes UiDrainCompletion even if the UI never marked it; TrySetResult does nothing on
        // a second call.
        uiDrain.TrySetResult();
        // After this, cancelling the token no longer calls Close.
        await cancellationRegistration.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The caller holds the gate; decisions are added to released for the caller to publish.
    /// </summary>
    private void ReleaseAnchored(BattleTimelineCoverageAnchorMatch match, long offsetMilliseconds, List<(BattleRevealDecision Decision, string Origin)> released)
    {
        var before = cursor;
        // An occurrence count of zero or below still releases one attack.
        var units = Math.Max(1, match.Occurrences);
        // Shelling is released one attack per anchor pulse only when pinned to the game's
        // shelling; otherwise one pulse releases the phase's next attack whatever its count.
        if (!pinDrivenShelling && match.Phase == BattlePhase.Shelling)
        {
            units = 1;
        }

        // The loop stops when the phase changes, so an anchor never releases into the next phase.
        // For example, three occurrences over shelling attacks of 2, 1 and 2 hits release 5 items
        // when pinned, and only the first 2 when not.
        for (var unit = 0; unit < units && cursor < items.Count && items[cursor].Phase == match.Phase; unit++)
        {
            foreach (var index in AttackUnit(cursor))
            {
                _ = index;
                var decision = Release(BattleRevealReason.CoverageAnchor, "coverage-anchor") with
                {
                    AnchorSignalKey = match.SignalKey,
                    AnchorSubtask = match.Subtask,
                };
                released.Add((decision, "coverage-anchor"));
            }
        }

        // Logged as "hold" when the cursor did not move, for example when the matched phase has no
        // items left at the cursor.
        flowLog?.WriteCoverageAnchor(
            BattleId,
            SegmentId,
            match,
            offsetMilliseconds,
            cursor - before,
            cursor < items.Count ? items[cursor] : null,
            decision: cursor > before ? "release" : "hold",
            observation: new BattlePresentationAnchorObservation
            {
                CursorBefore = before,
                CursorAfter = cursor,
                AnchorSignalKey = match.SignalKey,
                Decision = cursor > before ? "release" : "hold",
                ReleasedOrdinals = Enumerable.Range(before, cursor - before).ToArray(),
            });
    }

    /// <summary>
    /// Fires every item whose offset has passed, then arms the timer for the next one.
    /// </summary>
    private void ReleaseDue()
    {
        List<(BattleRevealDecision Decision, string Origin)> released = [];
        lock (gate)
        {
            var elapsed = Elapsed();
            // The loop stops at the first item not yet due, so a later item with an earlier offset
            // waits for it.
            while (!completed && cursor < items.Count && items[cursor].ReleaseOffset <= elapsed)
            {
                var decision = Release(BattleRevealReason.Timer, "timer");
                // DueAt records the scheduled offset; the decision's release time is the later
                // moment Release measured.
                decision = decision with { DueAt = decision.Item.ReleaseOffset };
                flowLog?.WriteDeterministicTailTrace(BattleId, SegmentId, new BattleDeterministicTailTrace(elapsed, "timer")
                {
                    ReleaseCandidateOrdinal = decision.CursorBefore,
                    DueAt = decision.DueAt,
                    DurationSource = "animation-contract",
                    ResolvedAttackCatalogId = decision.Item.TimingRuleId,
                });
                released.Add((decision, "timer"));
            }
        }

        Publish(released);
        ScheduleNext();
    }

    private void ScheduleNext()
    {
        lock (gate)
        {
            if (completed)
            {
                return;
            }

            if (cursor >= items.Count)
            {
                CloseLocked();
                return;
            }

            // An overdue item gives a negative wait, clamped to zero so the timer fires at once.
            var wait = items[cursor].ReleaseOffset - Elapsed();
            if (wait < TimeSpan.Zero)
            {
                wait = TimeSpan.Zero;
            }

            // One one-shot timer is created and later rearmed with Change; its callback goes
            // through the scheduler rather than running ReleaseDue on the timer's own thread.
            if (timer is null)
            {
                timer = timeProvider.CreateTimer(_ => runtimeScheduler.Run(() =>
                {
                    ReleaseDue();
                    return Task.CompletedTask;
                }), null, wait, Timeout.InfiniteTimeSpan);
            }
            else
            {
                timer.Change(wait, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// Takes the item at the cursor and moves on; the caller holds the gate.
    /// </summary>
    private BattleRevealDecision Release(BattleRevealReason reason, string releaseReason)
    {
        var item = items[cursor];
        // Without a matching rule, the rule id, step kind and visibility are left empty.
        var (rule, ordinal) = ruleSet.Find(item.Event);
        var decision = new BattleRevealDecision(item, Elapsed(), reason)
        {
            CursorBefore = cursor,
            CursorAfter = cursor + 1,
            PresentationOrdinal = ordinal,
            RuleId = rule?.RuleId ?? string.Empty,
            StepKind = rule?.StepKind ?? string.Empty,
            Visibility = rule?.Visibility ?? string.Empty,
            ReleaseDecision = "emit",
            ReleaseReason = releaseReason,
            ReleaseUnit = Tag(item, "source") + "#" + Tag(item, "attackIndex"),
            DurationSource = item.TimingRuleId,
            TimelineSubjectKey = item.Event.Target is { } target ? $"{target.Side}:{target.FleetRole}:{target.Slot}" : string.Empty,
            TimelineSubjectLabel = item.Event.Target?.DisplayName ?? string.Empty,
            TimelineEventKey = $"{item.BattleId}/{item.SegmentId}/{item.Seq}",
        };
        cursor++;
        return decision;
    }

    /// <summary>
    /// Writes the released decisions to the log and the reader, in order, outside the gate.
    /// </summary>
    private void Publish(List<(BattleRevealDecision Decision, string Origin)> released)
    {
        foreach (var (decision, origin) in released)
        {
            flowLog?.WriteReleaseDecision(BattleId, SegmentId, decision, origin);
            // The write's result is ignored, so decisions published after the writer completes are
            // dropped.
            decisions.Writer.TryWrite(decision);
        }
    }

    private void Close()
    {
        lock (gate)
        {
            CloseLocked();
        }
    }

    /// <summary>
    /// The caller holds the gate; a second call returns without doing anything.
    /// </summary>
    private void CloseLocked()
    {
        if (completed)
        {
            return;
        }

        completed = true;
        timer?.Dispose();
        timer = null;
        // Completing the writer ends ReadAllAsync once the reader has taken every buffered
        // decision.
        decisions.Writer.TryComplete();
    }

    /// <summary>
    /// The indexes of the attack at start: the items that follow it with the same source and attack
    /// index (the hits of one attack or one salvo).
    /// </summary>
    private IEnumerable<int> AttackUnit(int start)
    {
        // Items missing both tags share the key "#".
        var key = Tag(items[start], "source") + "#" + Tag(items[start], "attackIndex");
        var phase = items[start].Phase;
        var end = start + 1;
        // The start item always counts, while a following item joins only with the same phase, a
        // non-empty attackKind and the same key. For example, with keys A#1, A#1, A#2 the unit
        // from 0 is {0, 1}.
        while (end < items.Count
               && items[end].Phase == phase
               && Tag(items[end], "attackKind").Length > 0
               && string.Equals(Tag(items[end], "source") + "#" + Tag(items[end], "attackIndex"), key, StringComparison.Ordinal))
        {
            end++;
        }

        // The indexes are built into an array before callers start moving the cursor.
        return Enumerable.Range(start, end - start).ToArray();
    }

    /// <summary>
    /// The phase of the next item and the phase after it, the anchors a coverage poll is matched
    /// against.
    /// </summary>
    private IReadOnlyList<BattlePhase> ExpectedPhases() =>
        items.Skip(cursor).Select(static item => item.Phase).Distinct().Take(2).ToArray();

    /// <summary>
    /// Searches from the cursor onward; null when no item ahead has that phase.
    /// </summary>
    private int? FirstIndexOf(BattlePhase phase)
    {
        for (var index = cursor; index < items.Count; index++)
        {
            if (items[index].Phase == phase)
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// Main.js frames arrived, but none of them is the main.js the anchors were taken from: the game
    /// was updated, and the anchors no longer say anything.
    /// </summary>
    private static bool IsCatalogStale(BattleTimelineCoverageMatchDiagnostics diagnostics) =>
        diagnostics.ExpectedAnchorIds.Count > 0
        && diagnostics.MainScriptFrameCount > 0
        && diagnostics.ScriptSha256MatchedFrameCount == 0
        && diagnostics.ScriptQueryMatchedFrameCount == 0;

    /// <summary>
    /// Later phases are those with a larger underlying enum value.
    /// </summary>
    private static int PhaseRank(BattlePhase phase) => (int)phase;

    private TimeSpan Elapsed() => timeProvider.GetElapsedTime(originTimestamp);

    /// <summary>
    /// A missing tag reads as empty.
    /// </summary>
    private static string Tag(BattleTimelineItem item, string key) =>
        item.Event.Tags.TryGetValue(key, out var value) ? value : string.Empty;

    private static void Count(Dictionary<string, int> counts, string key) =>
        counts[key] = counts.TryGetValue(key, out var value) ? value + 1 : 1;

    private sealed class ThreadPoolRuntimeScheduler : IBattleTimelineRuntimeScheduler
    {
        public static ThreadPoolRuntimeScheduler Instance { get; } = new();

        /// <summary>
        /// The returned task is discarded, so Run returns without waiting for the operation.
        /// </summary>
        public void Run(Func<Task> operation) => _ = Task.Run(operation);
    }

    private sealed partial record PixiTweenSampleTarget
    {
        /// <summary>
        /// Strings default to empty and every other member to null or false, so a member the
        /// initializer leaves out reads as absent.
        /// </summary>
        public string InstanceKey { get; init; } = string.Empty;
        public string Source { get; init; } = string.Empty;
        public string Role { get; init; } = string.Empty;
        public CombatantSide? AttackerSide { get; init; }
        public int? AttackerSlot { get; init; }
        public int? AttackerSlotIndex { get; init; }
        public CombatantFleetRole? AttackerFleetRole { get; init; }
        public int? AttackerMasterShipId { get; init; }
        public int? AttackerMemberShipId { get; init; }
        public CombatantSide? VisualSide { get; init; }
        public int? VisualMasterShipId { get; init; }
        public string VisualShipName { get; init; } = string.Empty;
        public int? VisualLevel { get; init; }
        public double? Alpha { get; init; }
        public bool? Visible { get; init; }
        public string EventKind { get; init; } = string.Empty;
        public bool HasDestroyedAt { get; init; }
        public double? CreatedAtPageMilliseconds { get; init; }
        public double? DestroyedAtPageMilliseconds { get; init; }
        public double? DrainedAtPageMilliseconds { get; init; }
        public double? GlobalX { get; init; }
        public double? TargetX { get; init; }
        public double? TargetAlpha { get; init; }
        public double? TweenToDurationMilliseconds { get; init; }
        public CombatantSide? AirWarPlaneSide { get; init; }
        public bool? AirWarPlaneCrashed { get; init; }
    }
}
