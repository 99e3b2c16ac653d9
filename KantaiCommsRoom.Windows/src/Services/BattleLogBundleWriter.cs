/*
 * Routes observed game API responses, parsed battle segments, battle results, V8 diagnostic
 * captures and replay flow records into one JSONL file per engagement. Every recording or closing
 * method takes one lock, resolves an engagement id from the active state or from the
 * battle-id-to-engagement map, gets or creates that engagement's file state, and enqueues an
 * envelope carrying a global sequence number to QueuedJsonlFileWriter. Creating a file state
 * writes a battle-log-start header first. A map-node response is held pending and written just
 * ahead of the next battle segment. Engagements close on a new map node, a battle result, the port
 * screen, an idle timeout or app close; each close writes an engagement-close record and clears
 * the active state.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using KantaiCommsRoom.Core.Battle.Data;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Writes battle bundles as append-only JSONL. The file format is intentionally
/// easy to grep, stream, salvage after a crash, and regenerate reports from.
/// </summary>
public sealed class BattleLogBundleWriter : IAsyncDisposable
{
    /// <summary>
    /// Handed to the queued writer below, so every record in every file is serialized with these
    /// same settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Compact continuous JSONL stays grep-friendly while avoiding one file-ish write
        // per field. QueuedJsonlFileWriter supplies the line separator.
        WriteIndented = false,
    };

    /// <summary>
    /// Folder for the per-engagement .jsonl files; GetOrCreateState creates it when the first file
    /// is opened, not the constructor.
    /// </summary>
    private readonly string directory;
    /// <summary>
    /// Invoked only when a new file is opened, to embed runtime metadata in its battle-log-start
    /// header; CaptureRuntimeSnapshot absorbs any exception it throws.
    /// </summary>
    private readonly Func<BattleLogBundleRuntimeSnapshot?> runtimeSnapshotProvider;
    /// <summary>
    /// Guards the dictionaries, the pending node, all active fields and recordSequence; every
    /// method that reads or changes them enters this lock.
    /// </summary>
    private readonly Lock lockObject = new();
    private readonly QueuedJsonlFileWriter queuedWriter = new(JsonOptions);
    /// <summary>
    /// Keyed by engagement id; once an entry exists, later records reuse its path and no second
    /// start header is written for that engagement.
    /// </summary>
    private readonly Dictionary<string, BattleFileState> battleFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Remembers which engagement each segment's battle id was filed under, so results, coverage,
    /// traces and flow records that arrive later with that battle id reach the same file even after
    /// the active engagement has changed or closed.
    /// </summary>
    private readonly Dictionary<string, string> battleEngagementIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Held until the next battle segment writes it; a second map response before any battle
    /// replaces it, and writing it clears it.
    /// </summary>
    private PendingMapNode? pendingMapNode;
    /// <summary>
    /// The active fields from here to activeBattleEventObservedAt are set by
    /// AppendBattleSegmentApiResponse and reset together by CloseActiveEngagement.
    /// </summary>
    private string? activeBattleId;
    private string? activeEngagementId;
    private string? activeSegmentId;
    private string? activeApiEndpoint;
    private string? activeSegmentKind;
    /// <summary>
    /// ReceivedAt of the latest segment; CloseIdleEngagement measures idleness from this value
    /// only.
    /// </summary>
    private DateTimeOffset? activeBattleEventObservedAt;
    /// <summary>
    /// Incremented before each record, so Seq orders records across all files, not per file; every
    /// increment happens under the lock.
    /// </summary>
    private int recordSequence;

    public BattleLogBundleWriter(string directory, Func<BattleLogBundleRuntimeSnapshot?>? runtimeSnapshotProvider = null)
    {
        this.directory = directory;
        // A missing provider is replaced by one returning null, so CaptureRuntimeSnapshot can call
        // it without a null check.
        this.runtimeSnapshotProvider = runtimeSnapshotProvider ?? (() => null);
    }

    /// <summary>
    /// Only Map-kind responses are handled. The response record and the parsed node context are
    /// built now, while the body is at hand, and kept in memory; nothing about this node reaches
    /// disk until a battle segment arrives.
    /// </summary>
    public void RememberMapNodeApiResponse(ObservedWebResponseEventArgs response, ResponseClassification classification, SortieLogSnapshot? sortieLog, string redactedResponseBody)
    {
        if (classification.Kind != KancolleResponseKind.Map)
        {
            return;
        }

        try
        {
            using (lockObject.EnterScope())
            {
                // Entering a new map node closes the previous engagement. The
                // node context stays pending until battle_midnight/battle arrives
                // so old battles cannot inherit this node's labels.
                CloseActiveEngagement("map-node", response.ReceivedAt);
                // Only the previous engagement's close record has been queued at this point; this
                // node stays in memory.
                pendingMapNode = new PendingMapNode(
                    BuildApiResponseRecord(response, classification, redactedResponseBody),
                    BuildMapNodeContext(response, classification, sortieLog, redactedResponseBody));
            }
        }
        catch
        {
            // Logging must never interfere with the browser/API event pump.
        }
    }

    /// <summary>
    /// Queues one segment's records in this order: battle-log-start if the file is new, any pending
    /// map-node-context and its api-response, then battle-segment, one fleet-snapshot per fleet,
    /// and finally this segment's api-response.
    /// </summary>
    public void AppendBattleSegmentApiResponse(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification,
        BattleSegment segment,
        SortieLogSnapshot? sortieLog,
        HarborSnapshot? harborSnapshot,
        string redactedResponseBody)
    {
        // Resolved outside the lock because it reads only the segment; a blank id leaves nothing
        // to key a file on, so the segment is dropped without a record.
        var battleId = ResolveBattleId(segment);
        if (string.IsNullOrWhiteSpace(battleId))
        {
            return;
        }

        try
        {
            using (lockObject.EnterScope())
            {
                // Must run before the active fields are overwritten. Example: a first segment with
                // id B1 and nothing active opens engagement B1 and file B1.jsonl; a later segment
                // with id B2 while B1 is still active maps B2 to B1 and lands in the same file.
                var engagementId = ResolveEngagementForSegment(battleId, segment);
                activeBattleId = battleId;
                activeSegmentId = segment.SegmentId;
                activeApiEndpoint = classification.RouteName;
                activeSegmentKind = segment.Kind.ToString();
                activeBattleEventObservedAt = segment.ReceivedAt;

                // A new file's battle-log-start header is queued here, ahead of the map-node and
                // segment records.
                var state = GetOrCreateState(engagementId, segment.ReceivedAt);

                // The map node context should be exactly before the first battle packet
                // in this battle bundle.
                if (pendingMapNode is not null)
                {
                    WriteRecord(state, "map-node-context", pendingMapNode.Context, battleId, null);
                    WriteRecord(state, "api-response", pendingMapNode.Response, battleId, null);
                    // Cleared so later segments in the same engagement do not repeat the node
                    // context.
                    pendingMapNode = null;
                }

                WriteRecord(state, "battle-segment", BuildBattleSegmentRecord(segment, classification, sortieLog), battleId, segment.SegmentId);
                // BuildFleetRecords is a lazy iterator, so the harbor snapshot is read here,
                // inside the lock.
                foreach (var fleetRecord in BuildFleetRecords(segment, harborSnapshot))
                {
                    WriteRecord(state, "fleet-snapshot", fleetRecord, battleId, segment.SegmentId);
                }
                WriteRecord(state, "api-response", BuildApiResponseRecord(response, classification, redactedResponseBody), battleId, segment.SegmentId);
            }
        }
        catch
        {
            // Logging must never interfere with the browser/API event pump.
        }
    }

    /// <summary>
    /// Files the result under whichever battle is currently active, not under an id taken from the
    /// result, then closes the engagement so the next battle opens a new file. Non-result responses
    /// are ignored.
    /// </summary>
    public void AppendBattleResultApiResponse(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification,
        BattleResult result,
        SortieLogSnapshot? sortieLog,
        string redactedResponseBody)
    {
        if (classification.Kind != KancolleResponseKind.BattleResult)
        {
            return;
        }

        try
        {
            using (lockObject.EnterScope())
            {
                // Nothing is written when no battle is active, for example after a port boundary
                // or idle timeout has already closed the engagement.
                if (string.IsNullOrWhiteSpace(activeBattleId))
                {
                    return;
                }

                var battleId = activeBattleId;
                // The fallback to the battle id itself covers the case where neither the map nor
                // an active engagement supplies one.
                var engagementId = ResolveEngagementForBattleId(battleId) ?? battleId;
                var state = GetOrCreateState(engagementId, response.ReceivedAt);
                WriteRecord(
                    state,
                    "battle-result",
                    new
                    {
                        Rank = result?.Rank,
                        DroppedShipName = result?.DroppedShipName,
                        EnemyFleetName = result?.EnemyFleetName,
                        MvpSlot = result?.MvpSlot,
                        MvpCombinedSlot = result?.MvpCombinedSlot,
                        SortieLog = DescribeSortieLog(sortieLog),
                    },
                    battleId);

                WriteRecord(state, "api-response", BuildApiResponseRecord(response, classification, redactedResponseBody), battleId);
                // Runs after the result and its response are queued, so engagement-close is the
                // last line of this engagement.
                CloseActiveEngagement("battle-result", response.ReceivedAt);
            }
        }
        catch
        {
            // Logging must never interfere with the browser/API event pump.
        }
    }

    public void AppendV8Coverage(
        V8ExecutionCoverageCapturedEventArgs coverage,
        string? battleId,
        string? segmentId,
        bool routedToLiveSession,
        string? reason)
    {
        try
        {
            using (lockObject.EnterScope())
            {
                // An id passed by the caller wins over the active battle; FirstNonEmpty treats
                // whitespace-only ids as missing.
                battleId = FirstNonEmpty(battleId, activeBattleId);
                if (string.IsNullOrWhiteSpace(battleId))
                {
                    // A coverage frame can land while the live engagement is between
                    // responses. Keeping it out of the per-battle file avoids a useless
                    // global metadata shard.
                    return;
                }

                // A mapping from an earlier segment takes priority, so coverage captured late for
                // a past battle still lands in that battle's file.
                var engagementId = ResolveEngagementForBattleId(battleId) ?? battleId;
                // If this opens a new file, the capture start time becomes the header's StartedAt.
                var state = GetOrCreateState(engagementId, coverage.StartedAt);
                // The Select projections below are deferred LINQ, so frames and functions are
                // enumerated only when the record is serialized.
                WriteRecord(
                    state,
                    "v8-coverage",
                    new
                    {
                        EngagementId = engagementId,
                        BattleId = battleId,
                        SegmentId = NullIfEmpty(segmentId),
                        RoutedToLiveSession = routedToLiveSession,
                        Reason = NullIfEmpty(reason),
                        CaptureProfileId = coverage.ProfileId,
                        coverage.TargetScope,
                        coverage.TargetLabel,
                        coverage.StartRouteName,
                        coverage.StartKind,
                        StartedAt = coverage.StartedAt,
                        coverage.StartedTimestamp,
                        ObservedAt = coverage.ObservedAt,
                        coverage.ObservedTimestamp,
                        coverage.OffsetMilliseconds,
                        CaptureReason = coverage.Reason,
                        coverage.DiagnosticMode,
                        coverage.CoveragePollIntervalMilliseconds,
                        coverage.MainScriptCoverageFrames,
                        MainScriptCoverageFrameDetails = coverage.MainScriptCoverageFrameDetails
                            .Select(frame => new
                            {
                                frame.FunctionName,
                                frame.ScriptLabel,
                                frame.ScriptUrl,
                                frame.ScriptId,
                                frame.ScriptSha256,
                                frame.StartOffset,
                                frame.EndOffset,
                                frame.Delta,
                                frame.Count
                            }),
                        MainScriptCoverageFunctions = coverage.MainScriptCoverageFunctions
                            .Select(function => new
                            {
                                function.FunctionName,
                                function.ScriptLabel,
                                function.ScriptUrl,
                                function.ScriptId,
                                function.ScriptSha256,
                                function.StartOffset,
                                function.EndOffset,
                                function.Count,
                                function.Ranges
                            })
                    },
                    battleId,
                    segmentId);
            }
        }
        catch
        {
            // V8 coverage is diagnostic only; writing it must not disrupt capture.
        }
    }

    /// <summary>
    /// Follows the same battle and engagement resolution as AppendV8Coverage; with no explicit or
    /// active battle id the trace is dropped.
    /// </summary>
    public void AppendV8Trace(V8ExecutionTraceCapturedEventArgs trace, string? battleId = null)
    {
        try
        {
            using (lockObject.EnterScope())
            {
                battleId = FirstNonEmpty(battleId, activeBattleId);
                if (string.IsNullOrWhiteSpace(battleId))
                {
                    return;
                }

                var engagementId = ResolveEngagementForBattleId(battleId) ?? battleId;
                var state = GetOrCreateState(engagementId, trace.StartedAt);
                // With tracing unavailable, the events are dropped and only their count is kept;
                // for example, 40 events yield an empty TraceEvents list and
                // TraceEventsSkippedByCaptureMode of 40.
                var events = trace.TracingAvailable ? trace.Events : Array.Empty<V8ExecutionTraceEvent>();
                var skipped = trace.TracingAvailable ? 0 : trace.Events.Count;

                WriteRecord(
                    state,
                    "v8-trace",
                    new
                    {
                        EngagementId = engagementId,
                        BattleId = battleId,
                        CaptureProfileId = trace.ProfileId,
                        trace.StartRouteName,
                        trace.StartKind,
                        StartedAt = trace.StartedAt,
                        trace.StartedTimestamp,
                        trace.StopRouteName,
                        trace.StopKind,
                        StoppedAt = trace.StoppedAt,
                        trace.StoppedTimestamp,
                        trace.TracingAvailable,
                        trace.UnavailableReason,
                        trace.DroppedEventCount,
                        TraceEventsSkippedByCaptureMode = skipped,
                        TraceEvents = events,
                    },
                    battleId);
            }
        }
        catch
        {
            // V8 traces are diagnostic only; writing them must not disrupt capture.
        }
    }

    /// <summary>
    /// Accepts either a JsonElement or any object whose public properties match the looked-up
    /// names, compared ignoring case.
    /// </summary>
    public void AppendFlowRecord(object record)
    {
        try
        {
            if (record is JsonElement jsonElement)
            {
                // Clone gives an element independent of the caller's JsonDocument, which may be
                // disposed before the queued writer serializes this record.
                record = jsonElement.Clone();
            }

            using (lockObject.EnterScope())
            {
                // The battle id comes from the record's BattleId, SourceBattleId or ActiveBattleId
                // property, in that order, and otherwise from the active battle.
                var battleId = FirstNonEmpty(ExtractBattleId(record), activeBattleId);
                if (string.IsNullOrWhiteSpace(battleId))
                {
                    return;
                }

                var engagementId = ResolveEngagementForBattleId(battleId) ?? battleId;
                // ExtractObservedAt falls back to the current time; that value matters only if
                // this call opens a new file.
                var state = GetOrCreateState(engagementId, ExtractObservedAt(record));
                var segmentId = GetString(record, "SegmentId");
                WriteRecord(
                    state,
                    "battle-timeline-flow",
                    new
                    {
                        EngagementId = engagementId,
                        SourceBattleId = battleId,
                        SegmentId = NullIfEmpty(segmentId),
                        Flow = record,
                    },
                    battleId,
                    segmentId);
            }
        }
        catch
        {
            // Replay metadata is useful but must not disturb live capture.
        }
    }

    /// <summary>
    /// Ignores anything that is not an actual port response. A null observedAt makes
    /// CloseActiveEngagement stamp the close with the current time.
    /// </summary>
    public void ObserveBoundary(ResponseClassification classification, DateTimeOffset? observedAt = null)
    {
        if (!classification.IsActualPort)
        {
            return;
        }

        try
        {
            using (lockObject.EnterScope())
            {
                // The visible port screen is the strongest boundary: even if a
                // game version sends no explicit result API at this moment, the
                // user has clearly advanced away from the active battle object.
                CloseActiveEngagement("port", observedAt);
            }
        }
        catch
        {
            // Logging must never interfere with the browser/API event pump.
        }
    }

    /// <summary>
    /// Default used by CloseIdleEngagement when no timeout is passed.
    /// </summary>
    public static readonly TimeSpan DefaultEngagementIdleTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Returns true only when it actually closed an engagement; a zero or negative timeout disables
    /// the check. Example with the default: last segment at t=0 s, a call at t=119 s leaves it
    /// open, and a call at t=120 s closes it with reason timeout.
    /// </summary>
    public bool CloseIdleEngagement(DateTimeOffset observedAt, TimeSpan? timeout = null)
    {
        var idleTimeout = timeout ?? DefaultEngagementIdleTimeout;
        if (idleTimeout <= TimeSpan.Zero)
        {
            return false;
        }

        try
        {
            using (lockObject.EnterScope())
            {
                // Both values are needed, because idleness is measured from the last segment's
                // timestamp.
                if (activeEngagementId is null || activeBattleEventObservedAt is null)
                {
                    return false;
                }

                // Results, coverage, traces and flow records do not update
                // activeBattleEventObservedAt, so they do not extend the idle window.
                if (observedAt - activeBattleEventObservedAt.Value < idleTimeout)
                {
                    return false;
                }

                CloseActiveEngagement("timeout", observedAt);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns false when nothing is active, so no close record is written. Otherwise it writes
    /// engagement-close with reason app-close.
    /// </summary>
    public bool CloseActiveEngagementForAppClose(DateTimeOffset observedAt)
    {
        try
        {
            using (lockObject.EnterScope())
            {
                if (activeEngagementId is null)
                {
                    return false;
                }

                CloseActiveEngagement("app-close", observedAt);
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// These forward to the queued writer and only cover records already enqueued; disposing writes
    /// no engagement-close, so CloseActiveEngagementForAppClose must be called first for one to be
    /// queued.
    /// </summary>
    public ValueTask FlushAsync()
    {
        return queuedWriter.FlushAsync();
    }

    public void Flush()
    {
        queuedWriter.Flush();
    }

    public ValueTask DisposeAsync()
    {
        return queuedWriter.DisposeAsync();
    }

    /// <summary>
    /// A Supply segment always starts a new engagement keyed by its own battle id. Any other
    /// segment joins the active engagement if there is one. The mapping written here is what later
    /// lookups by battle id use; an id seen again later is remapped to the engagement active at
    /// that time.
    /// </summary>
    private string ResolveEngagementForSegment(string battleId, BattleSegment segment)
    {
        // Battle Web/base-air resupply has no meaningful active battle.id.
        // Give that aftercare its own bundle instead of polluting the
        // previous normal engagement with supply responses.
        if (segment.Kind == BattleSegmentKind.Supply || string.IsNullOrWhiteSpace(activeEngagementId))
        {
            activeEngagementId = battleId;
        }

        battleEngagementIds[battleId] = activeEngagementId!;
        return activeEngagementId!;
    }

    /// <summary>
    /// A mapped engagement wins. An unknown or blank id falls back to the active engagement, which
    /// may be null; that is why callers add ?? battleId.
    /// </summary>
    private string? ResolveEngagementForBattleId(string? battleId)
    {
        if (!string.IsNullOrWhiteSpace(battleId) && battleEngagementIds.TryGetValue(battleId, out var engagementId))
        {
            return engagementId;
        }

        return activeEngagementId;
    }

    /// <summary>
    /// Writes engagement-close only when an engagement is active, but always clears every active
    /// field. pendingMapNode is left untouched, so a node remembered just after a close still
    /// reaches the next battle.
    /// </summary>
    private void CloseActiveEngagement(string reason, DateTimeOffset? observedAt)
    {
        if (activeEngagementId is not null)
        {
            var closedAt = observedAt ?? DateTimeOffset.Now;
            var engagementId = activeEngagementId;
            // Defaults to the engagement id when no battle id is active.
            var battleId = FirstNonEmpty(activeBattleId, engagementId);
            var state = GetOrCreateState(engagementId, closedAt);
            WriteRecord(
                state,
                "engagement-close",
                new
                {
                    EngagementId = engagementId,
                    BattleId = battleId,
                    SegmentId = NullIfEmpty(activeSegmentId),
                    ApiEndpoint = NullIfEmpty(activeApiEndpoint),
                    SegmentKind = NullIfEmpty(activeSegmentKind),
                    Reason = reason,
                    ClosedAt = closedAt,
                    LastBattleEventAt = activeBattleEventObservedAt
                },
                battleId,
                activeSegmentId);
        }

        activeBattleId = null;
        activeEngagementId = null;
        activeSegmentId = null;
        activeApiEndpoint = null;
        activeSegmentKind = null;
        activeBattleEventObservedAt = null;
    }

    /// <summary>
    /// On the first call for an engagement this creates the directory, derives the file path,
    /// registers the state and queues the battle-log-start header; later calls only look up the
    /// state. observedAt is used only for the header.
    /// </summary>
    private BattleFileState GetOrCreateState(string engagementId, DateTimeOffset observedAt)
    {
        if (battleFiles.TryGetValue(engagementId, out var state))
        {
            return state;
        }

        Directory.CreateDirectory(directory);
        // The engagement id becomes the file name, with characters invalid in file names replaced
        // by '_'; for example, an id containing '/' becomes the same id with '_' in that position,
        // plus .jsonl.
        var filePath = Path.Combine(directory, SafeFileName(engagementId) + ".jsonl");
        state = new BattleFileState(engagementId, filePath);
        battleFiles[engagementId] = state;

        WriteRecord(
            state,
            "battle-log-start",
            new
            {
                Title = "battle-log-bundle-jsonl-v1",
                EngagementId = engagementId,
                BattleId = engagementId,
                StartedAt = observedAt,
                FilePath = filePath,
                RuntimeMetadata = CaptureRuntimeSnapshot()
            },
            engagementId);
        return state;
    }

    /// <summary>
    /// Runs only when a new file opens, so the metadata reflects the moment the engagement's file
    /// began.
    /// </summary>
    private BattleLogBundleRuntimeSnapshot? CaptureRuntimeSnapshot()
    {
        try
        {
            return runtimeSnapshotProvider();
        }
        catch
        {
            // Metadata must never decide whether a battle segment is preserved.
            return null;
        }
    }

    /// <summary>
    /// Wraps the payload in an envelope holding the global Seq, the record kind, the engagement id,
    /// a battle id that defaults to the engagement id, an optional segment id and WrittenAt.
    /// WrittenAt is the enqueue time, not the disk write time, and no disk I/O happens under the
    /// lock.
    /// </summary>
    private void WriteRecord(BattleFileState state, string kind, object payload, string? battleId = null, string? segmentId = null)
    {
        var record = new
        {
            Seq = ++recordSequence,
            RecordKind = kind,
            EngagementId = state.EngagementId,
            BattleId = FirstNonEmpty(battleId, state.EngagementId),
            SegmentId = NullIfEmpty(segmentId),
            WrittenAt = DateTimeOffset.Now,
            Payload = payload,
        };

        // Battle machinery does not wait for disk. The queued writer owns the
        // disk stream and preserves record order for each battle file.
        queuedWriter.Enqueue(state.Path, record);
    }

    /// <summary>
    /// Captures the raw exchange; both bodies are the already-redacted strings supplied by the
    /// caller, and a missing request becomes null.
    /// </summary>
    private static object BuildApiResponseRecord(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification,
        string redactedResponseBody)
    {
        return new
        {
            response.ReceivedAt,
            response.ReceivedTimestamp,
            response.RouteName,
            ClassificationRoute = classification.RouteName,
            Kind = classification.Kind.ToString(),
            Request = response.Request is null
                ? null
                : new
                {
                    response.Request.RouteName,
                    Kind = response.Request.Kind.ToString(),
                    response.Request.ObservedAt,
                    response.Request.Fields
                },
            RequestBody = response.RedactedRequestBody,
            ResponseBody = redactedResponseBody
        };
    }

    /// <summary>
    /// Parses the node's api_data from the redacted body when the map response is remembered,
    /// alongside route, request fields and sortie log.
    /// </summary>
    private static object BuildMapNodeContext(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification,
        SortieLogSnapshot? sortieLog,
        string redactedResponseBody)
    {
        var apiData = ExtractMapNodeApiData(redactedResponseBody);
        return new
        {
            response.ReceivedAt,
            response.ReceivedTimestamp,
            response.RouteName,
            ClassificationRoute = classification.RouteName,
            Kind = classification.Kind.ToString(),
            RequestFields = response.Request?.Fields,
            SortieLog = DescribeSortieLog(sortieLog),
            ApiData = apiData
        };
    }

    /// <summary>
    /// BattleId is recomputed with the same fallback chain used to pick the file.
    /// SegmentApiEndpoint and ClassificationApiEndpoint both hold classification.RouteName. Events
    /// and Timeline are copied into arrays through the Describe helpers.
    /// </summary>
    private static object BuildBattleSegmentRecord(BattleSegment segment, ResponseClassification classification, SortieLogSnapshot? sortieLog)
    {
        return new
        {
            BattleId = ResolveBattleId(segment),
            segment.SegmentId,
            SegmentKind = segment.Kind.ToString(),
            SegmentApiEndpoint = classification.RouteName,
            segment.ResponseKind,
            ClassificationApiEndpoint = classification.RouteName,
            Kind = classification.Kind.ToString(),
            ReceivedAt = segment.ReceivedAt,
            segment.FleetId,
            segment.PlayerFormation,
            segment.PlayerCombinedFleetType,
            segment.EnemyCombined,
            EventCount = segment.Events.Count,
            TimelineCount = segment.Timeline.Count,
            SortieLog = DescribeSortieLog(sortieLog),
            Completeness = segment.Completeness is null
                ? null
                : new
                {
                    segment.Completeness.IsComplete,
                    segment.Completeness.ParsedSections,
                    segment.Completeness.PresentButUnparsedSections,
                    segment.Completeness.UnsupportedSections,
                    segment.Completeness.Warnings
                },
            segment.AirBaseAssaults,
            segment.FriendlyStates,
            Events = segment.Events.Select(DescribeBattleEvent).ToArray(),
            Timeline = segment.Timeline.Select(DescribeTimelineItem).ToArray()
        };
    }

    /// <summary>
    /// Yields the fleet named by segment.FleetId as main. When PlayerCombinedFleetType is positive,
    /// it also yields fleet 2 as escort, unless fleet 2 is the fleet already yielded as main.
    /// </summary>
    private static IEnumerable<object> BuildFleetRecords(BattleSegment segment, HarborSnapshot? snapshot)
    {
        var fleet = snapshot.GetFleet(segment.FleetId);
        if (fleet is not null)
        {
            yield return DescribeFleet(snapshot!, fleet, "main");
        }

        if (segment.PlayerCombinedFleetType > 0)
        {
            var escort = snapshot.GetFleet(2);
            if (escort is not null && escort.FleetId != fleet?.FleetId)
            {
                yield return DescribeFleet(snapshot!, escort, "escort");
            }
        }
    }

    /// <summary>
    /// Flattens the fleet and each ship into plain properties; ToArray fixes the ship list at the
    /// time the record is built.
    /// </summary>
    private static object DescribeFleet(HarborSnapshot snapshot, FleetSnapshot fleet, string role)
    {
        return new
        {
            ObservedAt = snapshot?.ObservedAt,
            Role = role,
            fleet.FleetId,
            fleet.Name,
            fleet.Speed,
            fleet.AirPower,
            fleet.AirPowerBasic,
            fleet.AirPowerMax,
            fleet.SearchScore,
            fleet.CombatStats,
            Ships = fleet.Ships.Select(ship => new
            {
                ship.RosterId,
                ship.ShipId,
                ship.Name,
                ship.Level,
                ship.CurrentHp,
                ship.MaxHp,
                ship.Condition,
                ship.Fuel,
                ship.Ammo,
                ship.FuelCapacity,
                ship.AmmoCapacity,
                ship.Speed,
                ship.ShipTypeName,
                ship.ShipTypeId,
                ship.ShipClassId,
                ship.LoS,
                ship.OnSlots,
                ship.InRepair,
                ship.Evacuated,
                ship.Firepower,
                ship.Torpedo,
                ship.AntiAir,
                ship.Armor,
                ship.CombatReadiness,
                ship.EquipmentSlots
            }).ToArray()
        };
    }

    /// <summary>
    /// Enums become strings and combatants become nested objects, or null when absent.
    /// </summary>
    private static object DescribeBattleEvent(BattleEvent battleEvent)
    {
        return new
        {
            battleEvent.BattleId,
            battleEvent.SegmentId,
            battleEvent.Seq,
            Phase = battleEvent.Phase.ToString(),
            Attacker = DescribeCombatant(battleEvent.Attacker),
            Target = DescribeCombatant(battleEvent.Target),
            battleEvent.Damage,
            battleEvent.HpBefore,
            battleEvent.HpAfter,
            battleEvent.Critical,
            battleEvent.Miss,
            battleEvent.Sunk,
            battleEvent.Tags
        };
    }

    /// <summary>
    /// The cast truncates ReleaseOffset toward zero, so 1234.9 ms is stored as 1234.
    /// MergedFromEventSeq ties the item to the Seq of an entry in the segment's Events array.
    /// </summary>
    private static object DescribeTimelineItem(BattleTimelineItem item)
    {
        return new
        {
            item.BattleId,
            item.SegmentId,
            item.Seq,
            Phase = item.Phase.ToString(),
            ReleaseOffsetMs = (long)item.ReleaseOffset.TotalMilliseconds,
            item.TimingRuleId,
            MergedFromEventSeq = item.Event.Seq
        };
    }

    /// <summary>
    /// A null reference stays null, so one-sided events do not throw.
    /// </summary>
    private static object? DescribeCombatant(CombatantRef? combatant)
    {
        return combatant is null
            ? null
            : new
            {
                Side = combatant.Side.ToString(),
                FleetRole = combatant.FleetRole.ToString(),
                combatant.Slot,
                combatant.DisplayName,
                combatant.MasterShipId,
                combatant.MemberShipId,
                combatant.ShipTypeId,
                combatant.ShipClassId,
                combatant.ShipTypeName
            };
    }

    /// <summary>
    /// Keeps only the time, badge and text of the sortie log, or null when none was captured.
    /// </summary>
    private static object? DescribeSortieLog(SortieLogSnapshot? sortieLog)
    {
        return sortieLog is null
            ? null
            : new
            {
                sortieLog.ObservedAt,
                sortieLog.Badge,
                sortieLog.Text
            };
    }

    /// <summary>
    /// Missing api_data yields an empty object, and unparsable JSON yields a ParseError marker
    /// instead of an exception. Exceptions other than JsonException propagate to the caller's
    /// catch.
    /// </summary>
    private static object? ExtractMapNodeApiData(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(StripApiPrefix(body));
            if (!document.RootElement.TryGetProperty("api_data", out var data))
            {
                return new { };
            }

            return new
            {
                AreaId = GetInt(data, "api_maparea_id"),
                MapNo = GetInt(data, "api_mapinfo_no"),
                CurrentNo = GetInt(data, "api_no"),
                EventId = GetInt(data, "api_event_id"),
                EventKind = GetInt(data, "api_event_kind"),
                ColorNo = GetInt(data, "api_color_no"),
                RashinFlag = GetInt(data, "api_rashin_flg"),
                RashinId = GetInt(data, "api_rashin_id"),
                Next = GetInt(data, "api_next"),
                SelectRoute = GetInt(data, "api_select_route"),
                IsBossCell = GetInt(data, "api_bosscell_no") is int bossNo && bossNo > 0 && GetInt(data, "api_no") == bossNo
            };
        }
        catch (JsonException)
        {
            return new { ParseError = "json" };
        }
    }

    /// <summary>
    /// Returns null when the property is missing, is not a JSON number, or does not fit an Int32 as
    /// a whole number.
    /// </summary>
    private static int? GetInt(JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var intValue))
        {
            return null;
        }

        return intValue;
    }

    private static string StripApiPrefix(string body)
    {
        // The slice drops exactly the seven characters of the svdata= prefix, so the rest parses
        // as JSON; a body without the prefix is returned unchanged.
        return body.StartsWith("svdata=", StringComparison.Ordinal) ? body[7..] : body;
    }

    /// <summary>
    /// Tries the first timeline item's battle id, then the first event's, then the segment id, and
    /// returns an empty string when all are blank.
    /// </summary>
    private static string ResolveBattleId(BattleSegment segment)
    {
        return FirstNonEmpty(
            segment.Timeline.FirstOrDefault()?.BattleId,
            segment.Events.FirstOrDefault()?.BattleId,
            segment.SegmentId) ?? string.Empty;
    }

    /// <summary>
    /// Property names are matched ignoring case by GetPropertyValue.
    /// </summary>
    private static string? ExtractBattleId(object record)
    {
        return FirstNonEmpty(
            GetString(record, "BattleId"),
            GetString(record, "SourceBattleId"),
            GetString(record, "ActiveBattleId"));
    }

    /// <summary>
    /// Accepts a DateTimeOffset property of a CLR object or a JSON string that parses as one;
    /// anything else, including absence, gives the current time.
    /// </summary>
    private static DateTimeOffset ExtractObservedAt(object record)
    {
        var value = GetPropertyValue(record, "ObservedAt");
        if (value is DateTimeOffset observedAt)
        {
            return observedAt;
        }

        if (value is JsonElement element
            && element.ValueKind == JsonValueKind.String
            && element.TryGetDateTimeOffset(out observedAt))
        {
            return observedAt;
        }

        return DateTimeOffset.Now;
    }

    /// <summary>
    /// Only a CLR string or a JSON string counts; numbers, objects and missing properties all yield
    /// null.
    /// </summary>
    private static string? GetString(object record, string name)
    {
        var value = GetPropertyValue(record, name);
        return value switch
        {
            string text => text,
            JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString(),
            _ => null,
        };
    }

    /// <summary>
    /// For a JsonElement, only objects are searched and the first property matching
    /// case-insensitively wins; any other kind yields null. Other objects are read by reflection
    /// over public instance properties, ignoring case.
    /// </summary>
    private static object? GetPropertyValue(object record, string name)
    {
        // Flow records name their fields in camelCase (battleId, segmentId), so names are matched
        // ignoring case.
        if (record is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value;
                    }
                }
            }

            return null;
        }

        return record.GetType().GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(record);
    }

    /// <summary>
    /// Checks values in order and treats null, empty and whitespace-only strings alike; returns
    /// null when none qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_'. If the result is blank, a local
    /// timestamp down to milliseconds is used as the name instead.
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(safe)
            ? DateTimeOffset.Now.ToLocalTime().ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture)
            : safe;
    }

    /// <summary>
    /// Collapses blank strings to null, so the JSON shows null rather than empty text.
    /// </summary>
    private static string? NullIfEmpty(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// EngagementId is copied into every envelope; Path is the queue key passed to the queued
    /// writer.
    /// </summary>
    private sealed record BattleFileState(string EngagementId, string Path);

    /// <summary>
    /// Both objects are built by RememberMapNodeApiResponse and written with the context first,
    /// then the response.
    /// </summary>
    private sealed record PendingMapNode(object Response, object Context);
}
