/*
 * Turns harbor, battle and network observations into user-facing output: spoken non-combat
 * narration, heavy-damage and misdeploy warnings, toasts, receive-log lines and V8 profile
 * windows. Non-combat narration flows from rule evaluation to a queued background task that asks
 * the LLM gateway for one line, sanitizes it and speaks it through the TTS director. Battle
 * segments update the pending damage fields and activeSortieFleetIds, which in turn suppress
 * narration and feed the Nozaki supply targets. Events raised off the UI thread are marshalled
 * onto the Dispatcher, image-cache events are batched behind an Interlocked flag, and storage
 * writes run one after another on a lock-guarded task chain.
 */
using System.Diagnostics;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Core.Battle.Timeline;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    // --- Non-combat narration ---
    //
    // 戦闘外ナレーション（非戦闘ボイス）の評価と発話。
    private void CheckNonCombatVoiceNarration(
        bool firstFleetConditionRecoveryCompleted = false,
        bool allowExpeditionIdleNarration = false)
    {
        // Without a harbor snapshot the rules have nothing to evaluate, so no narration is
        // produced at all.
        if (latestHarborSnapshot is null)
        {
            return;
        }

        // Recovery counts as pending only when fleet 1 has a recovery target and its countdown has
        // not finished; with no target it is not pending.
        var firstFleetConditionRecoveryPending = harborNotificationRules.TryGetConditionRecoveryTarget(1, out var recoveryTarget) &&
                                                 !CountdownFormat.IsCountdownComplete(recoveryTarget);
        // Suppress is true during a sortie or practice battle, or while any fleet is still
        // recorded in activeSortieFleetIds by CheckBattleDamage.
        var context = new NonCombatVoiceNarrationContext(
            Snapshot: latestHarborSnapshot,
            Enabled: settings.EnableNonCombatVoiceNarration,
            Suppress: sortieInProgress || practiceBattleInProgress || activeSortieFleetIds.Count > 0,
            FirstFleetConditionRecoveryPending: firstFleetConditionRecoveryPending,
            FirstFleetConditionRecoveryCompleted: firstFleetConditionRecoveryCompleted,
            AllowExpeditionIdleNarration: allowExpeditionIdleNarration,
            PlayerCombinedFleetType: pipeline.ResolvePlayerCombinedFleetType(),
            ShipYomiByRosterId: BuildShipYomiByRosterId(),
            Now: DateTimeOffset.Now);
        // Each returned request is queued on its own; an empty result does nothing.
        foreach (var request in nonCombatVoiceNarrationRules.Evaluate(context))
        {
            QueueNonCombatVoiceNarration(request);
        }
    }

    private void QueueNonCombatVoiceNarration(NonCombatVoiceNarrationRequest request)
    {
        // The setting and endpoint are checked here before the log line is written, and checked
        // again in the background task because either may change in between.
        if (!settings.EnableNonCombatVoiceNarration || llmController.Current is null)
        {
            return;
        }

        // The fleet-communication text is logged synchronously before generation starts, so it
        // appears even if the LLM call later fails or returns nothing.
        AppendNarrationLine(DateTimeOffset.Now, request.Badge, request.FleetCommunicationText);
        // Fire-and-forget: the task handles its own exceptions, so nothing observes the returned
        // Task.
        _ = Task.Run(() => GenerateAndSpeakNonCombatVoiceNarrationAsync(request));
    }

    private async Task GenerateAndSpeakNonCombatVoiceNarrationAsync(NonCombatVoiceNarrationRequest request)
    {
        if (!settings.EnableNonCombatVoiceNarration)
        {
            return;
        }

        var endpoint = llmController.Current;
        // Repeats the queue-time check because Current may have become null before this background
        // task ran.
        if (endpoint is null)
        {
            return;
        }

        string? utterance = null;
        try
        {
            var payload = NonCombatVoiceNarrationPromptBuilder.Build(request);
            // The system prompt asks for a single Japanese sentence of about 30 and at most 36
            // characters with no explanation, lists, quotes, emoji or line breaks. The duplicate
            // key combines badge, subject and situation, and the gateway is given a limit of 3
            // queued or running requests.
            var gatewayRequest = new LlmGatewayRequest(
                "non-combat-voice",
                payload)
            {
                SystemPrompt = "セリフ本文だけを日本語1文で出力してください。30文字程度、長くても36文字。説明・箇条書き・引用符・絵文字・改行は禁止。",
                Temperature = 0.85,
                MaxTokens = 64,
                RequestTimeout = TimeSpan.FromSeconds(30),
                DuplicateKey = $"non-combat-voice:{request.Badge}:{request.Subject}:{request.Situation}",
                MaxQueuedOrRunning = 3
            };
            var generationResult = await llmController.GenerationGateway
                .CompleteAsync(gatewayRequest)
                .ConfigureAwait(false);
            // A non-exception failure leaves utterance null, so nothing is spoken and the LLM is
            // not reset.
            if (generationResult.Succeeded)
            {
                utterance = NonCombatVoiceNarrationPromptBuilder.SanitizeLine(generationResult.Value);
            }
        }
        catch (OperationCanceledException timeoutEx)
        {
            // The cancellation catch comes first so a timeout gets its own log message; both paths
            // reset the LLM and fall through with utterance still null.
            await ResetLlmAfterRequestFailureAsync(timeoutEx, "非戦闘ボイスナレーション生成がタイムアウト");
        }
        catch (Exception ex)
        {
            await ResetLlmAfterRequestFailureAsync(ex, "非戦闘ボイスナレーション生成に失敗");
        }

        // The setting is read again after the await so turning narration off mid-generation stops
        // the speech.
        if (string.IsNullOrWhiteSpace(utterance) || !settings.EnableNonCombatVoiceNarration)
        {
            return;
        }

        await SpeakNonCombatVoiceNarrationAsync(utterance).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps roster ID to a katakana reading for the narration rules. Ships without a reading are
    /// skipped, and if a roster ID appears more than once the first ship's reading wins. No roster
    /// snapshot or no ships yields an empty map.
    /// </summary>
    private IReadOnlyDictionary<int, string> BuildShipYomiByRosterId()
    {
        var ships = latestRosterSnapshot?.Ships;
        if (ships is null || ships.Count <= 0)
        {
            return new Dictionary<int, string>();
        }

        return ships
            .Where(ship => !string.IsNullOrWhiteSpace(ship.Yomi))
            .GroupBy(static ship => ship.RosterId)
            .ToDictionary(
                static group => group.Key,
                static group => KantaiCommsRoom.Windows.BattleVoice.BattleTtsDirector.ToKatakana(group.First().Yomi!));
    }

    private async Task SpeakNonCombatVoiceNarrationAsync(string text)
    {
        if (!settings.EnableNonCombatVoiceNarration || battleTtsDirector is null)
        {
            return;
        }

        try
        {
            // The 60-second limit applies only to starting the voice service; SpeakTextAsync is
            // not given this token.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var started = await battleVoiceService.EnsureStartedAsync(cts.Token).ConfigureAwait(false);
            // If the service did not start, the line is dropped silently.
            if (!started)
            {
                return;
            }

            await battleTtsDirector.SpeakTextAsync(text, "触接", "none").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures are logged at Debug and swallowed, so a speech error never reaches the
            // fire-and-forget caller.
            Log.Debug(ex, "非戦闘ボイスナレーション発話に失敗(無視)");
        }
    }

    /// <summary>
    /// 戦闘セグメントから大破艦（退避済みを除く）を抽出し、
    /// 出撃中の艦隊と保留中の被害情報を更新する。
    /// </summary>
    private void CheckBattleDamage(BattleSegment segment)
    {
        // 演習は大破警告の対象外とし、保留中の被害情報をリセットする。
        if (segment.ResponseKind.StartsWith("api_req_practice/", StringComparison.Ordinal))
        {
            // Clearing every pending field here keeps a practice battle from carrying over damage
            // from an earlier sortie.
            pendingBattleDamage = Array.Empty<string>();
            pendingBattleFriendlyStates = Array.Empty<FriendlyShipState>();
            pendingBattleFleetId = 0;
            UpdateDamageGlow(DamageGlowState.None);
            return;
        }

        // Confirmed evacuations are applied first so retreated ships carry Evacuated and are
        // excluded below.
        var friendlyStates = sortieEvacuationTracker.ApplyConfirmedEvacuations(segment.FleetId, segment.FriendlyStates);
        // Only ships in the 大破 state that have not evacuated count, with duplicate names removed.
        var heavilyDamaged = friendlyStates
            .Where(state => state.State == "大破" && !state.Evacuated)
            .Select(static state => state.Name)
            .Distinct()
            .ToArray();

        // 大破艦が出たら出撃中として扱う。
        if (heavilyDamaged.Length > 0)
        {
            sortieInProgress = true;
        }

        if (segment.FleetId > 0)
        {
            // A positive fleet ID is recorded as active. If any friendly state belongs to the
            // second fleet, the next fleet is added too, capped at 4: fleet 1 adds 2, while fleet
            // 4 would map to 4 itself.
            activeSortieFleetIds.Add(segment.FleetId);
            if (friendlyStates.Any(static state => state.FleetRole == CombatantFleetRole.SecondFleet))
            {
                activeSortieFleetIds.Add(Math.Min(segment.FleetId + 1, 4));
            }
            UpdateSortieFleetPanel(null);
        }

        // These are overwritten on every non-practice segment, so a segment with no heavy damage
        // replaces an earlier list with an empty array.
        pendingBattleDamage = heavilyDamaged;
        pendingBattleFriendlyStates = friendlyStates;
        pendingBattleFleetId = segment.FleetId;
    }

    private IReadOnlyList<string> GetDamagedFleetShips()
    {
        // Reads heavy damage from the harbor snapshot for all active sortie fleets rather than
        // from the battle segment, deduplicating names ordinally.
        return latestHarborSnapshot.GetDamageWarningSubjects(
                    activeSortieFleetIds,
                    DateTimeOffset.Now)
            .Where(ship => ship.IsHeavilyDamaged())
            .Select(static ship => ship.Name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private void ShowDamageWarning(IReadOnlyList<string> shipNames)
    {
        // An empty list shows nothing. Two names A and B produce "A、Bが大破！" for the overlay, the
        // toast and the log.
        if (shipNames.Count == 0)
        {
            return;
        }

        var warning = string.Join("、", shipNames) + "が大破！";
        overlays?.ShowDamageWarning(warning);
        ShowToast("大破警告", warning);

        // ナレーションログに戦闘グループ付きで記録
        RemovePlaceholder(NarrationItems);
        // When no battle is current, the entry is grouped under the fallback key "alert" and
        // header "警告".
        var key = string.IsNullOrEmpty(currentBattleKey) ? "alert" : currentBattleKey;
        var header = string.IsNullOrEmpty(currentBattleHeader) ? "警告" : currentBattleHeader;
        var sortKey = BattleTimelineLogFormatting.BuildSortKey(currentBattleSeq, phaseRank: 99);
        AppendLogEntry(NarrationItems, LogEntryViewModel.Create(DateTimeOffset.Now, "警告", warning)
            .WithGroup(key, header, currentBattleTimeText, sortKey), MaxNarrationEntries);
    }

    private void HideDamageWarning()
    {
        overlays?.HideDamageWarning();
    }

    private void ShowSallyMisdeployWarning(SallyMisdeployEvaluation evaluation)
    {
        // A None level or an empty reserved list hides any warning still on screen instead of
        // leaving it stale.
        if (evaluation.Level == SallyMisdeployLevel.None || evaluation.ReservedShips.Count == 0)
        {
            HideSallyMisdeployWarning();
            return;
        }

        // Ship names are deduplicated ordinally before display.
        overlays?.ShowSallyMisdeployWarning(new AmbientSallyWarningContent(
            evaluation.Level,
            evaluation.ReservedShips
                .Select(static ship => ship.ShipName)
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            SallyBadgeViewModel.FromAreas(evaluation.TaggedSallyAreas, null, ResolveSallyPlateSource)));
    }

    private void HideSallyMisdeployWarning()
    {
        overlays?.HideSallyMisdeployWarning();
    }

    // --- Window Events ---

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Tells the overlays whether the owner window is active.
        overlays?.SetOwnerActive(true);
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        overlays?.SetOwnerActive(false);
    }

    private void OnWindowLocationChanged(object? sender, EventArgs e)
    {
        // Moving the window repositions every overlay and tells the mobile cast controller that
        // the capture geometry changed.
        overlays?.RepositionAll();
        mobileCastController.NotifyCaptureGeometryChanged();
    }

    private void UpdateDamageGlow(DamageGlowState state)
    {
        overlays?.SetDamageGlow(state);
    }

    private void ShowModernizationToast(ModernizationResultSnapshot result)
    {
        // A result with no gains shows no toast and writes no log line.
        if (result.Gains.Count == 0)
        {
            return;
        }

        // A gain at or above a positive Max gets a highlighted "MAX" chip. Otherwise a Delta of 2
        // with Current 50 and Max 60 shows "+2" and "(50/60)", and a Max of 0 shows only "(50)".
        var chips = result.Gains.Select(static gain =>
        {
            if (gain.Max > 0 && gain.Current >= gain.Max)
            {
                return new ToastChip($"{gain.Label} +{gain.Delta}", "MAX", true);
            }

            return new ToastChip(
                $"{gain.Label} +{gain.Delta}",
                gain.Max > 0 ? $"({gain.Current}/{gain.Max})" : $"({gain.Current})",
                false);
        }).ToArray();

        var content = new NotificationToastContent(
            IconKey: "hammer",
            Label: "近代化改修成功",
            Subject: result.ShipName,
            Message: null,
            Chips: chips,
            HoldSeconds: null);
        // The same toast text goes to the fleet-communication log, stamped with the observation
        // time rather than the current time.
        AppendFleetCommunication($"[{content.Label}] {NotificationToastText.Format(content)}", result.ObservedAt);
        ShowNotificationToast(content);
    }

    private void ShowNewShipEncounterToast(NewShipEncounterSnapshot encounter)
    {
        const string body = "ロックを忘れずに";
        ShowNotificationToast(new NotificationToastContent("ship", "邂逅", $"艦娘「{encounter.ShipName}」と邂逅！", body));
    }

    private void NotifySallyAreaAssigned(SallyAreaAssignedSnapshot assignment)
    {
        var areaName = DefaultSallyAreaLabelResolver.Instance.GetDisplayName(assignment.SallyArea);
        // An area with a blank display name is reported neither in the log nor as a toast.
        if (string.IsNullOrWhiteSpace(areaName))
        {
            return;
        }

        // The fleet suffix is added only for a positive fleet ID.
        var fleetPart = assignment.FleetId > 0 ? $"(艦隊{assignment.FleetId})" : string.Empty;
        var narrationMessage = $"{assignment.ShipName} に {areaName} が付きました{fleetPart}";
        AppendNarrationLine(assignment.ObservedAt, "札", narrationMessage);
        ShowNotificationToast(new NotificationToastContent("info", "札付与", assignment.ShipName, $"{areaName} が付きました{fleetPart}"));
    }

    private void ShowNotificationToast(NotificationToastContent content)
    {
        overlays?.ShowToast(content);
    }

    /// <summary>戦闘フェーズ更新時にトーストの戦闘中抑止状態を反映する。</summary>
    private void UpdateToastSuppression(ResponseClassification classification)
    {
        overlays?.UpdateBattlePhase(classification);
    }

    private void CheckExpeditionSupply()
    {
        if (latestHarborSnapshot is null)
        {
            return;
        }

        // Only fleets 2 to 4 that are not on an expedition and are unsupplied are listed; fleets 2
        // and 4 produce "第2艦隊・第4艦隊が補給されていません".
        var unsupplied = latestHarborSnapshot.Fleets
            .Where(fleet => fleet.FleetId is >= 2 and <= 4 && fleet.Expedition is null && IsFleetUnsupplied(fleet))
            .Select(fleet => $"第{fleet.FleetId}艦隊")
            .ToArray();
        if (unsupplied.Length == 0)
        {
            return;
        }

        ShowNotificationToast(new NotificationToastContent(
            IconKey: "info",
            Label: "補給未完了",
            Subject: string.Join("・", unsupplied) + "が補給されていません",
            Message: null));
    }

    private IReadOnlyDictionary<int, DateTimeOffset> UpdateNozakiSupplyTargets(
        int fleetId,
        FleetSnapshot? fleetSnapshot,
        DateTimeOffset observedAt)
    {
        // Whether the fleet is currently on sortie is read from activeSortieFleetIds and passed to
        // the tracker with the observation time.
        return nozakiSupplyTracker.UpdateTargets(
            fleetId,
            fleetSnapshot,
            activeSortieFleetIds.Contains(fleetId),
            observedAt);
    }

    private void UpdateNozakiSupplyCountdowns()
    {
        if (latestHarborSnapshot is null || FleetTabItems.Count == 0)
        {
            return;
        }

        // Tab index i is treated as fleet i + 1, so the tabs must stay in fleet order.
        for (var index = 0; index < FleetTabItems.Count; index++)
        {
            var fleetId = index + 1;
            var fleetSnapshot = latestHarborSnapshot.GetFleet(fleetId);
            var completionTargets = UpdateNozakiSupplyTargets(fleetId, fleetSnapshot, latestHarborSnapshot.ObservedAt);
            foreach (var ship in FleetTabItems[index].Ships)
            {
                // Ships without a positive roster ID or without a completion target get empty
                // text, which clears any earlier countdown.
                ship.NozakiSupplyText = ship.RosterId > 0 &&
                    completionTargets.TryGetValue(ship.RosterId, out var completionTarget)
                    ? CountdownFormat.FormatNozakiSupplyCountdown(completionTarget)
                    : string.Empty;
            }
        }
    }

    private void QueueStorageWrite(Func<Task> operation, string context)
    {
        lock (storageWriteQueueGate)
        {
            // Each write is chained after the current tail under the lock, so writes run one at a
            // time in queue order. Unwrap makes the new tail finish only when the async operation
            // finishes, and because errors are logged and swallowed, one failed write never breaks
            // the chain.
            storageWriteQueueTail = storageWriteQueueTail
                .ContinueWith(
                    async _ =>
                    {
                        try
                        {
                            await StorageBackground.RunAsync(operation).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "背景ストレージ書込に失敗: {Context}", context);
                        }
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default)
                .Unwrap();
        }
    }

    private Task FlushStorageWritesAsync()
    {
        lock (storageWriteQueueGate)
        {
            // Returns the tail at this moment; writes queued after this call are not covered by
            // the returned Task.
            return storageWriteQueueTail;
        }
    }

    private async Task BeginV8ExecutionProfileWindowAsync(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification)
    {
        // A profile window is opened only for battle-start and map-start responses.
        if (v8ExecutionProfileObserver is null || !IsBattleProfileStartKind(classification.Kind))
        {
            return;
        }

        await v8ExecutionProfileObserver.BeginBattleWindowAsync(
                classification.RouteName,
                classification.Kind.ToString(),
                response.ReceivedAt,
                response.ReceivedTimestamp)
            .ConfigureAwait(true);
    }

    private async Task CompleteV8ExecutionProfileWindowAsync(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification)
    {
        if (v8ExecutionProfileObserver is null)
        {
            return;
        }

        // While a background completion is still running, a response that is not a start kind is
        // skipped. Otherwise that completion is awaited first, so windows never overlap.
        var queuedCompletion = queuedV8CompletionTask;
        if (queuedCompletion is not null)
        {
            if (!queuedCompletion.IsCompleted && !IsBattleProfileStartKind(classification.Kind))
            {
                return;
            }

            await queuedCompletion.ConfigureAwait(true);
            // The field is cleared only if no newer completion replaced it during the await.
            if (ReferenceEquals(queuedV8CompletionTask, queuedCompletion))
            {
                queuedV8CompletionTask = null;
            }
        }

        await v8ExecutionProfileObserver.CompleteActiveWindowAsync(
                classification.RouteName,
                classification.Kind.ToString(),
                response.ReceivedAt,
                response.ReceivedTimestamp)
            .ConfigureAwait(true);
    }

    private void QueueV8ExecutionProfileWindowCompletion(
        ObservedWebResponseEventArgs response,
        ResponseClassification classification)
    {
        if (v8ExecutionProfileObserver is null)
        {
            return;
        }

        // Only one background completion runs at a time; a request arriving while the previous one
        // is unfinished is dropped.
        var previousCompletion = queuedV8CompletionTask;
        if (previousCompletion is not null && !previousCompletion.IsCompleted)
        {
            return;
        }

        queuedV8CompletionTask = CompleteQueuedV8ExecutionProfileWindowAsync(
            v8ExecutionProfileObserver,
            classification.RouteName,
            classification.Kind.ToString(),
            response.ReceivedAt,
            response.ReceivedTimestamp);
    }

    /// <summary>
    /// Static and given the observer directly, so it uses the observer captured at queue time.
    /// Failures are logged as warnings and the elapsed time is always logged.
    /// </summary>
    private static async Task CompleteQueuedV8ExecutionProfileWindowAsync(
        V8ExecutionProfileObserver observer,
        string routeName,
        string kind,
        DateTimeOffset observedAt,
        long observedTimestamp)
    {
        var startedAt = Stopwatch.GetTimestamp();
        try
        {
            await observer.CompleteActiveWindowAsync(routeName, kind, observedAt, observedTimestamp)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "V8 execution observation background completion failed: route={RouteName} kind={Kind}",
                routeName,
                kind);
        }
        finally
        {
            Log.Information(
                "V8 execution observation background completion: route={RouteName} kind={Kind} elapsedMs={ElapsedMs:F1}",
                routeName,
                kind,
                Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
        }
    }

    private void OnV8ExecutionProfileDiagnosticMessage(
        object? sender,
        ObservedNetworkDiagnosticEventArgs e)
    {
        // The detailed-diagnostics setting raises these messages from Debug to Information.
        if (settings.EnableBattleTimelineDetailedDiagnostics)
        {
            Log.Information("V8 execution observer: {Message}", e.Message);
            return;
        }

        Log.Debug("V8 execution observer: {Message}", e.Message);
    }

    private static bool IsBattleProfileStartKind(KancolleResponseKind kind)
    {
        return kind is KancolleResponseKind.BattleStart or KancolleResponseKind.MapStart;
    }

    private void OnObservedRoute(object? sender, ObservedNetworkRouteEventArgs e)
    {
        // Calls from other threads re-enter this handler on the UI thread at Background priority.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnObservedRoute(sender, e), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        observedRouteCount++;
        // Sources other than CDP and WebView2 add only to the total count.
        if (e.Source == "CDP")
        {
            cdpRouteCount++;
        }
        else if (e.Source == "WebView2")
        {
            webView2RouteCount++;
        }

        if (e.ShouldFetchBody)
        {
            fetchableApiRouteCount++;
        }

        // 受信ログは同一ルートの高頻度通信（戦闘セグメント連打など）がタイムライン全体を
        // 占有しないよう、同一ルートは一定時間に1エントリへ間引く。UIログのみの変更で、
        // 解析処理には影響しない（解析は通常のルート処理で行われる）。
        var receiveLogNow = DateTimeOffset.Now;
        // A route seen again within the dedup window only refreshes the stats; no log line or
        // status text is written.
        if (receiveLogRouteLastLogged.TryGetValue(e.RouteName, out var receiveLogLastAt)
            && receiveLogNow - receiveLogLastAt < ReceiveLogRouteDedupWindow)
        {
            UpdateReceiveStats();
        }
        else
        {
            // テーブルが肥大化したら古いキーが残り続けないよう丸ごとリセットする。
            if (receiveLogRouteLastLogged.Count > 256)
            {
                receiveLogRouteLastLogged.Clear();
            }

            receiveLogRouteLastLogged[e.RouteName] = receiveLogNow;
            AppendReceiveLog(receiveLogFormatter.FormatRoute(e.ReceivedAt, e.RouteName, e.StatusCode, e.Kind, e.ShouldFetchBody));
            UpdateReceiveStats();
            SetStatus($"受信 {observedRouteCount}: {e.RouteName}");
        }
    }

    private void OnGameClientVersionObserved(object? sender, ObservedGameClientVersionEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnGameClientVersionObserved(sender, e), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        if (isClosing)
        {
            return;
        }

        // The expected script query comes from the current animation-duration document, and the
        // tracker decides whether the observed version warrants a notice.
        var expectedScriptQuery = BattleAnimationDurations.Current.Document
            .BattleTimelineCoverage.ScriptQuery;
        if (gameClientVersionUpdateTracker.TryCreateUpdateNotice(e.Version, expectedScriptQuery, out var notice))
        {
            AppendFleetCommunication(notice, e.ObservedAt);
        }
    }

    private void OnNetworkDiagnosticMessage(object? sender, ObservedNetworkDiagnosticEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => OnNetworkDiagnosticMessage(sender, e), System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        AppendReceiveLog(receiveLogFormatter.FormatDiagnostic(e.ObservedAt, e.Message));
        AppendReceiveDiagnostic($"通信監視: {e.Message}");
    }

    private void OnReceivedImageIndexRefreshed(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(
                () => OnReceivedImageIndexRefreshed(sender, e),
                System.Windows.Threading.DispatcherPriority.Background
            );
            return;
        }

        // After the hop to the UI thread the window may already be closing, so closing is checked
        // only after the dispatch.
        if (isClosing)
        {
            return;
        }

        RefreshImageCacheStatus();
        ScheduleImageCacheUiRefresh();
        voyageJournalWindow?.RefreshShipAppraisalArt();
        sortieMap?.RetryPending(isClosing);
    }

    private void OnBrowserCacheChanged(object? sender, EventArgs e)
    {
        if (isClosing)
        {
            return;
        }

        // Always posts to the Dispatcher whatever the calling thread; closing is checked before
        // posting and passed on to RetryPending.
        Dispatcher.InvokeAsync(() =>
        {
            sortieMap?.RetryPending(isClosing);
            ScheduleDelayedFleetImageRefreshes();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnMapResourceCached(object? sender, MapResourceCachedEventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(
                () => OnMapResourceCached(sender, e),
                System.Windows.Threading.DispatcherPriority.Background
            );
            return;
        }

        if (isClosing)
        {
            return;
        }

        sortieMap?.RefreshCachedMap(e.Area, e.Map, isClosing);
    }

    private void OnImageCached(object? sender, ObservedImageCachedEventArgs e)
    {
        // Every event is queued, but only the caller that flips the flag from 0 to 1 starts a
        // flush.
        pendingImageCachedEvents.Enqueue(e);
        if (Interlocked.Exchange(ref imageCachedUiFlushScheduled, 1) == 0)
        {
            _ = FlushImageCachedEventsAsync();
        }
    }

    private async Task FlushImageCachedEventsAsync()
    {
        try
        {
            // The delay lets a burst of events pile up so the UI applies them in one batch.
            await Task.Delay(ImageCacheUiRefreshBatchDelay).ConfigureAwait(false);

            var batch = new List<ObservedImageCachedEventArgs>();
            while (pendingImageCachedEvents.TryDequeue(out var cachedEvent))
            {
                batch.Add(cachedEvent);
            }

            // When closing, the drained events are discarded.
            if (batch.Count == 0 || isClosing)
            {
                return;
            }

            await Dispatcher.InvokeAsync(
                () => ApplyImageCachedEventBatch(batch),
                System.Windows.Threading.DispatcherPriority.Background
            );
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "画像キャッシュ通知の UI 一括反映に失敗");
        }
        finally
        {
            // The flag is reset and the queue checked again, because an event queued after
            // draining but before this reset saw the flag still set and started no flush of its
            // own.
            Interlocked.Exchange(ref imageCachedUiFlushScheduled, 0);
            if (!isClosing && !pendingImageCachedEvents.IsEmpty &&
                Interlocked.Exchange(ref imageCachedUiFlushScheduled, 1) == 0)
            {
                _ = FlushImageCachedEventsAsync();
            }
        }
    }
}
