/*
 * Builds one flat diagnostic record per call for a battle timeline, covering coverage polling and
 * matching, anchor releases, pacing, UI appends, probes, watchdogs and segment drains, and hands
 * it to up to two sinks. Every record carries a kind string plus recordedAt (wall clock),
 * timestampTicks (raw timeProvider ticks) and elapsedMilliseconds measured from originTimestamp.
 * The Write* methods only shape data: blank strings and negative or zero sentinels become null,
 * timelines and frames are cut down to a few items, and nested items and combatants go through
 * shared Describe helpers. Write sends the object to the path-keyed queued JSONL writer and to the
 * optional bundle writer, swallowing any exception. FlushAsync and Flush push both sinks, file
 * writer first.
 */
using System.Globalization;
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Holds no per-battle state: each method takes its battle, segment and session ids as arguments,
/// so one instance can log across many segments, and the only shared state is the two sinks and the
/// clock origin.
/// </summary>
public sealed class BattleTimelineFlowLogWriter : IAsyncDisposable
{
    /// <summary>
    /// Shared by all instances and passed to the queued writer. With WriteIndented off, each record
    /// serializes compactly with no line breaks between tokens, which one-record-per-line JSONL
    /// output needs. No naming policy is set, so property names come out exactly as spelled in the
    /// anonymous types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// File sink, created per instance with the compact options. It is the only sink that
    /// DisposeAsync touches.
    /// </summary>
    private readonly QueuedJsonlFileWriter queuedWriter = new(JsonOptions);
    /// <summary>
    /// Optional second sink that gets the same record object through AppendFlowRecord. When null,
    /// records go only to the file path, if any.
    /// </summary>
    private readonly BattleLogBundleWriter? battleLogBundleWriter;
    /// <summary>
    /// Target for the queued writer. Null, empty or whitespace turns file output off, and records
    /// then reach only the bundle writer; with neither sink set, records are built and then
    /// dropped.
    /// </summary>
    private readonly string? path;
    /// <summary>
    /// Source of timestampTicks and elapsedMilliseconds only. recordedAt and the other wall-clock
    /// fields read DateTimeOffset.Now directly, so they ignore an injected provider.
    /// </summary>
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// Tick value that elapsedMilliseconds is measured from, in the frequency of timeProvider.
    /// Passing the origin from another writer with the same provider lets both logs share one
    /// elapsed scale.
    /// </summary>
    private readonly long originTimestamp;

    /// <summary>
    /// All arguments are optional, so a bare instance has no sinks and writes nothing while still
    /// accepting every call.
    /// </summary>
    public BattleTimelineFlowLogWriter(
        string? path = null,
        TimeProvider? timeProvider = null,
        long? originTimestamp = null,
        BattleLogBundleWriter? battleLogBundleWriter = null)
    {
        this.path = path;
        // Falls back to the system provider, so timestamps come from the platform high-resolution
        // counter unless a test or caller supplies its own.
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // Without an explicit origin, elapsed time counts from construction. For example, at a
        // frequency of 10,000,000 ticks per second, an origin of 1,000,000 and a later reading of
        // 1,250,000 give an elapsed time of 25 ms.
        this.originTimestamp = originTimestamp ?? this.timeProvider.GetTimestamp();
        this.battleLogBundleWriter = battleLogBundleWriter;
    }

    /// <summary>
    /// Marks the start of a segment in the log, with counts of its raw events and timeline items so
    /// later records can be checked against the totals.
    /// </summary>
    internal void WriteSessionStart(BattleSegment segment)
    {
        // battleId uses the first timeline item's BattleId. When the timeline is empty or that
        // item is null, it falls back to the segment id, so the field is never taken from a
        // missing item.
        Write(new
        {
            kind = "session-start",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            segmentId = segment.SegmentId,
            battleId = segment.Timeline.FirstOrDefault()?.BattleId ?? segment.SegmentId,
            segmentKind = segment.Kind.ToString(),
            responseKind = segment.ResponseKind,
            eventCount = segment.Events.Count,
            timelineCount = segment.Timeline.Count
        });
    }

