/*
 * Applies one parsed harbor update to the window. `pipeline.Process` builds a snapshot, which then
 * drives sortie and battle state, cut-in badges, quest achievements, expedition selection and
 * tech-stock text, the bath dock and the dashboards. The snapshot can be replaced along the way,
 * by quest marking and by `shipRepairFacilityData.Apply`. Every step after a replacement uses the
 * newer value, and `latestHarborSnapshot` ends on the dashboard version. At the end, once the
 * storyteller has started, the snapshot is queued for expedition-return announcements, which a
 * single lazily started pump drains.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;
using Serilog;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    private async Task ApplyHarborUpdateAsync(HarborUpdate update, ResponseClassification? classification = null)
    {
        // Pure mutators run inline on the UI thread — they only touch
        // the pooled HarborSession. The DTO stays valid until we return, so no
        // snapshot is built here. Do NOT call StateAggregator.Apply on the background thread.
        var snapshot = pipeline.Process(update);
        // Stored at once so code called before the dashboard step sees this update's snapshot. It
        // is overwritten again once the dashboard data has been applied.
        latestHarborSnapshot = snapshot;

        // 「受け取った報告を間違えず保管できている安心感」用に、分類結果と出撃
        // 終了 feed を UI スレッドへ転送する(README「物語シーン生成: シフト先」)。
        if (sortieStatusDashboard is not null)
        {
            // The classification is optional; without one, only a sortie result can reach the
            // dashboard.
            if (classification is not null)
            {
                sortieStatusDashboard.RecordClassification(classification);
            }

            if (update.SortieResult is not null)
            {
                sortieStatusDashboard.RecordSortieResult(update.SortieResult);
            }
        }

        // 艦隊集結演習: 完了時は完了画面を出す(pending を従来どおり残しておき、以降の 234/599 をクイック集結演習へ流す)。
        if (FleetGatheringPracticeProtocol.IsFleetGatheringComplete(update.Kind, update.SourcePath))
        {
            AppendTimeline("艦隊集結演習が完了", "基礎演習と集結演習を両方」完了し、クイックに続いて開始できます。");
            ShowBalloon("艦隊集結演習", "基礎演習と集結演習を両方終了しました。", ControlAppearance.Caution);
        }

        if (FleetGatheringPracticeClassifier.IsGatheringMapUpdate(update, fleetGatheringPracticePending))
        {
            // Example: with gathering practice pending and map progress present the phase is "始動".
            // Without pending, a `SallyEndFlagUpdated` of true gives "終了", and anything else gives
            // null.
            var phase = fleetGatheringPracticePending && update.MapProgress is not null
                ? "始動"
                : update.SallyEndFlagUpdated == true ? "終了" : null;
            GameOverlay?.UpdateFleetGatheringPracticeMapProgress(update.MapProgress, phase);
        }

        // 戦果/通知のフィードバック音。10 秒・一体のレンジで戦果は重ならない(README 決定)。
        if (update.SenkaGained == true && announcementSoundEnabled)
        {
            // The sound plays only when `SenkaGained` is explicitly true and announcement sounds
            // are enabled.
            notificationSoundPlayer.Play(AppSound.SenkaGained);
        }

        // 改修工廠の改修レシート(プレイヤー要望 #1)。通常の改修と改修工廠で使われる改修専用艦の退役
        // (SourcePath == ship/destroyShipUpgradeDeck)を 1 枚の失レシートにまとめる。投入順は使用ごとの
        // ship_id / teitokuLv ログに記録して会話で再構成するため、レシートは compact のまま物語(うん)に渡す。
        if (update.PowerUp?.Success is true
            || PowerUpFactoryReceiptFeed.IsUpgradeSupply(update.Kind, update.SourcePath))
        {
            // The ingested receipt is built against the latest resource snapshot, and the result
            // replaces any pending receipt announcement.
            pendingPowerUpFactoryReceiptAnnouncement = PowerUpFactoryReceiptFeed.AppendReceiptTaskInfo(
                powerUpFactoryReceiptFeed.Ingest(update, pipeline.LatestResourceSnapshot));
        }
        else if (powerUpFactoryReceiptFeed.Clear()
            && (update.Kind is HarborUpdateKind.Practice or HarborUpdateKind.SortieStarted))
        {
            // 演習・出撃開始は改修準備から抜けたシグナル。取りこぼしたレシートの艦材料が、次の場面の
            // 台帳(引くだけ)へ漏れ出さないよう、見ていないレシートをここで畳んで物語へ渡す。
            BeginGeneration(WorkbenchResultGenerationKind.ConstructionResult);
        }

        // refresh overlays whenever battle ends (applies to manual clicks AND
        // automatic harbor returns)
        if (update.Kind == HarborUpdateKind.BattleEnded)
        {
            // Not awaited, so this method does not wait for the refresh and does not observe its
            // failures.
            _ = dualDashboard?.RefreshMissionsAsync(); // 戦績を同期(目印)
        }

        if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed
            && update.ExpeditionResultCode is not null
            && DiscordActivityPresence.IsSingleShipSelectionCode(update.ExpeditionResultCode))
        {
            // A missing fleet id becomes 0, which clears the selections of every fleet instead of
            // one.
            var fleetId = update.ExpeditionResultFleetId ?? 0;
            var cleared = fleetId > 0
                ? pipeline.ClearExpeditionSelection(fleetId)
                : pipeline.ClearExpeditionSelection();
            if (cleared > 0)
            {
                var scope = fleetId > 0 ? FleetFormat.ToFleetHeader(fleetId) : "遠征";
                Log.Information("選択式遠征結果を検出したため判別用 ship_id を {Count} 件クリア: {Scope} from {Source}", cleared, scope, update.SourcePath);
            }
        }

        // 母港帰投(任務/遠征一覧)なら現在のキャッシュで建造・開発カウンタを落として描く。
        // 母港一覧が新データでも混ぜない、艦隊配列も状態遷移も引かず不安要素として
        // 上の新鮮な HarborSnapshot へ継承する(README「母港帰投シーン 不安要素」)。
        if (update.Kind == HarborUpdateKind.ShipList)
        {
            // Applied only to ship-list updates, and it reads from `pipeline` as well as the
            // snapshot.
            BattleResultCounterReconciler.StaleCacheSnapshotForQuestResults(snapshot, pipeline);
        }

        // 遠征結果の port は分類済みなので遠征駐留情報を反映する。
        // (ExpeditionResultRevealed は戦果カウンタを無条件加算してしまうため対象外。)
        ApplyExpeditionResidenceFromPortResult(update, snapshot);

        // Reconcile sortie state ONLY with the classification of the response
        // whose arrival we are currently applying — never with leftover state
        // from the previous response. A sortie is live while
        // sortieInProgress (set by the decisive response) holds, or while this
        // same response is still carrying fresh sortie/battle data (the
        // decisive response may arrive in the same pass). Applies equally to
        // SortieStarted and BattleStart once the decisive response arrives.
        bool currentIsSortieResponse = ResponseClassification.IsSortieResponse(classification, sortieInProgress);

        // Update sortie/battle state only when this update carries sortie data.
        if (update.Sortie is not null || update.Battle is not null)
        {
            if (currentIsSortieResponse)
            {
                UpdateSortieBattleState(snapshot);
            }
            else
            {
                // The dashboard note says why no sortie started: either no classification has
                // arrived yet, or the classification's reason is given.
                var context = classification is null
                    ? "まだ出撃判定は届いていません。母港等の保護候補なら出撃を開始しません。"
                    : $"通信は{classification.Reason}のため出撃を開始しません。";
                sortieStatusDashboard?.RecordBlockedBattleFleetChange(DateTimeOffset.Now, context);
            }

            // The overlay and the misdeploy warning are refreshed for any sortie or battle data,
            // even when the sortie state was left unchanged.
            RefreshGameOverlay(snapshot);
            UpdateSallyMisdeployWarning(snapshot);
        }

        // Cut-in opportunity from the latest enemy-vitals snapshot (live sortie only).
        if (update.EnemyHpVitals is not null && currentIsSortieResponse)
        {
            // Enemy ship id resolution order: first, for paths ending in "ld_airbattle", a
            // positive override taken from the extra fields. Next, the catalog row for the hostile
            // object id. Last, an id parsed from the source path. If all three fail, the id is
            // null and no cut-in is evaluated.
            int? enemyShipId = update.SourcePath.EndsWith("ld_airbattle", StringComparison.OrdinalIgnoreCase)
                && update.ExtraFields.TryGetValue(AircraftAltrReportInterpreter.ShipIdOverrideExtraField, out var resolvedEnemyId)
                        && resolvedEnemyId > 0
                ? resolvedEnemyId
                : (pipeline.CatalogRowForHostileObject(update.EnemyHpVitals.ObjectId)?.ShipId
                    ?? (EnemyDamageObjectIdParser.TryResolveHostileObject(
                        update.SourcePath,
                        pipeline.CatalogRowForHostileObject,
                        out var parsed) ? parsed : (int?)null));
            if (enemyShipId is { } armedEnemyId && armedEnemyId > 0)
            {
                var tentativeCut = sortieCutInEngine.EvaluateOnEnemyObserved(armedEnemyId, update.EnemyHpVitals.ObjectId, pipeline.LatestHarborSnapshot);
                // The first evaluation is only a probe for `ShouldApplyLiveEnemyCutInAsync`. The
                // await lets other UI work run before the rest of this update is applied.
                if (tentativeCut is not null && await ShouldApplyLiveEnemyCutInAsync(tentativeCut, cancellationToken: default))
                {
                    // The second evaluation treats having no candidate as fatal. Its result, null
                    // included, replaces the stored opportunity and the badge.
                    var cut = sortieCutInEngine.EvaluateOnEnemyObserved(armedEnemyId, update.EnemyHpVitals.ObjectId, pipeline.LatestHarborSnapshot, noCandidateIsFatal: true);
                    sortieCutInOpportunity = cut;
                    UpdateCutInBadge(cut);
                    if (cut is not null) Log.Information("カットイン通知: enemy={ObjectId} {Label} at {Ratio:P0}", cut.EnemyObjectId, cut.ConditionLabel, cut.RemainingRatio);
                }
            }
        }

        // Quest completions are independent (friendly side), but echo only once.
        announcedQuestCompletionKeys.Clear();
        // The key set was cleared just above, so duplicates are caught only within one update.
        // Every listed id is still marked reported on the snapshot, whether or not it was
        // announced.
        foreach (int questId in update.QuestCompleted)
        {
            // An achievement shows for the pre-game recovery id, or when storage has a completion
            // report. `Add` returning false suppresses a second showing of the same id.
            if ((questId == QuestCompletionStatus.PreGameRecoveryId
                    || storage?.HasQuestCompletionReport(questId) == true)
                && announcedQuestCompletionKeys.Add(questId.ToString()))
            {
                ShowQuestCompletionAchievement(questId);
            }
            snapshot = QuestCompletionStatus.MarkReported(snapshot, questId);
        }
        QuestCompletionNotificationState.ApplyDistinctAchievements(snapshot);

        if (update.Kind == HarborUpdateKind.ExpeditionSelectShipData)
        {
            foreach (var techStock in update.ExpeditionTechStocks)
            {
                // Each tech stock overwrites the text, so only the last one stays visible.
                ExpeditionTechStockText = QuestTechStockEvaluator.FormatTechStockShort(techStock.AllItems, autoItems: null);
            }
        }
        else
        {
            // For every other kind, each evaluated candidate clears its fleet's selection and
            // overwrites the shared text, so the last candidate's text wins.
            foreach (var candidate in ExpeditionFleetCandidateEvaluator.EvaluateAll(update.ExpeditionFleetCandidates))
            {
                pipeline.ClearExpeditionSelection(candidate.FleetId);
                ExpeditionTechStockText = candidate.TechStockText;
                expeditionQuestCandidateManualText?.Apply(candidate);
                ApplyExpeditionSideFleetCandidateEvaluation(candidate);
            }
        }

        // This branch handles result ships when the fleet id is missing or 0. The next branch
        // handles the same list when the fleet id is known.
        if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed
            && update.ExpeditionResultShips.Length > 0
            && (update.ExpeditionResultFleetId ?? 0) == 0)
        {
            foreach (var result in ExpeditionResultEvaluator.EvaluateAll(update))
            {
                pipeline.ClearExpeditionSelection(result.FleetId);
                ExpeditionTechStockText = QuestTechStockEvaluator.FormatTechStockShort(ShipTechStockCalculator.Sum(result.RewardShips), QuestTechStockEvaluator.AutoRewardItems(result.RewardShips));
                ApplyExpeditionSideResultEvaluation(result);
                if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed)
                {
                    TrackCompletedExpedition(update);
                }
            }
        }
        else if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed
            && update.ExpeditionResultShips.Length > 0)
        {
            foreach (var result in ExpeditionResultEvaluator.EvaluateAll(update))
            {
                pipeline.ClearExpeditionSelection(result.FleetId);
                ExpeditionTechStockText = QuestTechStockEvaluator.FormatTechStockShort(ShipTechStockCalculator.Sum(result.RewardShips), QuestTechStockEvaluator.AutoRewardItems(result.RewardShips));
                ApplyExpeditionSideResultEvaluation(result);
                if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed)
                {
                    TrackCompletedExpedition(update);
                }
            }
        }
        else if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed
            && update.ExpeditionResultCode is not null)
        {
            int desiredFleetId = update.ExpeditionResultFleetId ?? 0;
            ExpeditionResultEvaluation? result;
            if (desiredFleetId > 0)
            {
                result = pipeline.SelectExpeditionResult(desiredFleetId, update.ExpeditionResultCode);
                if (result is null)
                {
                    Log.Warning("指定艦隊の遠征結果抽出コード {Code} に候補がありません {FleetId} from {Source}", update.ExpeditionResultCode, desiredFleetId, update.SourcePath);
                }
            }
            else
            {
                // Example: a null fleet id becomes 0, so nothing is selected, a warning is logged
                // and no completed expedition is tracked.
                result = null;
                Log.Warning("遠征結果の艦隊識別子が未解決のため結果抽出を行いません: code={Code} path={Path}", update.ExpeditionResultCode, update.SourcePath);
            }
            if (result is not null)
            {
                pipeline.ClearExpeditionSelection(result.FleetId);
                ExpeditionTechStockText = QuestTechStockEvaluator.FormatTechStockShort(ShipTechStockCalculator.Sum(result.RewardShips), QuestTechStockEvaluator.AutoRewardItems(result.RewardShips));
                ApplyExpeditionSideResultEvaluation(result);
                if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed)
                {
                    TrackCompletedExpedition(update);
                }
            }
        }

        // Returns the snapshot to use from here on, plus a flag saying whether the bath dock needs
        // a refresh.
        var dashboardUpdate = shipRepairFacilityData.Apply(
            update,
            snapshot,
            fleetConditionRestRatioTextFormat);
        ScheduleHarborDashboardUpdate(dashboardUpdate.Snapshot, update.SourcePath);
        latestHarborSnapshot = dashboardUpdate.Snapshot;

        // Later steps, including the quest and overlay calls at the end, use the dashboard's
        // snapshot when it differs.
        if (dashboardUpdate.Snapshot != snapshot)
        {
            snapshot = dashboardUpdate.Snapshot;
        }

        // The dock refreshes when the repair data asks for it, and also for ship-list, practice,
        // sortie-start and resupply updates.
        if (dashboardUpdate.RefreshBathDock
            || update.Kind is HarborUpdateKind.ShipList or HarborUpdateKind.Practice or HarborUpdateKind.SortieStarted or HarborUpdateKind.ResupplyPerformed)
        {
            // ship_id / equipment などが十分に同梱される母港受信時は、旧鎮守府 JSON の遅延にかかわらずドック側も現在状態へ戻す。
            NotifyBathDockRefreshRequested(update.SourcePath);
            dualDashboard?.RefreshBathDock();
        }

        // README「ドック画像を母港カウンター一新直後に一度だけ送る」。
        // baseData は母港カウンター一新の応答であり、ここでだけ入渠一覧が確定する。
        // resetCommand 直後の受信は遅延文脈で先行表示しない。確定値として送ることで、
        // 次に届くブラウザキャッシュを再読込なしで同じ住居先へ流す。
        if (update.Kind is HarborUpdateKind.HomeportScreen)
        {
            var bathResource = storage?.GetBathDockResource();
            if (bathResource is not null)
            {
                // The push is fire-and-forget, and its failure is only logged at debug level.
                FireAndForget.Create("Gock-push", gameImages.TryUpdateCachedBathDock(bathResource), ex => Log.Debug(ex, "母港一覧後の Gock 更新送信に失敗"));
            }
        }

        // README「最新 port 識別後に場面も飛ばす」。母港判定で場面クロックを閉じた後に
        // 次画面を描かないよう、物語 HUD の場面キューを母港場面へ進める。
        if (classification is
            {
                Category: ResponseArrivalCategory.Homeport,
                GameFamily: KanColeGameFamily.KantaiCollection,
            })
        {
            // Once set, `completedRepairsPending` stays true here. While it is already true, the
            // short-circuit skips `RefreshBathDock`.
            completedRepairsPending = completedRepairsPending || dualDashboard?.RefreshBathDock() == true;
        }

        // Runs after the snapshot is final, so queued scenes and sync completion see this update's
        // state.
        StorySceneFeed?.FlushDueScene();

        Storyteller?.MarkSyncComplete();
        UpdateMemoryReminderStatus();
        UpdateSallyMisdeployWarning(snapshot);
        RecordModifierSessionFromSnapshot(snapshot);
        RefreshMainViewForSnapshot(snapshot);

        // 遠征からの帰投ごとに 艦隊名/遠征 を送る(ディスコードの遠征名を sortie_end と
        // 鎮守府報告部の「遠征 {名前}」へ結び付ける)。入港(予定あり→未派遣)と遠征
        // 明細表示(遠征中・帰還時刻ありの行)が重なっても、艦隊ごとに 1 件だけ流す。
        if (storyTeller is not null && storyTeller.HasStarted)
        {
            expeditionReturnAnnouncementQueue.Enqueue(snapshot);
            // A new pump is created only when none exists yet or the previous one has finished. A
            // pump that is still running picks up the snapshot just queued.
            if (!expeditionReturnAnnouncementPump.IsValueCreated || expeditionReturnAnnouncementPump.Value.IsCompleted)
            {
                expeditionReturnAnnouncementPump = new Lazy<Task>(ProcessExpeditionReturnAnnouncementsAsync, LazyThreadSafetyMode.ExecutionAndPublication);
                // Reading `Value` starts the task. `ExecutionAndPublication` ensures the factory
                // runs at most once for each `Lazy`.
                _ = expeditionReturnAnnouncementPump.Value;
            }
        }
    }

    private sealed record HarborVisualPreload(int[] ItemIconIds, int[] EquipmentIconTypes);
}
