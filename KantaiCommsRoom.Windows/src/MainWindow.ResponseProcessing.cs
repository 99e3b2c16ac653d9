/*
 * Takes in observed game responses and applies them to the window's state on the UI thread.
 * OnObservedResponse writes each response into a channel, and a single pump task reads them one at
 * a time and runs each on the dispatcher, waiting for it to finish before taking the next. The
 * handler classifies the URL, runs the parsing pipeline on the thread pool under pipelineGate, and
 * then applies harbor, voyage, battle, sortie and quest effects in a fixed order while timing each
 * stage for the slow-cost log. Battle segments take an early path that defers saving and voyage
 * journal work. The file also handles batches of image-cache events, body fetch failures, a UI
 * stall probe, the PixiProbe toggle and quest-progress helpers.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Channels;
using Wpf.Ui.Controls;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.Security.Sanitizer;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.ViewModels;
using KantaiCommsRoom.Windows.Services;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;
using Velopack;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Folds a batch of cache notifications into one UI pass: the counter grows by the batch size,
    /// only the last item goes into the log and status, but every map resource path in the batch is
    /// passed to the sortie gate.
    /// </summary>
    private void ApplyImageCachedEventBatch(IReadOnlyList<ObservedImageCachedEventArgs> batch)
    {
        if (isClosing || batch.Count == 0)
        {
            return;
        }

        observedImageCacheEvents += batch.Count;
        // Safe because an empty batch has already returned above.
        var latest = batch[^1];
        AppendReceiveLog(receiveLogFormatter.FormatImageCached(latest.ObservedAt, latest.NormalizedPath));
        RefreshImageCacheStatus();
        // Writes a diagnostic for the first three events, then only when a batch crosses a
        // multiple of 25. Example: the counter goes from 48 to 52 with a batch of 4, and 52 % 25 =
        // 2 < 4, so it logs; from 30 to 31 with a batch of 1, 6 is not below 1, so it skips.
        if (observedImageCacheEvents <= 3 || observedImageCacheEvents % 25 < batch.Count)
        {
            AppendReceiveDiagnostic($"画像キャッシュ更新: {cachedImageCount} 件 (+{batch.Count})");
        }

        SetStatus($"画像キャッシュ {cachedImageCount}: {latest.NormalizedPath}");
        ScheduleImageCacheUiRefresh();
        var sawMapImage = false;
        // The match is a case-insensitive substring test, and `== true` filters out null paths.
        foreach (var item in batch.Where(item => item.NormalizedPath?.Contains("/kcs2/resources/map/", StringComparison.OrdinalIgnoreCase) == true))
        {
            eventSortieContextGate.ObserveImageCached(item.NormalizedPath, item.ObservedAt, latestHarborSnapshot);
            sawMapImage = true;
        }

        // The warning and the map refresh run once per batch, not once per map item.
        if (sawMapImage)
        {
            if (latestHarborSnapshot is not null)
            {
                UpdateSallyMisdeployWarning(latestHarborSnapshot);
            }

            sortieMap?.RefreshCachedMap(isClosing);
        }
    }

    private void OnResponseBodyFetchFailed(object? sender, ObservedResponseBodyFetchFailedEventArgs e)
    {
        // The event can arrive off the UI thread; the handler then reposts itself at Background
        // priority and returns, so the counter and UI are changed only on the dispatcher thread.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(() => OnResponseBodyFetchFailed(sender, e), DispatcherPriority.Background);
            return;
        }

        failedApiBodyCount++;
        AppendReceiveLog(receiveLogFormatter.FormatBodyRejected(e.ReceivedAt, e.RouteName, e.Kind, e.Reason));
        AppendReceiveDiagnostic($"API本文取得失敗: {e.RouteName}");
        UpdateReceiveStats();
        SetStatus($"API本文取得失敗 {failedApiBodyCount}: {e.RouteName}");
    }

    /// <summary>
    /// Only enqueues here. TryWrite fails after StopObservedResponsePumpAsync has completed the
    /// writer, and the response is then dropped with a warning.
    /// </summary>
    private void OnObservedResponse(object? sender, ObservedWebResponseEventArgs e)
    {
        EnsureObservedResponsePumpStarted();
        if (!observedResponseQueue.Writer.TryWrite(e))
        {
            Log.Warning("応答処理キューが終了済みのため破棄: {Route}", e.RouteName);
        }
    }

    private void EnsureObservedResponsePumpStarted()
    {
        // The lock makes the `??=` atomic, so concurrent first callers start exactly one pump.
        // With a single consumer, responses are handled in the order they were written.
        lock (observedResponsePumpGate)
        {
            observedResponsePumpTask ??= Task.Run(ProcessObservedResponseQueueAsync);
        }
    }

    private async Task ProcessObservedResponseQueueAsync()
    {
        try
        {
            await foreach (var response in observedResponseQueue.Reader.ReadAllAsync(observedResponseQueueCancellation.Token))
            {
                if (isClosing)
                {
                    return;
                }

                // Unwrap waits for the Task that the async handler returns, not just its first
                // synchronous part, so UI-side processing of two responses never overlaps, even
                // across its awaits.
                await Dispatcher.InvokeAsync(
                    () => ProcessObservedResponseOnUiAsync(response),
                    DispatcherPriority.Background,
                    observedResponseQueueCancellation.Token).Task.Unwrap().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (observedResponseQueueCancellation.IsCancellationRequested)
        {
            // アプリ終了時の正常経路。
        }
    }

    private async Task StopObservedResponsePumpAsync()
    {
        // Order matters: completing the writer makes later TryWrite calls fail, and cancelling
        // breaks ReadAllAsync even when items are still buffered. After that, the pump can be
        // awaited.
        observedResponseQueue.Writer.TryComplete();
        await observedResponseQueueCancellation.CancelAsync();
        Task? pumpTask;
        lock (observedResponsePumpGate)
        {
            // Read under the same lock that EnsureObservedResponsePumpStarted uses to assign it;
            // it is null when no response ever arrived.
            pumpTask = observedResponsePumpTask;
        }
        if (pumpTask is not null)
        {
            try
            {
                await pumpTask;
            }
            catch (OperationCanceledException)
            {
                // 起動前から停止待ちしている場合も正常経路。
            }
        }
    }

    private async Task ProcessObservedResponseOnUiAsync(ObservedWebResponseEventArgs e)
    {
        if (isClosing)
        {
            return;
        }

        // Lazy means redaction runs at most once per response and only if something reads it. The
        // debug log reads it through a deferred delegate, and the bundle writer forces it.
        var redactedResponseBody = new Lazy<string>(() => debugTrafficRedactor.Redact(e.Body));
        try
        {
            fetchedApiBodyCount++;
            var handlerStartedAt = Stopwatch.GetTimestamp();
            // A timestamp of 0 means none was recorded, and the lag is reported as 0.
            var queueLagMs = e.ReceivedTimestamp != 0
                ? Stopwatch.GetElapsedTime(e.ReceivedTimestamp, handlerStartedAt).TotalMilliseconds
                : 0d;
            var harborApplyMs = 0d;
            var timelineReleaseMs = 0d;
            var v8CompleteMs = 0d;
            var pipelineWaitMs = 0d;
            var pipelineWorkMs = 0d;

            // 分類は軽い文字列判定で UI スレッドで先に走らせ、結果から経路を確定する。
            // 正規化とパースは DispatcherObject 非依存（パースは差替え可能な静的変数を参照する）なので、
            // その2段をスレッドプールへ退避し、UI スレッドは永続化・描画など UI/状態依存の後段だけを担う。
            var incomingClassification = responseClassifier.Classify(e.SafeUrl);
            PipelineResult? result = null;
            // Battle APIs run the pipeline before the timeline release and V8 window steps. If
            // segments result, the order is release, segments, close window, open window, and then
            // return. With no segments, result stays set, so the pipeline block below is skipped
            // rather than run twice.
            if (incomingClassification.Kind == KancolleResponseKind.BattleApi)
            {
                QueueApiDebugLog(e, redactedResponseBody);
                var battleProcessingResult = await ProcessObservedBodyAsync(e).ConfigureAwait(true);
                result = battleProcessingResult.Result;
                pipelineWaitMs = battleProcessingResult.PipelineWaitMs;
                pipelineWorkMs = battleProcessingResult.PipelineWorkMs;
                RecordBattleLogBundleApi(e, result, redactedResponseBody);
                LogQuestRequestDiagnostic(result.Classification, e.Request);
                UpdateToastSuppression(result.Classification);
                RequestGameBackdropUpdate(result.Classification);
                if (result.BattleSegments.Count > 0)
                {
                    await ReleaseActiveTimelineSessionAtBattleBoundaryAsync(incomingClassification, e.ReceivedTimestamp).ConfigureAwait(true);
                    await HandleBattleSegmentResponseAsync(e, result).ConfigureAwait(true);
                    await CompleteV8ExecutionProfileWindowAsync(e, incomingClassification).ConfigureAwait(true);
                    await BeginV8ExecutionProfileWindowAsync(e, incomingClassification).ConfigureAwait(true);
                    // Passing true forces the cost log. Harbor and voyage show 0 because this path
                    // does not time them.
                    LogUiApplyCostIfSlow(result.Classification.Kind, result.Classification.RouteName, true, queueLagMs, harborApplyMs, 0, timelineReleaseMs, v8CompleteMs, pipelineWaitMs, pipelineWorkMs, handlerStartedAt);
                    return;
                }
            }

            // On every other path, completing the V8 window comes before the timeline release. A
            // battle result only queues the completion instead of awaiting it.
            var v8CompleteStartedAt = Stopwatch.GetTimestamp();
            if (incomingClassification.Kind == KancolleResponseKind.BattleResultApi)
            {
                QueueV8ExecutionProfileWindowCompletion(e, incomingClassification);
            }
            else
            {
                await CompleteV8ExecutionProfileWindowAsync(e, incomingClassification).ConfigureAwait(true);
            }
            v8CompleteMs = Stopwatch.GetElapsedTime(v8CompleteStartedAt).TotalMilliseconds;

            var timelineReleaseStartedAt = Stopwatch.GetTimestamp();
            await ReleaseActiveTimelineSessionAtBattleBoundaryAsync(incomingClassification, e.ReceivedTimestamp).ConfigureAwait(true);
            timelineReleaseMs = Stopwatch.GetElapsedTime(timelineReleaseStartedAt).TotalMilliseconds;

            await BeginV8ExecutionProfileWindowAsync(e, incomingClassification).ConfigureAwait(true);

            // Still null unless the battle API branch above ran. Only this branch queues the
            // master name catalog save.
            if (result is null)
            {
                QueueApiDebugLog(e, redactedResponseBody);
                var fastProcessingResult = await ProcessObservedBodyAsync(e).ConfigureAwait(true);
                result = fastProcessingResult.Result;
                pipelineWaitMs = fastProcessingResult.PipelineWaitMs;
                pipelineWorkMs = fastProcessingResult.PipelineWorkMs;
                RecordBattleLogBundleApi(e, result, redactedResponseBody);
                LogQuestRequestDiagnostic(result.Classification, e.Request);
                UpdateToastSuppression(result.Classification);
                RequestGameBackdropUpdate(result.Classification);
                QueueMasterNameCatalogSave(result.Classification);
            }

            // A battle API that produced no segments cannot reach this point with segments, so
            // segments here come from other response kinds. Release and window steps have already
            // run above for them.
            if (result.BattleSegments.Count > 0)
            {
                await HandleBattleSegmentResponseAsync(e, result).ConfigureAwait(true);
                LogUiApplyCostIfSlow(result.Classification.Kind, result.Classification.RouteName, true, queueLagMs, harborApplyMs, 0, timelineReleaseMs, v8CompleteMs, pipelineWaitMs, pipelineWorkMs, handlerStartedAt);
                return;
            }

            AppendReceiveLog(receiveLogFormatter.FormatBodyAccepted(
                e.ReceivedAt,
                result.Classification.RouteName,
                result.Classification.Kind,
                result.IsHandled));
            UpdateReceiveStats();
            UpdateEventSortieContextGate(result.Classification, e.ReceivedAt, e.Request);
            // Unhandled responses are still logged, counted and shown to the sortie gate, but they
            // skip all state application below.
            if (!result.IsHandled)
            {
                SetStatus($"API本文取得 {fetchedApiBodyCount}: {result.Classification.RouteName}");
                return;
            }

            // A map node route ending in /start marks a new sortie. It activates the context,
            // reserves a group sequence and clears the announced flag so the next gimmick clear is
            // announced.
            if (result.Classification.Kind == KancolleResponseKind.MapNodeApi
                && result.Classification.RouteName.EndsWith("/start", StringComparison.Ordinal))
            {
                SetSortieContextActive(true);
                ReserveSortieStartGroupSeq();
                sortieGimmickAnnounced = false;
            }

            if (result.MapGimmickCleared || result.PortGimmickCleared)
            {
                // Skipped when a gimmick clear has already been announced for this sortie.
                if (!sortieGimmickAnnounced)
                    NotifyGimmickCleared(latestActiveVoyage);
            }

            if (result.ResourceSnapshot is not null)
            {
                // Saving is queued, while the header and chart update at once from the same
                // snapshot.
                QueueStorageWrite(() => storage.AppendResourceSnapshotAsync(result.ResourceSnapshot), "resource-snapshot");
                UpdateResourceHeader(result.ResourceSnapshot);
                resourceChartWindow?.AppendSnapshot(result.ResourceSnapshot);
                SetStatus("資材ヘッダ更新");
            }

            // Map node bodies are also parsed directly for an air raid; when TryParse fails,
            // nothing is added.
            if (result.Classification.Kind == KancolleResponseKind.MapNodeApi
                && DestructionBattleParser.TryParse(e.Body, out var airRaid))
            {
                AppendAirRaidBattleSummary(airRaid);
            }

            ObserveQuestSenkaReward(result.QuestSenkaReward);

            if (result.HarborUpdate is not null)
            {
                var harborStartedAt = Stopwatch.GetTimestamp();
                // Timed only when an update exists; otherwise harborApplyMs stays 0 in the log.
                await ApplyHarborUpdateAsync(result.HarborUpdate, result.Classification);
                harborApplyMs = Stopwatch.GetElapsedTime(harborStartedAt).TotalMilliseconds;

            }

            if (result.Classification.Kind == KancolleResponseKind.ShipApi)
            {
                voyageJournalWindow?.RefreshShipAppraisalArt();
            }

            var voyageStartedAt = Stopwatch.GetTimestamp();
            // Always timed on the non-segment path. The cost log comes after it and before the
            // sortie lifecycle steps, so those steps are not included in the reported apply cost.
            await ApplyVoyageJournalUpdateAsync(result, e);
            var voyageApplyMs = Stopwatch.GetElapsedTime(voyageStartedAt).TotalMilliseconds;
            LogUiApplyCostIfSlow(result.Classification.Kind, result.Classification.RouteName, false, queueLagMs, harborApplyMs, voyageApplyMs, timelineReleaseMs, v8CompleteMs, pipelineWaitMs, pipelineWorkMs, handlerStartedAt);

            if (result.Classification.Kind == KancolleResponseKind.BattleResultApi)
            {
                ObserveSortieEvacuationOption(result.BattleResult);
            }

            // Runs after harbor and voyage updates, so it sees state that has already been
            // updated.
            HandleSortieLifecycle(result.Classification, e.Request, e.ReceivedAt);

            // Exact ordinal match on the route, not a prefix match.
            if (string.Equals(result.Classification.RouteName, "api_get_member/mission", StringComparison.Ordinal))
            {
                SwitchRightTabForExpeditionMission(result.Classification);
                CheckExpeditionSupply();
            }
        }
        catch (Exception ex)
        {
            // Any failure is caught here, so it does not reach the pump and end the loop.
            // e.RouteName is used because result may still be null, and the entry is logged as
            // Unknown and not handled.
            Log.Error(ex, "応答解析に失敗: {Route}", e.RouteName);
            AppendReceiveLog(receiveLogFormatter.FormatBodyAccepted(e.ReceivedAt, e.RouteName, KancolleResponseKind.Unknown, false));
            AppendReceiveLog(receiveLogFormatter.FormatDiagnostic(DateTimeOffset.Now, $"parser error: {ex.GetType().Name}"));
            AppendReceiveDiagnostic($"parser error: {ex.GetType().Name}");
            SetStatus("解析エラー");
        }
    }

    /// <summary>
    /// Stays silent only when the call is not timeline-critical, is not a battle result, and every
    /// measure is below the threshold. Harbor and voyage are summed first, so two steps that are
    /// each under the threshold can still trigger the log together.
    /// </summary>
    private static void LogUiApplyCostIfSlow(
        KancolleResponseKind kind,
        string route,
        bool timelineCritical,
        double queueLagMs,
        double harborApplyMs,
        double voyageApplyMs,
        double timelineReleaseMs,
        double v8CompleteMs,
        double pipelineWaitMs,
        double pipelineWorkMs,
        long handlerStartedAt)
    {
        var apply = harborApplyMs + voyageApplyMs;
        if (!timelineCritical
            && kind != KancolleResponseKind.BattleResultApi
            && apply < UiApplySlowThresholdMs
            && timelineReleaseMs < UiApplySlowThresholdMs
            && v8CompleteMs < UiApplySlowThresholdMs
            && pipelineWaitMs < UiApplySlowThresholdMs
            && pipelineWorkMs < UiApplySlowThresholdMs
            && queueLagMs < UiApplySlowThresholdMs)
        {
            return;
        }

        // Measured when logging, so it covers only the work done up to this call.
        var handlerElapsedMs = Stopwatch.GetElapsedTime(handlerStartedAt).TotalMilliseconds;
        Log.Information(
            "応答処理コスト: kind={Kind} route={Route} queueLag={QueueLag:F1}ms apply={Apply:F1}ms (harbor={Harbor:F1}ms voyage={Voyage:F1}ms) timelineRelease={Release:F1}ms v8Complete={V8Complete:F1}ms pipelineWait={PipelineWait:F1}ms pipelineWork={PipelineWork:F1}ms handlerElapsed={HandlerElapsed:F1}ms",
            kind,
            route,
            queueLagMs,
            apply,
            harborApplyMs,
            voyageApplyMs,
            timelineReleaseMs,
            v8CompleteMs,
            pipelineWaitMs,
            pipelineWorkMs,
            handlerElapsedMs);
    }

    /// UI スレッドが詰まったかを定期 Tick の実経過から検知するベストエフォートの警告。
    /// 大きな停止は詳細を WARN に残す。
    private void StartUiHangProbe()
    {
        // Repeated starts return early, so at most one timer is ever attached.
        if (uiHangProbeTimer is not null)
        {
            return;
        }

        uiHangProbeLastTickAt = Stopwatch.GetTimestamp();
        // GC baselines are taken now, so the first tick reports collections since the probe
        // started.
        uiHangProbeLastGen0 = GC.CollectionCount(0);
        uiHangProbeLastGen2 = GC.CollectionCount(2);
        uiHangProbeTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(UiHangProbeIntervalMs),
        };
        uiHangProbeTimer.Tick += OnUiHangProbeTick;
        uiHangProbeTimer.Start();
    }

    /// <summary>
    /// The stall is the real gap between ticks minus the nominal interval. For example, with a 250
    /// ms interval and a tick after 1,400 ms, the stall is 1,150 ms. The baselines reset on every
    /// tick, reported or not, so each warning covers only its own gap and the GC counts that
    /// happened during it.
    /// </summary>
    private void OnUiHangProbeTick(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        var gapMs = Stopwatch.GetElapsedTime(uiHangProbeLastTickAt, now).TotalMilliseconds;
        uiHangProbeLastTickAt = now;
        var gen0 = GC.CollectionCount(0);
        var gen2 = GC.CollectionCount(2);
        var gen0Delta = gen0 - uiHangProbeLastGen0;
        var gen2Delta = gen2 - uiHangProbeLastGen2;
        uiHangProbeLastGen0 = gen0;
        uiHangProbeLastGen2 = gen2;
        var stallMs = gapMs - UiHangProbeIntervalMs;
        if (stallMs >= UiHangProbeReportThresholdMs)
        {
            Log.Warning(
                "UIスレッド停止検知: 実間隔={GapMs:F0}ms 停止≈{StallMs:F0}ms (想定間隔{IntervalMs:F0}ms) gen0GC={Gen0} gen2GC={Gen2}",
                gapMs, stallMs, UiHangProbeIntervalMs, gen0Delta, gen2Delta);
        }
    }

    /// <summary>
    /// Logs and counts like the normal path, applies any harbor update, then feeds segments in
    /// order. Saving and the voyage journal are deferred so display order is not held up.
    /// </summary>
    private async Task HandleBattleSegmentResponseAsync(
        ObservedWebResponseEventArgs e,
        PipelineResult result)
    {
        AppendReceiveLog(receiveLogFormatter.FormatBodyAccepted(
            e.ReceivedAt,
            result.Classification.RouteName,
            result.Classification.Kind,
            result.IsHandled));
        UpdateReceiveStats();
        UpdateEventSortieContextGate(result.Classification, e.ReceivedAt, e.Request);

        if (result.HarborUpdate is not null)
        {
            await ApplyHarborUpdateAsync(result.HarborUpdate, result.Classification);
        }

        // Computed once and shared by every segment in this response.
        var releaseOrigin = BuildNetworkResponseReleaseOrigin(e);
        SelectSortieEnemyInfoMode();
        for (var index = 0; index < result.BattleSegments.Count; index++)
        {
            var segment = result.BattleSegments[index];
            // Enemy ships are updated before the segment is added, and damage is checked after, so
            // both see the segment's state.
            UpdateEnemyCombatShips(segment, settings.EnableFutureCommsMember);

            AddBattleSegment(segment, releaseOrigin);
            SetStatus($"{segment.Kind} 戦闘セグメント解析");
            CheckBattleDamage(segment);
        }

        HandleSortieLifecycle(result.Classification, e.Request, e.ReceivedAt);

        QueueBattleSegmentPersistence(result.BattleSegments);

        QueueBattleVoyageJournalUpdate(e, result);
    }

    /// 表示順を決める戦闘セグメント依存処理を待たせないための後段保存。
    private void QueueBattleSegmentPersistence(IReadOnlyList<BattleSegment> segments)
    {
        // Fire-and-forget on the thread pool. Segments are written one after another in order, so
        // a failure stops the remaining writes. The failure is reported to the receive log through
        // the dispatcher, and a null storage writes nothing.
        _ = Task.Run(async () =>
        {
            try
            {
                if (storage is not null)
                {
                    foreach (var segment in segments)
                    {
                        await storage.AppendBattleSegmentAsync(segment).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "戦闘セグメントの後段保存に失敗");
                await Dispatcher.InvokeAsync(() => AppendReceiveLog(
                    receiveLogFormatter.FormatDiagnostic(DateTimeOffset.Now, $"battle segment persistence failed: {ex.GetType().Name}")),
                    DispatcherPriority.Background);
            }
        });
    }

    private void UpdateEventSortieContextGate(
        ResponseClassification classification,
        DateTimeOffset receivedAt,
        SanitizedGameRequest? request)
    {
        // Every response is given to the gate along with the latest snapshot, and the misdeploy
        // warning is rechecked only when a snapshot exists.
        eventSortieContextGate.ObserveResponse(classification, latestHarborSnapshot, receivedAt, request);

        if (latestHarborSnapshot is not null)
        {
            UpdateSallyMisdeployWarning(latestHarborSnapshot);
        }
    }

    private void QueueBattleVoyageJournalUpdate(
        ObservedWebResponseEventArgs e,
        PipelineResult result)
    {
        // The returned operation is not awaited, so exceptions are caught inside the delegate. It
        // runs later on the UI thread at Background priority.
        _ = Dispatcher.InvokeAsync(
            async () =>
            {
                try
                {
                    await ApplyVoyageJournalUpdateAsync(result, e);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "戦闘航海日誌の後段更新に失敗");
                    AppendReceiveLog(receiveLogFormatter.FormatDiagnostic(
                        DateTimeOffset.Now,
                        $"battle voyage update failed: {ex.GetType().Name}"));
                }
            },
            DispatcherPriority.Background);
    }

    private void QueueMasterNameCatalogSave(ResponseClassification classification)
    {
        // Only ship and practice-midnight responses trigger a catalog save.
        var run = classification.Kind == KancolleResponseKind.ShipApi
            || classification.Kind == KancolleResponseKind.PracticeMidnightApi;
        if (!run)
        {
            return;
        }

        QueueMasterNameCatalogSave();
    }

    private void QueueMasterNameCatalogSave()
    {
        // Fields are copied to locals so the background task uses the store and pipeline captured
        // at this point. The Task is discarded, so a failed Save goes unobserved.
        var store = masterNameCatalogStore;
        if (store is null)
        {
            return;
        }

        var catalogPipeline = pipeline;
        _ = Task.Run(() => store.Save(catalogPipeline.ExportMasterNameCatalog(DateTimeOffset.Now)));
    }

    private void QueueApiDebugLog(ObservedWebResponseEventArgs e, Lazy<string> redactedResponseBody)
    {
        if (apiLogWriter is null)
        {
            return;
        }

        // The body is passed as a delegate, so redaction waits until the writer actually needs the
        // text.
        apiLogWriter.Enqueue(e.ReceivedAt, e.SafeUrl, e.RedactedRequestBody, () => redactedResponseBody.Value);
    }

    private BattleLogBundleRuntimeSnapshot CaptureBattleLogRuntimeSnapshot()
    {
        // Falls back to "dev" when no release id is found.
        var releaseId = AppRuntimePaths.GetRunningReleaseId(AppContext.BaseDirectory) ?? "dev";
        var document = battlePresentationRuleSet.Document;
        // When no loaded info exists, the hash is empty, the source is "embedded-default", the
        // size is null and the version comes from the document.
        var loaded = masterDataCacheService.GetLoadedFileInfo("kcr_common.dat");

        return new BattleLogBundleRuntimeSnapshot(
            CapturedAt: DateTimeOffset.Now,
            RunningReleaseId: releaseId,
            ProcessPath: Environment.ProcessPath ?? string.Empty,
            AppBaseDirectory: AppContext.BaseDirectory,
            GitCommit: ResolveGitCommitHash(),
            LoadedKcrCommon: new BattleLogBundleLoadedKcrCommonSnapshot(
                Name: "kcr_common.dat",
                DataVersion: FirstNonEmpty(document.DataVersion, loaded?.Version),
                Sha256: loaded?.Sha256 ?? string.Empty,
                SourceContentHash: document.SourceContentHash,
                MasterSource: loaded?.Source ?? "embedded-default",
                Size: loaded?.Size,
                MainJsSha256: document.MainJsSha256,
                RuleCount: document.Rules.Count));
    }

    private void RecordBattleLogBundleApi(
        ObservedWebResponseEventArgs e,
        PipelineResult result,
        Lazy<string> redactedResponseBody)
    {
        if (battleLogBundleWriter is null)
        {
            return;
        }

        // Forces redaction whenever a writer exists, once for all the calls below.
        var body = redactedResponseBody.Value;

        // The boundary is recorded before any map node, segment or result entry, so those entries
        // go to the bundle as it stands after this response's boundary.
        battleLogBundleWriter.ObserveBoundary(result.Classification, e.ReceivedAt);

        if (result.Classification.Kind == KancolleResponseKind.MapNodeApi)
        {
            battleLogBundleWriter.RememberMapNodeApiResponse(
                e,
                result.Classification,
                result.HarborUpdate?.SortieLog,
                body);
        }

        foreach (var segment in result.BattleSegments)
        {
            battleLogBundleWriter.AppendBattleSegmentApiResponse(
                e,
                result.Classification,
                segment,
                result.HarborUpdate?.SortieLog,
                latestHarborSnapshot,
                body);
        }

        if (result.Classification.Kind == KancolleResponseKind.BattleResultApi)
        {
            battleLogBundleWriter.AppendBattleResultApiResponse(
                e,
                result.Classification,
                result.BattleResult,
                result.HarborUpdate?.SortieLog,
                body);
        }
    }

    /// <summary>
    /// pipelineGate lets only one pipeline call run at a time. Wait and work are timed separately
    /// so contention can be told apart from parsing cost. Because of ConfigureAwait(false) this
    /// method continues off the UI thread, and the caller's ConfigureAwait(true) brings it back.
    /// </summary>
    private async Task<ObservedBodyProcessingResult> ProcessObservedBodyAsync(ObservedWebResponseEventArgs e)
    {
        var waitStartedAt = Stopwatch.GetTimestamp();
        await pipelineGate.WaitAsync().ConfigureAwait(false);
        var pipelineWaitMs = Stopwatch.GetElapsedTime(waitStartedAt).TotalMilliseconds;
        try
        {
            var workStartedAt = Stopwatch.GetTimestamp();
            var result = await Task.Run(() => pipeline.ProcessObservedResponse(
                e.SafeUrl,
                e.Body,
                e.ReceivedAt,
                e.Request)).ConfigureAwait(false);
            var pipelineWorkMs = Stopwatch.GetElapsedTime(workStartedAt).TotalMilliseconds;
            return new ObservedBodyProcessingResult(result, pipelineWaitMs, pipelineWorkMs);
        }
        finally
        {
            // Released in finally, so a throwing pipeline call does not block later responses.
            pipelineGate.Release();
        }
    }

    /// <summary>F12: PixiProbe の ON/OFF。ON 中は 100ms 間隔で <c>PixiProbeExpression</c> を評価して結果をログに流す。</summary>
    private async void TogglePixiProbe()
    {
        // A second toggle cancels and clears the source, and the running loop then exits at its
        // delay or at its token check.
        if (pixiProbeCancellation is not null)
        {
            pixiProbeCancellation.Cancel();
            pixiProbeCancellation.Dispose();
            pixiProbeCancellation = null;
            AppendReceiveDiagnostic("PixiProbe: 停止");
            return;
        }

        if (v8ExecutionProfileObserver is null)
        {
            AppendReceiveDiagnostic("PixiProbe: observer 未アタッチ");
            return;
        }

        pixiProbeCancellation = new CancellationTokenSource();
        var ct = pixiProbeCancellation.Token;
        AppendReceiveDiagnostic("PixiProbe: 開始 (100ms間隔) — もう一度F12で停止");
        var seq = 0;
        // Each pass waits for one evaluation and then 100 ms, so the real period is longer than
        // 100 ms. The evaluation itself is not cancelled, and seq counts only non-null results.
        while (!ct.IsCancellationRequested)
        {
            var result = await v8ExecutionProfileObserver.EvaluateReadOnlyExpressionAsync(
                PixiProbeExpression,
                true);
            if (result is not null)
            {
                var captured = seq++;
                Log.Information("PixiProbe[{Seq}] result={Result}", captured, result.ResultJson);
            }
            try
            {
                await Task.Delay(100, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Read through the coordinator on every access rather than cached.
    /// </summary>
    private QuestProgressTracker questProgressTracker => questProgressCoordinator.Tracker;

    private async Task InitializeQuestProgressAsync()
    {
        // Applies the coordinator's initial update based on whatever harbor snapshot is current.
        ApplyQuestProgressSnapshotUpdate(
            await questProgressCoordinator.InitializeAsync(latestHarborSnapshot).ConfigureAwait(true));
    }

    private async Task<HarborSnapshot> ApplyQuestProgressSnapshotAsync(
        HarborSnapshot snapshot,
        bool questsFresh = false)
    {
        return await questProgressCoordinator.ApplySnapshotAsync(snapshot, questsFresh).ConfigureAwait(true);
    }

    /// <summary>
    /// Every reset goes to the log, but only resets that had progress above zero appear in the
    /// receive diagnostics; an empty list returns at once.
    /// </summary>
    private void LogQuestCounterResets(IReadOnlyList<QuestCounterResetRecord> resets, string trigger)
    {
        if (resets.Count == 0)
        {
            return;
        }

        foreach (var reset in resets)
        {
            Log.Information(
                "[任務] 周期リセット({Trigger}) quest={QuestId}({Code}) counter={CounterId} kind={Kind} map={Map} {Previous}/{Required}→{ResetTo} period={Periodicity} {Before}→{After}",
                trigger,
                reset.QuestId,
                reset.Code,
                reset.CounterId,
                reset.Kind,
                string.IsNullOrEmpty(reset.MapLabel) ? "-" : reset.MapLabel,
                reset.PreviousValue,
                reset.Required,
                reset.ResetTo,
                reset.Periodicity,
                reset.PreviousPeriodKey,
                reset.NewPeriodKey);
        }

        foreach (var reset in resets.Where(reset => reset.PreviousValue > 0))
        {
            var mapPart = string.IsNullOrEmpty(reset.MapLabel) ? string.Empty : $" {reset.MapLabel}";
            AppendReceiveDiagnostic($"[任務] 周期リセット {reset.Code}{mapPart} {reset.PreviousValue}/{reset.Required}→{reset.ResetTo} ({reset.Periodicity})");
        }
    }

    private async Task ApplyQuestProgressEventsAsync(IEnumerable<QuestProgressEvent> events)
    {
        // The spoiler gate holds back battle-sensitive events according to the setting, and only
        // the events it returns are applied now.
        var immediateEvents = questProgressSpoilerGate.DeferBattleSpoilerSensitiveEvents(
            events,
            settings.EnableFutureCommsMember);
        await ApplyQuestProgressEventsCoreAsync(immediateEvents);
    }
}