    /// <summary>
    /// Logs each coverage poll result as it arrives, whether or not it was routed to the live
    /// session. The session snapshot, if any, shows what the matcher was waiting for at that
    /// moment. When session is null, every expected* field is null.
    /// </summary>
    internal void WriteCoveragePollIngress(
        V8ExecutionCoverageCapturedEventArgs coverage,
        BattleTimelineCoverageSessionSnapshot? session,
        bool routedToLiveSession,
        string? reason)
    {
        // Prefers the per-function ranges: it flattens every range with a positive Delta into a
        // frame, then sorts by Delta descending and StartOffset ascending. For example, ranges
        // (delta 3 @100), (5 @40), (3 @20), (0 @10) give 5@40, 3@20, 3@100, and the zero-delta
        // range is dropped. With no function data it uses MainScriptCoverageFrameDetails as given,
        // with no filter or sort.
        var frames = coverage.MainScriptCoverageFunctions.Count > 0
            ? coverage.MainScriptCoverageFunctions
                .SelectMany(function => function.Ranges
                    .Where(range => range.Delta > 0)
                    .Select(range => new V8MainScriptCoverageFrame(
                        function.FunctionName,
                        function.ScriptLabel,
                        range.StartOffset,
                        range.EndOffset,
                        range.Delta,
                        range.Count,
                        function.ScriptUrl,
                        function.ScriptId,
                        function.ScriptSha256)))
                .OrderByDescending(frame => frame.Delta)
                .ThenBy(frame => frame.StartOffset)
                .ToArray()
            : coverage.MainScriptCoverageFrameDetails;
        // nonZeroFrameCount is the size of whichever frame list was chosen above. The three
        // distinct* lists skip blank values and keep at most 8 entries each, in frame order.
        // Script hashes are compared case-insensitively, so upper- and lower-case hex of the same
        // hash count once, while URLs and ids compare ordinally. frameDetails holds the first 8
        // frames only.
        Write(new
        {
            kind = "coverage-poll-ingress",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            observedAt = coverage.ObservedAt,
            observedTimestampTicks = coverage.ObservedTimestamp,
            source = "coverage",
            profileId = coverage.ProfileId,
            targetScope = coverage.TargetScope,
            targetLabel = coverage.TargetLabel,
            startRouteName = coverage.StartRouteName,
            startKind = coverage.StartKind,
            offsetMilliseconds = coverage.OffsetMilliseconds,
            triggerReason = coverage.Reason,
            expectedBattleId = session?.BattleId,
            expectedSegmentId = session?.SegmentId,
            expectedSessionId = session?.SessionId,
            expectedSequenceComplete = session?.IsComplete,
            expectedNextOrdinal = session?.ExpectedNextOrdinal,
            expectedPhase = session?.ExpectedPhase,
            expectedSource = session?.ExpectedSource,
            expectedAnchorPhases = session?.ExpectedAnchorPhases,
            routedToLiveSession,
            skipReason = string.IsNullOrWhiteSpace(reason) ? null : reason,
            functionCount = coverage.MainScriptCoverageFunctions.Count > 0
                ? coverage.MainScriptCoverageFunctions.Count
                : coverage.MainScriptCoverageFrameDetails.Count,
            nonZeroFrameCount = frames.Count,
            hitCountFrameCount = coverage.MainScriptCoverageFrames.Count,
            distinctScriptUrls = frames
                .Select(frame => frame.ScriptUrl)
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .Distinct(StringComparer.Ordinal)
                .Take(8)
                .ToArray(),
            distinctScriptIds = frames
                .Select(frame => frame.ScriptId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .Take(8)
                .ToArray(),
            distinctScriptSha256s = frames
                .Select(frame => frame.ScriptSha256)
                .Where(sha256 => !string.IsNullOrWhiteSpace(sha256))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToArray(),
            frameDetails = frames.Take(8).Select(DescribeCoverageFrame).ToArray()
        });
    }

    /// <summary>
    /// Summarizes one matching pass of coverage frames against the expected anchors. pass and
    /// context identify which attempt produced these diagnostics when several run for one offset.
    /// </summary>
    internal void WriteCoverageMatchSummary(
        string battleId,
        string segmentId,
        string sessionId,
        long offsetMilliseconds,
        string context,
        int pass,
        BattleTimelineCoverageMatchDiagnostics diagnostics)
    {
        // The three *CatalogUsed flags are derived, not stored: each is true when its
        // matched-frame count is above zero. For example, URL 0, query 4 and hash 0 set only
        // snapshotCatalogUsed. More than one can be true at once. Each match's phase is written as
        // its enum name.
        Write(new
        {
            kind = "coverage-match-summary",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            sessionId,
            offsetMilliseconds,
            context,
            pass,
            expectedPhases = diagnostics.ExpectedPhases,
            expectedAnchorIds = diagnostics.ExpectedAnchorIds,
            catalogScriptQuery = diagnostics.CatalogScriptQuery,
            catalogScriptSha256 = diagnostics.CatalogScriptSha256,
            coverageScriptUrls = diagnostics.CoverageScriptUrls,
            coverageScriptIds = diagnostics.CoverageScriptIds,
            coverageScriptSha256s = diagnostics.CoverageScriptSha256s,
            frameCount = diagnostics.FrameCount,
            mainScriptFrameCount = diagnostics.MainScriptFrameCount,
            scriptUrlMatchedFrameCount = diagnostics.ScriptUrlMatchedFrameCount,
            scriptQueryMatchedFrameCount = diagnostics.ScriptQueryMatchedFrameCount,
            scriptSha256MatchedFrameCount = diagnostics.ScriptSha256MatchedFrameCount,
            scriptSha256MismatchedFrameCount = diagnostics.ScriptSha256MismatchedFrameCount,
            renderedCatalogUsed = diagnostics.ScriptUrlMatchedFrameCount > 0,
            snapshotCatalogUsed = diagnostics.ScriptQueryMatchedFrameCount > 0,
            directCatalogUsed = diagnostics.ScriptSha256MatchedFrameCount > 0,
            rangeOverlapCandidates = diagnostics.RangeOverlapCandidates,
            matchedAnchorCount = diagnostics.MatchedAnchorCount,
            rejectedReasonCounts = diagnostics.RejectedReasonCounts,
            matches = diagnostics.Matches.Select(match => new
            {
                phase = match.Phase.ToString(),
                anchorId = match.AnchorId,
                subtask = match.Subtask,
                signalKey = match.SignalKey,
                coverageDelta = match.CoverageDelta,
                coverageOccurrences = match.Occurrences
            }).ToArray()
        });
    }

    /// <summary>
    /// Records how many matched anchors a consume step accepted or ignored, with the reasons
    /// tallied in reasonCounts.
    /// </summary>
    internal void WriteCoverageConsumeSummary(
        string battleId,
        string segmentId,
        string sessionId,
        long offsetMilliseconds,
        int expectedNextOrdinal,
        string? expectedPhase,
        string? expectedSource,
        IReadOnlyList<string> expectedAnchorPhases,
        int matchCount,
        int acceptedCount,
        int ignoredCount,
        IReadOnlyDictionary<string, int> reasonCounts)
    {
        // A negative expectedNextOrdinal is written as null, so -1 becomes null while 0 is kept as
        // a real ordinal. Blank or whitespace phase and source strings also become null.
        Write(new
        {
            kind = "coverage-consume-summary",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            sessionId,
            offsetMilliseconds,
            expectedNextOrdinal = expectedNextOrdinal >= 0 ? expectedNextOrdinal : (int?)null,
            expectedPhase = NullIfEmpty(expectedPhase),
            expectedSource = NullIfEmpty(expectedSource),
            expectedAnchorPhases,
            matchCount,
            acceptedCount,
            ignoredCount,
            reasonCounts
        });
    }

    /// <summary>
    /// Logs a pass that found the coverage catalog out of date. It reuses the match diagnostics,
    /// minus expected phases, anchor ids and the match list, plus a caller-given reason.
    /// </summary>
    internal void WriteCoverageCatalogStale(
        string battleId,
        string segmentId,
        string sessionId,
        long offsetMilliseconds,
        string reason,
        BattleTimelineCoverageMatchDiagnostics diagnostics)
    {
        // stale is a constant true so that queries filtering on the field find these records
        // without matching on kind.
        Write(new
        {
            kind = "coverage-catalog-stale",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            sessionId,
            offsetMilliseconds,
            reason,
            catalogScriptQuery = diagnostics.CatalogScriptQuery,
            catalogScriptSha256 = diagnostics.CatalogScriptSha256,
            coverageScriptUrls = diagnostics.CoverageScriptUrls,
            coverageScriptIds = diagnostics.CoverageScriptIds,
            coverageScriptSha256s = diagnostics.CoverageScriptSha256s,
            mainScriptFrameCount = diagnostics.MainScriptFrameCount,
            scriptUrlMatchedFrameCount = diagnostics.ScriptUrlMatchedFrameCount,
            scriptQueryMatchedFrameCount = diagnostics.ScriptQueryMatchedFrameCount,
            scriptSha256MatchedFrameCount = diagnostics.ScriptSha256MatchedFrameCount,
            scriptSha256MismatchedFrameCount = diagnostics.ScriptSha256MismatchedFrameCount,
            rangeOverlapCandidates = diagnostics.RangeOverlapCandidates,
            matchedAnchorCount = diagnostics.MatchedAnchorCount,
            rejectedReasonCounts = diagnostics.RejectedReasonCounts,
            stale = true
        });
    }

    /// <summary>
    /// Logs one coverage anchor hit together with how the timeline reacted to it. Most arguments
    /// are optional strings that default to empty, and observation may be null, so callers can log
    /// a bare anchor or a full release trace through the same method.
    /// </summary>
    internal void WriteCoverageAnchor(
        string battleId,
        string segmentId,
        BattleTimelineCoverageAnchorMatch anchor,
        long offsetMilliseconds,
        int releasedCount,
        BattleTimelineItem? nextPendingItem = null,
        string timelineSubjectKey = "",
        string timelineSubjectLabel = "",
        string timelineEventKey = "",
        BattleTimelineItem? timelineSubjectItem = null,
        string expectedSubjectKey = "",
        string expectedEventKey = "",
        string decision = "",
        string decisionReason = "",
        BattlePresentationAnchorObservation? observation = null)
    {
        // Blank string arguments are written as null rather than "" throughout. When observation
        // is null, every observation-derived field is null, except anchorSignalKey, which falls
        // back to the anchor's own SignalKey. timelineSubject and timelineKey hold the same values
        // as timelineSubjectKey and timelineEventKey under second names. matchedFrames keeps the 8
        // frames with the largest Delta, with ties broken by lowest StartOffset.
        Write(new
        {
            kind = "coverage-anchor",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            anchorId = anchor.AnchorId,
            subtask = anchor.Subtask,
            phase = anchor.Phase.ToString(),
            offsetMilliseconds,
            coverageDelta = anchor.CoverageDelta,
            coverageOccurrences = anchor.Occurrences,
            signalKey = anchor.SignalKey,
            expectedSubjectKey = string.IsNullOrWhiteSpace(expectedSubjectKey) ? null : expectedSubjectKey,
            expectedEventKey = string.IsNullOrWhiteSpace(expectedEventKey) ? null : expectedEventKey,
            timelineSubjectKey = string.IsNullOrWhiteSpace(timelineSubjectKey) ? null : timelineSubjectKey,
            timelineEventKey = string.IsNullOrWhiteSpace(timelineEventKey) ? null : timelineEventKey,
            cursorBefore = observation?.CursorBefore,
            cursorAfter = observation?.CursorAfter,
            expectedPresentationOrdinal = observation?.ExpectedPresentationOrdinal,
            observedPresentationOrdinal = observation?.ObservedPresentationOrdinal,
            expectedSeq = observation?.ExpectedSeq,
            observedSeq = observation?.ObservedSeq,
            expectedItemSubjectKey = NullIfEmpty(observation?.ExpectedSubjectKey),
            expectedItemEventKey = NullIfEmpty(observation?.ExpectedEventKey),
            observedItemSubjectKey = NullIfEmpty(observation?.ObservedSubjectKey),
            observedItemEventKey = NullIfEmpty(observation?.ObservedEventKey),
            anchorSignalKey = observation?.AnchorSignalKey ?? anchor.SignalKey,
            ruleId = observation?.RuleId,
            stepKind = observation?.StepKind,
            visibility = observation?.Visibility,
            decision = string.IsNullOrWhiteSpace(decision) ? null : decision,
            decisionReason = string.IsNullOrWhiteSpace(decisionReason) ? null : decisionReason,
            observationDecision = NullIfEmpty(observation?.Decision),
            observationReason = NullIfEmpty(observation?.Reason),
            boundaryOrdinal = observation?.BoundaryOrdinal,
            boundaryPhase = observation?.BoundaryPhase?.ToString(),
            boundarySource = NullIfEmpty(observation?.BoundarySource),
            releasedOrdinals = observation?.ReleasedOrdinals,
            heldFutureOrdinals = observation?.HeldFutureOrdinals,
            activeArmKey = NullIfEmpty(observation?.ActiveArmKey),
            lockedEventKey = NullIfEmpty(observation?.LockedEventKey),
            flushReason = NullIfEmpty(observation?.FlushReason),
            observedIdentityOrigin = NullIfEmpty(observation?.ObservedIdentityOrigin),
            anchorSpecificity = NullIfEmpty(observation?.AnchorSpecificity),
            projectedFromExpected = observation?.ProjectedFromExpected,
            genericAnchorPolicyDecision = NullIfEmpty(observation?.GenericAnchorPolicyDecision),
            expectedReleaseUnit = NullIfEmpty(observation?.ExpectedReleaseUnit),
            observedReleaseUnit = NullIfEmpty(observation?.ObservedReleaseUnit),
            expectedCanonicalSlotName = NullIfEmpty(observation?.ExpectedCanonicalSlotName),
            expectedCanonicalSlotOccurrence = observation?.ExpectedCanonicalSlotOccurrence,
            observedCanonicalSlotName = NullIfEmpty(observation?.ObservedCanonicalSlotName),
            observedCanonicalSlotOccurrence = observation?.ObservedCanonicalSlotOccurrence,
            timelineSubject = string.IsNullOrWhiteSpace(timelineSubjectKey) ? null : timelineSubjectKey,
            timelineSubjectLabel = string.IsNullOrWhiteSpace(timelineSubjectLabel) ? null : timelineSubjectLabel,
            timelineKey = string.IsNullOrWhiteSpace(timelineEventKey) ? null : timelineEventKey,
            timelineSubjectItem = timelineSubjectItem is null ? null : DescribeItem(timelineSubjectItem),
            matchedFrames = anchor.MatchedFrames
                .OrderByDescending(item => item.Delta)
                .ThenBy(item => item.StartOffset)
                .Take(8)
                .Select(DescribeFrame)
                .ToArray(),
            releasedCount,
            nextPendingItem = nextPendingItem is null ? null : DescribeItem(nextPendingItem)
        });
    }

    /// <summary>
    /// Logs one reveal decision for a timeline item, with origin naming the code path that produced
    /// it. It is the widest record kind and includes a full snapshot of the item.
    /// </summary>
    internal void WriteReleaseDecision(string battleId, string segmentId, BattleRevealDecision decision, string origin)
    {
        // Each TimeSpan goes to whole milliseconds by a long cast, which truncates (1234.9 ms
        // gives 1234), and a missing optional TimeSpan gives null. Negative ordinals and
        // occurrences of zero or less become null. preCombatShipNameRevealBlocked is true only for
        // reason NoVisibleClaim together with the exact, case-sensitive origin
        // "FinalFlushAtBattleResultOnly"; otherwise it is null, never false. crossSlotRejected is
        // likewise true or null. selectedAt is a second wall-clock read, taken after recordedAt.
        Write(new
        {
            kind = "release-decision",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            origin,
            reason = decision.Reason.ToString(),
            eventAt = (long)decision.At.TotalMilliseconds,
            waitMilliseconds = (long)decision.At.TotalMilliseconds,
            anchorSignalKey = decision.AnchorSignalKey,
            anchorSubtask = decision.AnchorSubtask,
            cursorBefore = decision.CursorBefore >= 0 ? decision.CursorBefore : (int?)null,
            cursorAfter = decision.CursorAfter >= 0 ? decision.CursorAfter : (int?)null,
            presentationOrdinal = decision.PresentationOrdinal >= 0 ? decision.PresentationOrdinal : (int?)null,
            ruleId = NullIfEmpty(decision.RuleId),
            stepKind = NullIfEmpty(decision.StepKind),
            visibility = NullIfEmpty(decision.Visibility),
            releaseDecision = NullIfEmpty(decision.ReleaseDecision),
            releaseReason = NullIfEmpty(decision.ReleaseReason),
            preCombatShipNameRevealBlocked = decision.Reason == BattleRevealReason.NoVisibleClaim &&
                                             string.Equals(origin, "FinalFlushAtBattleResultOnly", StringComparison.Ordinal)
                ? true
                : (bool?)null,
            canonicalSlotName = NullIfEmpty(decision.CanonicalSlotName),
            canonicalSlotOccurrence = decision.CanonicalSlotOccurrence > 0 ? decision.CanonicalSlotOccurrence : (int?)null,
            releaseUnit = NullIfEmpty(decision.ReleaseUnit),
            deterministicChainId = NullIfEmpty(decision.DeterministicChainId),
            deterministicChainStartOrdinal = decision.DeterministicChainStartOrdinal >= 0 ? decision.DeterministicChainStartOrdinal : (int?)null,
            deterministicChainUpperBoundOrdinal = decision.DeterministicChainUpperBoundOrdinal >= 0 ? decision.DeterministicChainUpperBoundOrdinal : (int?)null,
            deterministicChainCanonicalSlot = NullIfEmpty(decision.DeterministicChainCanonicalSlot),
            deterministicChainCanonicalSlotOccurrence = decision.DeterministicChainCanonicalSlotOccurrence > 0 ? decision.DeterministicChainCanonicalSlotOccurrence : (int?)null,
            releaseCandidateOrdinal = decision.ReleaseCandidateOrdinal >= 0 ? decision.ReleaseCandidateOrdinal : (int?)null,
            releaseCandidateCanonicalSlot = NullIfEmpty(decision.ReleaseCandidateCanonicalSlot),
            crossSlotRejected = decision.CrossSlotRejected ? true : (bool?)null,
            activeArmKey = NullIfEmpty(decision.ActiveArmKey),
            lockedEventKey = NullIfEmpty(decision.LockedEventKey),
            launchObservedAt = decision.LaunchObservedAt.HasValue ? (long?)decision.LaunchObservedAt.Value.TotalMilliseconds : null,
            nativeDamageObservedAt = decision.NativeDamageObservedAt.HasValue ? (long?)decision.NativeDamageObservedAt.Value.TotalMilliseconds : null,
            notBefore = decision.NotBefore.HasValue ? (long?)decision.NotBefore.Value.TotalMilliseconds : null,
            dueAt = decision.DueAt.HasValue ? (long?)decision.DueAt.Value.TotalMilliseconds : null,
            airBattleSlotStartAt = decision.AirBattleSlotStartAt.HasValue ? (long?)decision.AirBattleSlotStartAt.Value.TotalMilliseconds : null,
            airBattleChainStartAt = decision.AirBattleChainStartAt.HasValue ? (long?)decision.AirBattleChainStartAt.Value.TotalMilliseconds : null,
            airBattleAircraftFlightAt = decision.AirBattleAircraftFlightAt.HasValue ? (long?)decision.AirBattleAircraftFlightAt.Value.TotalMilliseconds : null,
            airBattleSeikuAt = decision.AirBattleSeikuAt.HasValue ? (long?)decision.AirBattleSeikuAt.Value.TotalMilliseconds : null,
            airBattleDamageDueAt = decision.AirBattleDamageDueAt.HasValue ? (long?)decision.AirBattleDamageDueAt.Value.TotalMilliseconds : null,
            catalogDurationMs = decision.DurationMs,
            durationSource = NullIfEmpty(decision.DurationSource),
            resolvedAttackCatalogId = NullIfEmpty(decision.ResolvedAttackCatalogId),
            selectedAt = DateTimeOffset.Now,
            timelineSubjectKey = string.IsNullOrWhiteSpace(decision.TimelineSubjectKey) ? null : decision.TimelineSubjectKey,
            timelineSubjectLabel = string.IsNullOrWhiteSpace(decision.TimelineSubjectLabel) ? null : decision.TimelineSubjectLabel,
            timelineEventKey = string.IsNullOrWhiteSpace(decision.TimelineEventKey) ? null : decision.TimelineEventKey,
            itemSnapshot = DescribeItem(decision.Item)
        });
    }

    /// <summary>
    /// Logs a trace of the deterministic tail chain, whose kind depends on whether the trace
    /// rejected a cross-slot candidate.
    /// </summary>
    internal void WriteDeterministicTailTrace(string battleId, string segmentId, BattleDeterministicTailTrace trace)
    {
        // Unlike the release-decision record, ordinals, slot fields and crossSlotRejected are
        // copied as they are, without turning sentinel values into null, so a false flag or a
        // negative ordinal appears literally. Only the key and duration strings go through
        // NullIfEmpty.
        Write(new
        {
            kind = trace.CrossSlotRejected ? "deterministic-cross-slot-rejected" : "deterministic-tail-trace",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            deterministicChainId = trace.DeterministicChainId,
            deterministicChainStartOrdinal = trace.DeterministicChainStartOrdinal,
            deterministicChainUpperBoundOrdinal = trace.DeterministicChainUpperBoundOrdinal,
            deterministicChainCanonicalSlot = trace.DeterministicChainCanonicalSlot,
            deterministicChainCanonicalSlotOccurrence = trace.DeterministicChainCanonicalSlotOccurrence,
            releaseCandidateOrdinal = trace.ReleaseCandidateOrdinal,
            releaseCandidateCanonicalSlot = trace.ReleaseCandidateCanonicalSlot,
            crossSlotRejected = trace.CrossSlotRejected,
            activeArmKey = NullIfEmpty(trace.ActiveArmKey),
            lockedEventKey = NullIfEmpty(trace.LockedEventKey),
            launchObservedAt = trace.LaunchObservedAt.HasValue ? (long?)trace.LaunchObservedAt.Value.TotalMilliseconds : null,
            nativeDamageObservedAt = trace.NativeDamageObservedAt.HasValue ? (long?)trace.NativeDamageObservedAt.Value.TotalMilliseconds : null,
            notBefore = trace.NotBefore.HasValue ? (long?)trace.NotBefore.Value.TotalMilliseconds : null,
            dueAt = trace.DueAt.HasValue ? (long?)trace.DueAt.Value.TotalMilliseconds : null,
            airBattleSlotStartAt = trace.AirBattleSlotStartAt.HasValue ? (long?)trace.AirBattleSlotStartAt.Value.TotalMilliseconds : null,
            airBattleChainStartAt = trace.AirBattleChainStartAt.HasValue ? (long?)trace.AirBattleChainStartAt.Value.TotalMilliseconds : null,
            airBattleAircraftFlightAt = trace.AirBattleAircraftFlightAt.HasValue ? (long?)trace.AirBattleAircraftFlightAt.Value.TotalMilliseconds : null,
            airBattleSeikuAt = trace.AirBattleSeikuAt.HasValue ? (long?)trace.AirBattleSeikuAt.Value.TotalMilliseconds : null,
            airBattleDamageDueAt = trace.AirBattleDamageDueAt.HasValue ? (long?)trace.AirBattleDamageDueAt.Value.TotalMilliseconds : null,
            catalogDurationMs = trace.DurationMs,
            durationSource = NullIfEmpty(trace.DurationSource),
            resolvedAttackCatalogId = NullIfEmpty(trace.ResolvedAttackCatalogId),
            releaseAtMilliseconds = (long)trace.ReleaseTimestamp.TotalMilliseconds,
            releaseReason = trace.ReleaseReason
        });
    }

    /// <summary>
    /// Logs the exact text line appended to the UI for an item, in the segment it was appended
    /// under.
    /// </summary>
    internal void WriteUiAppend(BattleSegment segment, BattleTimelineItem item, string line)
    {
        // appendedAt and uiAppendElapsedMilliseconds are separate reads from recordedAt and
        // elapsedMilliseconds, so they can differ from them slightly. battleId is taken from the
        // item, not the segment.
        Write(new
        {
            kind = "ui-append",
            recordedAt = DateTimeOffset.Now,
            appendedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            uiAppendElapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId = item.BattleId,
            segmentId = segment.SegmentId,
            segmentKind = segment.Kind.ToString(),
            item = DescribeItem(item),
            appended = line
        });
    }

    /// <summary>
    /// Logs an item that was kept out of the UI, with the caller's reason and a full item snapshot.
    /// </summary>
    internal void WriteUiSuppressed(BattleSegment segment, BattleTimelineItem item, string reason)
    {
        Write(new
        {
            kind = "ui-suppressed",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId = item.BattleId,
            segmentId = segment.SegmentId,
            segmentKind = segment.Kind.ToString(),
            reason,
            item = DescribeItem(item)
        });
    }

    /// <summary>
    /// Logs a guard that dropped a stale input, recording the source ids beside the active ones so
    /// a mismatch can be read directly from one line.
    /// </summary>
    internal void WriteStaleGuardRejection(
        string guard,
        string reason,
        string? sourceBattleId,
        string? sourceSegmentId,
        string? activeBattleId = null,
        string? activeSegmentId = null,
        string? sessionId = null,
        string? activeSessionId = null,
        BattleTimelineItem? item = null)
    {
        // Blank ids become null, and item is described only when one was passed.
        Write(new
        {
            kind = "stale-guard-rejection",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            guard,
            reason,
            sourceBattleId = NullIfEmpty(sourceBattleId),
            sourceSegmentId = NullIfEmpty(sourceSegmentId),
            activeBattleId = NullIfEmpty(activeBattleId),
            activeSegmentId = NullIfEmpty(activeSegmentId),
            sessionId = NullIfEmpty(sessionId),
            activeSessionId = NullIfEmpty(activeSessionId),
            item = item is null ? null : DescribeItem(item)
        });
    }

    /// <summary>
    /// Logs the teardown of a live session and how many pending timeline tasks the caller
    /// cancelled.
    /// </summary>
    internal void WriteLiveSessionCleanup(
        string battleId,
        string segmentId,
        string sessionId,
        string reason,
        int cancelledTimelineTasks)
    {
        // The three trailing flags are constants. This method only records the teardown steps and
        // neither performs nor checks them.
        Write(new
        {
            kind = "live-session-cleanup",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            sessionId,
            reason,
            cancelledTimelineTasks,
            coveragePollingStopRequested = true,
            owningLiveSessionClosed = true,
            timelineQueueReset = true
        });
    }

    /// <summary>
    /// Logs a state change of the damage-number probe, with the session's current expectation, or
    /// nulls when no session is given.
    /// </summary>
    internal void WritePixiDamageNumberProbeState(
        BattleTimelineCoverageSessionSnapshot? session,
        string state,
        string? reason)
    {
        // The property pattern yields null both when session is null and when its
        // ExpectedNextOrdinal is negative. expectedAnchorPhases becomes an empty array when
        // missing, so this record always has a list, whereas the coverage ingress record writes
        // null instead.
        Write(new
        {
            kind = "pixi-damage-number-probe-state",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId = session?.BattleId,
            segmentId = session?.SegmentId,
            sessionId = session?.SessionId,
            state,
            reason = NullIfEmpty(reason),
            requestedOrdinal = session is { ExpectedNextOrdinal: >= 0 } ? session.ExpectedNextOrdinal : (int?)null,
            requestedPhase = NullIfEmpty(session?.ExpectedPhase),
            requestedSource = NullIfEmpty(session?.ExpectedSource),
            expectedAnchorPhases = session?.ExpectedAnchorPhases ?? Array.Empty<string>()
        });
    }

    /// <summary>
    /// Logs a skipped action-start banner lookup, with the attacker and burst details seen and the
    /// expectation it was checked against. Nullable numbers are written as given, including null.
    /// </summary>
    internal void WritePixiBannerLookupActionStartSkip(
        string battleId,
        string segmentId,
        string reason,
        string role,
        string side,
        int slot,
        string? argumentType,
        long? burstSeq,
        int? burstOrder,
        int? attackerMemberShipId,
        int? attackerMasterShipId,
        int? expectedOrdinal,
        string? expectedPhase,
        string? expectedStepKind,
        string? expectedRuleId,
        string? expectedSubjectKey)
    {
        // Only the string fields are normalized with NullIfEmpty. role, side and reason are
        // written as passed, even when blank.
        Write(new
        {
            kind = "pixi-banner-lookup-action-start-skip",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            reason,
            role,
            side,
            slot,
            argumentType = NullIfEmpty(argumentType),
            burstSeq,
            burstOrder,
            attackerMemberShipId,
            attackerMasterShipId,
            expectedOrdinal,
            expectedPhase = NullIfEmpty(expectedPhase),
            expectedStepKind = NullIfEmpty(expectedStepKind),
            expectedRuleId = NullIfEmpty(expectedRuleId),
            expectedSubjectKey = NullIfEmpty(expectedSubjectKey)
        });
    }

    /// <summary>
    /// Logs live anchor signals skipped because they were too old. count is how many were skipped
    /// out of totalCount, and maxAgeMs is the oldest age seen.
    /// </summary>
    internal void WritePixiLiveAnchorFreshnessSkip(
        string battleId,
        string segmentId,
        string signalKind,
        string reason,
        int count,
        long maxAgeMilliseconds,
        double thresholdMilliseconds,
        int totalCount,
        string? sampleRole)
    {
        // The threshold is rounded to a whole millisecond with Math.Round's default
        // round-half-to-even, so 12.5 becomes 12 and 13.5 becomes 14.
        Write(new
        {
            kind = "pixi-live-anchor-freshness-skip",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            signalKind,
            reason,
            count,
            maxAgeMs = maxAgeMilliseconds,
            thresholdMs = (long)Math.Round(thresholdMilliseconds),
            totalCount,
            sampleRole = NullIfEmpty(sampleRole)
        });
    }

    /// <summary>
    /// Logs a phase-boundary hint from the flow source that was not acted on, with the phase it
    /// pointed to.
    /// </summary>
    internal void WritePixiPhaseBoundaryHintSkip(
        string battleId,
        string segmentId,
        string flowSource,
        string hintedPhase,
        string? damageTargetKey,
        string reason)
    {
        Write(new
        {
            kind = "pixi-phase-boundary-hint-skip",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            flowSource,
            hintedPhase,
            damageTargetKey = NullIfEmpty(damageTargetKey),
            reason
        });
    }

    /// <summary>
    /// Logs a gate decision on damage animation for a ship CG cut-in, setting the expected target
    /// beside what was observed visually and any action start still pending.
    /// </summary>
    internal void WriteShipCgCutinDamageAnimationGate(
        string battleId,
        string segmentId,
        string action,
        string reason,
        int expectedOrdinal,
        string? expectedPhase,
        string? expectedStepKind,
        string? expectedRuleId,
        string? expectedTargetSide,
        int? expectedTargetSlot,
        int? expectedTargetMasterShipId,
        int? expectedTargetMemberShipId,
        string? observedInstanceKey,
        string? observedVisualSide,
        int? observedVisualMasterShipId,
        int? pendingActionStartOrdinal,
        string? pendingActionStartRuleId)
    {
        // expectedOrdinal is written as passed, including negative values. Only string fields
        // become null when blank.
        Write(new
        {
            kind = "ship-cg-cutin-damage-animation-gate",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            action,
            reason,
            expectedOrdinal,
            expectedPhase = NullIfEmpty(expectedPhase),
            expectedStepKind = NullIfEmpty(expectedStepKind),
            expectedRuleId = NullIfEmpty(expectedRuleId),
            expectedTargetSide = NullIfEmpty(expectedTargetSide),
            expectedTargetSlot,
            expectedTargetMasterShipId,
            expectedTargetMemberShipId,
            observedInstanceKey = NullIfEmpty(observedInstanceKey),
            observedVisualSide = NullIfEmpty(observedVisualSide),
            observedVisualMasterShipId,
            pendingActionStartOrdinal,
            pendingActionStartRuleId = NullIfEmpty(pendingActionStartRuleId)
        });
    }

    /// <summary>
    /// Stores the probe's raw JSON result next to the summary written by
    /// WritePixiDamageNumberProbe.
    /// </summary>
    internal void WritePixiDamageNumberProbeRaw(
        BattleTimelineCoverageSessionSnapshot? session,
        PixiDamageNumberProbeObservation observation)
    {
        // A blank result writes no record at all, which is the one path in this class where a call
        // produces nothing.
        if (string.IsNullOrWhiteSpace(observation.ResultJson))
        {
            return;
        }

        // resultJson is kept as a string, so it serializes as escaped JSON text inside the record,
        // not as a nested object.
        Write(new
        {
            kind = "pixi-damage-number-probe-raw",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId = session?.BattleId,
            segmentId = session?.SegmentId,
            sessionId = session?.SessionId,
            partial = observation.IsPartialPush,
            resultJson = observation.ResultJson
        });
    }

    /// <summary>
    /// Writes the counters and role lists of one damage-number probe observation, with the
    /// session's current expectation.
    /// </summary>
    internal void WritePixiDamageNumberProbe(
        BattleTimelineCoverageSessionSnapshot? session,
        PixiDamageNumberProbeObservation observation)
    {
        // recordedAt is the observation's own ObservedAt instead of the time of writing, while
        // timestampTicks and elapsedMilliseconds are still read at writing. resultJsonLength is 0
        // for a blank result.
        Write(new
        {
            kind = "pixi-damage-number-probe",
            recordedAt = observation.ObservedAt,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId = session?.BattleId,
            segmentId = session?.SegmentId,
            sessionId = session?.SessionId,
            requestedOrdinal = session is { ExpectedNextOrdinal: >= 0 } ? session.ExpectedNextOrdinal : (int?)null,
            requestedPhase = NullIfEmpty(session?.ExpectedPhase),
            requestedSource = NullIfEmpty(session?.ExpectedSource),
            expectedAnchorPhases = session?.ExpectedAnchorPhases ?? Array.Empty<string>(),
            targetCount = observation.TargetCount,
            candidateTargetCount = observation.CandidateTargetCount,
            candidateCount = observation.CandidateCount,
            activeBannerCount = observation.ActiveBannerCount,
            tweenSampleCount = observation.TweenSampleCount,
            tweenTargetCount = observation.TweenTargetCount,
            tweenSampleOverflowCount = observation.TweenSampleOverflowCount,
            sceneVisualCandidateCount = observation.SceneVisualCandidateCount,
            sceneVisualCandidateOverflowCount = observation.SceneVisualCandidateOverflowCount,
            bannerLookupCount = observation.BannerLookupCount,
            bannerLookupOverflowCount = observation.BannerLookupOverflowCount,
            fallbackActiveCount = observation.FallbackActiveCount,
            tweenEventOverflowCount = observation.TweenEventOverflowCount,
            tweenEventBufferCount = observation.TweenEventBufferCount,
            tweenEventFilteredDropCount = observation.TweenEventFilteredDropCount,
            tweenEventDrainDropCount = observation.TweenEventDrainDropCount,
            activeBannerRoles = observation.ActiveBannerRoles,
            tweenSampleRoles = observation.TweenSampleRoles,
            bannerLookupRoles = observation.BannerLookupRoles,
            fallbackReasons = observation.FallbackReasons,
            probeErrorCount = observation.ProbeErrorCount,
            error = NullIfEmpty(observation.Error),
            resultJsonLength = string.IsNullOrWhiteSpace(observation.ResultJson) ? 0 : observation.ResultJson.Length,
            resultJsonStored = true
        });
    }

    /// <summary>
    /// Logs what pacing did with a reveal decision. action names the step, and trigger optionally
    /// names the decision that caused it.
    /// </summary>
    internal void WritePacingDecision(
        string battleId,
        string segmentId,
        BattleRevealDecision decision,
        string action,
        string reason,
        BattleRevealDecision? trigger = null)
    {
        // emittedAtMilliseconds and waitMs are filled only when action is exactly "emit"
        // (ordinal), and are null otherwise. waitMs is current elapsed minus decision.At in whole
        // milliseconds; for example, elapsed 5200 and At 4800 ms give 400. It is negative if At
        // lies ahead. eventAt and elapsedProgramMs carry the same value.
        Write(new
        {
            kind = "pacing-decision",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            emittedAtMilliseconds = string.Equals(action, "emit", StringComparison.Ordinal)
                ? CurrentElapsedMilliseconds()
                : (long?)null,
            battleId,
            segmentId,
            action,
            reason,
            eventAt = (long)decision.At.TotalMilliseconds,
            elapsedProgramMs = (long)decision.At.TotalMilliseconds,
            presentationOrdinal = decision.PresentationOrdinal >= 0 ? decision.PresentationOrdinal : (int?)null,
            ruleId = NullIfEmpty(decision.RuleId),
            stepKind = NullIfEmpty(decision.StepKind),
            visibility = NullIfEmpty(decision.Visibility),
            releaseDecision = NullIfEmpty(decision.ReleaseDecision),
            releaseReason = NullIfEmpty(decision.ReleaseReason),
            anchorSignalKey = decision.AnchorSignalKey,
            anchorSubtask = decision.AnchorSubtask,
            timelineSubject = string.IsNullOrWhiteSpace(decision.TimelineSubjectKey) ? null : decision.TimelineSubjectKey,
            timelineSubjectLabel = string.IsNullOrWhiteSpace(decision.TimelineSubjectLabel) ? null : decision.TimelineSubjectLabel,
            timelineKey = string.IsNullOrWhiteSpace(decision.TimelineEventKey) ? null : decision.TimelineEventKey,
            canonicalSlotName = NullIfEmpty(decision.CanonicalSlotName),
            canonicalSlotOccurrence = decision.CanonicalSlotOccurrence > 0 ? decision.CanonicalSlotOccurrence : (int?)null,
            releaseUnit = NullIfEmpty(decision.ReleaseUnit),
            notBefore = decision.NotBefore.HasValue ? (long?)decision.NotBefore.Value.TotalMilliseconds : null,
            dueAt = decision.DueAt.HasValue ? (long?)decision.DueAt.Value.TotalMilliseconds : null,
            waitMs = string.Equals(action, "emit", StringComparison.Ordinal)
                ? (long?)(CurrentElapsedMilliseconds() - (long)decision.At.TotalMilliseconds)
                : null,
            durationSource = NullIfEmpty(decision.DurationSource),
            resolvedAttackCatalogId = NullIfEmpty(decision.ResolvedAttackCatalogId),
            itemSnapshot = DescribeItem(decision.Item),
            triggerItemSnapshot = trigger is null ? null : DescribeItem(trigger.Item),
            triggerEventAt = trigger is null ? (long?)null : (long)trigger.At.TotalMilliseconds
        });
    }

    /// <summary>
    /// Logs a stuck-damage watchdog that chose not to fire, with how long the ordinal had been
    /// stuck and how many cut-in instances were seen.
    /// </summary>
    internal void WriteStuckDamageWatchdogSuppressed(
        string battleId,
        string segmentId,
        int presentationOrdinal,
        string suppressReason,
        long stuckMilliseconds,
        int shipCgCutinSeenInstanceCount)
    {
        Write(new
        {
            kind = "stuck-damage-watchdog-suppressed",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            presentationOrdinal,
            suppressReason,
            stuckMs = stuckMilliseconds,
            shipCgCutinSeenInstanceCount
        });
    }

    /// <summary>
    /// Attaches recent probe summaries to a watchdog event for one presentation ordinal, so the log
    /// shows what the probe reported while it was stuck.
    /// </summary>
    internal void WriteWatchdogProbeContext(
        string battleId,
        string segmentId,
        string watchdogKind,
        int presentationOrdinal,
        long stuckMilliseconds,
        IReadOnlyList<string> recentProbeSummaries)
    {
        Write(new
        {
            kind = "watchdog-probe-context",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            watchdogKind,
            presentationOrdinal,
            stuckMs = stuckMilliseconds,
            recentProbeSummaries
        });
    }

    /// <summary>
    /// Marks a boundary flush of a given kind, with no items. Item detail comes from the drain and
    /// safety-flush records.
    /// </summary>
    internal void WriteBoundaryFlush(string battleId, string segmentId, string boundaryKind)
    {
        Write(new
        {
            kind = "boundary-flush",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            boundaryKind
        });
    }

    /// <summary>
    /// Logs the items flushed when a segment closed, and whether pacing must drain before the next
    /// segment may append.
    /// </summary>
    internal void WriteSegmentCloseDrain(
        string battleId,
        string closedSegmentId,
        string closedSegmentKind,
        string boundaryKind,
        string segmentCloseReason,
        IReadOnlyList<BattleRevealDecision> decisions,
        bool pacingDrainBeforeNextSegment,
        bool nextSegmentAppendBlockedUntilPreviousDrain)
    {
        // presentationOrdinalsFlushed keeps distinct non-negative ordinals in first-seen order.
        // flushReasons are the distinct "source" tags of the flushed events. Canonical slots are
        // written as name#occurrence with the invariant culture, so slot A with occurrence 2 is
        // "A#2" under any locale; decisions without a slot name are left out. previousSegmentId
        // repeats closedSegmentId, and boundaryFlushedBeforeClose is a constant.
        Write(new
        {
            kind = "segment-close-drain",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            closedSegmentId,
            boundaryKind,
            boundaryFlushedBeforeClose = true,
            segmentCloseReason,
            previousSegmentId = closedSegmentId,
            closedSegmentKind,
            presentationOrdinalsFlushed = decisions
                .Where(decision => decision.PresentationOrdinal >= 0)
                .Select(decision => decision.PresentationOrdinal)
                .Distinct()
                .ToArray(),
            flushReasons = decisions
                .Select(decision => GetTagValue(decision.Item.Event, "source"))
                .Where(source => !string.IsNullOrWhiteSpace(source))
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            expectedCanonicalSlotsFlushed = decisions
                .Select(decision => string.IsNullOrWhiteSpace(decision.CanonicalSlotName)
                    ? null
                    : decision.CanonicalSlotName + "#" +
                      decision.CanonicalSlotOccurrence.ToString(CultureInfo.InvariantCulture))
                .Where(slot => !string.IsNullOrWhiteSpace(slot))
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            pacingDrainBeforeNextSegment,
            nextSegmentAppendBlockedUntilPreviousDrain,
            flushedItemCount = decisions.Count,
            flushedItems = decisions.Select(decision => DescribeItem(decision.Item)).ToArray()
        });
    }

    /// <summary>
    /// Logs a safety flush that released items still missing when the anchor's phase advanced past
    /// them.
    /// </summary>
    internal void WritePhaseAdvanceSafetyFlush(
        string battleId,
        string segmentId,
        BattleTimelineCoverageAnchorMatch anchor,
        long offsetMilliseconds,
        BattleTimelineItem? previousPendingItem,
        IReadOnlyList<BattleRevealDecision> decisions)
    {
        // cursorBefore comes from the first decision, and cursorAfter and nextPendingOrdinal from
        // the last, so with no decisions all three are null. The timeline subject and key fields
        // also come from the first decision only. releasedPhase repeats phase, and
        // releasedWaitKind repeats the anchor's signal key.
        Write(new
        {
            kind = "phase-advance-safety",
            recordedAt = DateTimeOffset.Now,
            timestampTicks = CurrentTimestamp(),
            elapsedMilliseconds = CurrentElapsedMilliseconds(),
            battleId,
            segmentId,
            anchorId = anchor.AnchorId,
            subtask = anchor.Subtask,
            phase = anchor.Phase.ToString(),
            offsetMilliseconds,
            signalKey = anchor.SignalKey,
            cursorBefore = decisions.FirstOrDefault()?.CursorBefore,
            cursorAfter = decisions.LastOrDefault()?.CursorAfter,
            nextPendingOrdinal = decisions.LastOrDefault()?.CursorAfter,
            releasedPhase = anchor.Phase.ToString(),
            releasedWaitKind = anchor.SignalKey,
            reason = "flushed-missing-until-phase-boundary",
            idempotentReleaseReason = "phase-advance-safety",
            presentationOrdinalsFlushed = decisions
                .Where(decision => decision.PresentationOrdinal >= 0)
                .Select(decision => decision.PresentationOrdinal)
                .Distinct()
                .ToArray(),
            timelineSubject = decisions.FirstOrDefault()?.TimelineSubjectKey,
            timelineSubjectLabel = decisions.FirstOrDefault()?.TimelineSubjectLabel,
            timelineKey = decisions.FirstOrDefault()?.TimelineEventKey,
            flushedItemCount = decisions.Count,
            previousPendingItem = previousPendingItem is null ? null : DescribeItem(previousPendingItem),
            flushedItems = decisions.Select(decision => DescribeItem(decision.Item)).ToArray()
        });
    }

    /// <summary>
    /// Single exit point for every record: a record goes to the file sink when a path is set, then
    /// to the bundle writer when one is set.
    /// </summary>
    private void Write(object record)
    {
        try
        {
            // The path check happens on every call, so a writer with no path stays usable as a
            // bundle-only logger.
            if (!string.IsNullOrWhiteSpace(path))
            {
                queuedWriter.Enqueue(path, record);
            }

            // Any exception from either sink is swallowed, so logging never fails the calling
            // battle code. If Enqueue throws, the bundle append for that record is skipped as
            // well.
            battleLogBundleWriter?.AppendFlowRecord(record);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Awaits the file writer's flush first and then the bundle writer's, so when this completes
    /// both have been asked to persist what was passed to Write before the call.
    /// </summary>
    public async ValueTask FlushAsync()
    {
        await queuedWriter.FlushAsync().ConfigureAwait(false);
        // The bundle writer is optional, so it is flushed only when one was supplied.
        if (battleLogBundleWriter is not null)
        {
            await battleLogBundleWriter.FlushAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Blocking counterpart of FlushAsync, with the same order of sinks.
    /// </summary>
    public void Flush()
    {
        queuedWriter.Flush();
        battleLogBundleWriter?.Flush();
    }

    /// <summary>
    /// Disposes the queued file writer.
    /// </summary>
    public ValueTask DisposeAsync()
        => queuedWriter.DisposeAsync();

    /// <summary>
    /// Raw tick count in the provider's own frequency, not in TimeSpan ticks, so it only compares
    /// with other readings from the same provider.
    /// </summary>
    private long CurrentTimestamp()
        => timeProvider.GetTimestamp();

    /// <summary>
    /// Converts ticks since originTimestamp to milliseconds and truncates the fraction by the cast,
    /// so 25.9 ms is written as 25.
    /// </summary>
    private long CurrentElapsedMilliseconds()
        => (long)timeProvider.GetElapsedTime(originTimestamp).TotalMilliseconds;

    /// <summary>
    /// Flattens a timeline item and its event into one object. Each tag that is absent gives a null
    /// field rather than an omitted one, so every item snapshot has the same set of keys. Attacker
    /// and target are null when the event has none.
    /// </summary>
    private static object DescribeItem(BattleTimelineItem item)
    {
        var @event = item.Event;
        return new
        {
            seq = item.Seq,
            phase = item.Phase.ToString(),
            timingRuleId = item.TimingRuleId,
            releaseOffsetMilliseconds = (long)item.ReleaseOffset.TotalMilliseconds,
            eventSeq = @event.Seq,
            source = GetTagValue(@event, "source"),
            information = GetTagValue(@event, "info"),
            timelineRole = GetTagValue(@event, "timelineRole"),
            timingSubtask = GetTagValue(@event, "timingSubtask"),
            friendlySearchResult = GetTagValue(@event, "friendlySearchResult"),
            enemySearchResult = GetTagValue(@event, "enemySearchResult"),
            attackKind = GetTagValue(@event, "attackKind"),
            attackIndex = GetTagValue(@event, "attackIndex"),
            subHitIndex = GetTagValue(@event, "subHitIndex"),
            actionApi = GetTagValue(@event, "actionApi"),
            specialType = GetTagValue(@event, "specialType"),
            aaciKind = GetTagValue(@event, "aaciKind"),
            aaciShipIndex = GetTagValue(@event, "aaciShipIndex"),
            airBaseIndex = GetTagValue(@event, "airBaseIndex"),
            airAttackStage = GetTagValue(@event, "airAttackStage"),
            airAttackKind = GetTagValue(@event, "airAttackKind"),
            airState = GetTagValue(@event, "airState"),
            airStateLabel = GetTagValue(@event, "airStateLabel"),
            supportKind = GetTagValue(@event, "supportKind"),
            nightEquipment = GetTagValue(@event, "nightEquipment"),
            damageState = GetTagValue(@event, "damageState"),
            damageStateBefore = GetTagValue(@event, "damageStateBefore"),
            damageStateChanged = GetTagValue(@event, "damageStateChanged"),
            damageAnimation = GetTagValue(@event, "damageAnimation"),
            attacker = DescribeCombatant(@event.Attacker),
            target = DescribeCombatant(@event.Target),
            damage = @event.Damage,
            hpBefore = @event.HpBefore,
            hpAfter = @event.HpAfter,
            critical = @event.Critical,
            miss = @event.Miss,
            sunk = @event.Sunk
        };
    }

    private static object? JsonPayloadOrRaw(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return json;
        }
    }

    /// <summary>
    /// Shape for an anchor's matched frame hit, with the same fields as the coverage-frame shape
    /// except the script label.
    /// </summary>
    private static object DescribeFrame(BattleTimelineCoverageFrameHit frame)
        => new
        {
            functionName = frame.FunctionName,
            scriptUrl = frame.ScriptUrl,
            scriptId = frame.ScriptId,
            scriptSha256 = frame.ScriptSha256,
            startOffset = frame.StartOffset,
            endOffset = frame.EndOffset,
            delta = frame.Delta,
            count = frame.Count
        };

    /// <summary>
    /// Shape for a raw coverage frame in the ingress record. It includes the script label that
    /// DescribeFrame does not.
    /// </summary>
    private static object DescribeCoverageFrame(V8MainScriptCoverageFrame frame)
        => new
        {
            functionName = frame.FunctionName,
            scriptLabel = frame.ScriptLabel,
            scriptUrl = frame.ScriptUrl,
            scriptId = frame.ScriptId,
            scriptSha256 = frame.ScriptSha256,
            startOffset = frame.StartOffset,
            endOffset = frame.EndOffset,
            delta = frame.Delta,
            count = frame.Count
        };

    /// <summary>
    /// Returns null for a missing combatant, so one-sided events such as those without an attacker
    /// still serialize. Enum values are written by name.
    /// </summary>
    private static object? DescribeCombatant(CombatantRef? combatant)
        => combatant is null
            ? null
            : new
            {
                side = combatant.Side.ToString(),
                fleetRole = combatant.FleetRole.ToString(),
                slot = combatant.Slot,
                displayName = combatant.DisplayName,
                masterShipId = combatant.MasterShipId,
                memberShipId = combatant.MemberShipId,
                shipTypeId = combatant.ShipTypeId,
                shipClassId = combatant.ShipClassId
            };

    /// <summary>
    /// Missing keys give null instead of throwing, which lets DescribeItem ask for any tag on every
    /// event.
    /// </summary>
    private static string? GetTagValue(BattleEvent battleEvent, string key)
        => battleEvent.Tags.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Treats whitespace-only strings as empty too, so "  " is written as null and never as a blank
    /// value.
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
