using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.SpecialAttacks;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;
using Serilog;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    private async Task RefreshFleetImagesAfterCacheSettlesAsync(int generation, CancellationToken cancellationToken)
    {
        // The 650 ms pause lets the image cache finish writing files before missing banners are
        // looked up again; cancellation here throws and ends the refresh.
        await Task.Delay(TimeSpan.FromMilliseconds(650), cancellationToken).ConfigureAwait(false);
        // A newer refresh bumps fleetImageRefreshGeneration, so an older pass returns here instead
        // of painting images for a superseded fleet layout.
        if (isClosing || cancellationToken.IsCancellationRequested || generation != fleetImageRefreshGeneration)
        {
            return;
        }

        // View-model collections are read on the UI thread; only the resulting path array crosses
        // to the background.
        var missingPaths = await Dispatcher.InvokeAsync(CaptureMissingFleetImagePaths);
        if (missingPaths.Length == 0)
        {
            return;
        }

        // Cache refresh runs off the UI thread because it may touch disk; a null cache makes this
        // a no-op.
        await Task.Run(() => receivedImageCache?.RefreshPaths(missingPaths), cancellationToken)
            .ConfigureAwait(false);

        await Dispatcher.InvokeAsync(() =>
        {
            // The generation and closing checks are repeated because a newer refresh or window
            // close can happen while the cache refresh runs.
            if (!isClosing && !cancellationToken.IsCancellationRequested && generation == fleetImageRefreshGeneration)
            {
                RefreshFleetImageViewModels();
            }
        });
    }

    /// <summary>
    /// Collects banner paths whose image is not loaded yet, from fleet rows, expedition side-fleet
    /// choices and enemy rows, without duplicates.
    /// </summary>
    private string[] CaptureMissingFleetImagePaths()
    {
        // Fleet rows also count as missing when the applied path differs from the current path, so
        // a ship swapped into a slot reloads its banner.
        return FleetTabItems
            .SelectMany(static tab => tab.Ships)
            .Where(static ship => (ship.BannerImageSource is null
                || !string.Equals(ship.AppliedBannerPath, ship.BannerPath, StringComparison.Ordinal))
                && !string.IsNullOrWhiteSpace(ship.BannerPath))
            .Select(static ship => ship.BannerPath)
            .Concat(ExpeditionSideFleetChoices
                .Where(static choice => choice.BannerImageSource is null && !string.IsNullOrWhiteSpace(choice.BannerPath))
                .Select(static choice => choice.BannerPath))
            .Concat(EnumerateEnemyBannerRows()
                .Concat(TimelineItems.SelectMany(static item => item.EnemyPreviewShips))
                .Where(static enemy => enemy.BannerImageSource is null && !string.IsNullOrWhiteSpace(enemy.BannerPath))
                .Select(static enemy => enemy.BannerPath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private IEnumerable<EnemyPreviewShipViewModel> EnumerateEnemyBannerRows()
    {
        return EnemyCandidateShips.Concat(EnemyPreviewShips);
    }

    /// <summary>
    /// Shows the last stored port state until live data arrives; a missing store or snapshot leaves
    /// the dashboard as it is.
    /// </summary>
    private async Task RestoreLastHarborSnapshotAsync()
    {
        if (storage is null)
        {
            return;
        }

        try
        {
            var snapshot = await StorageBackground.RunAsync(() => storage.GetLatestHarborSnapshotAsync());
            if (snapshot is null)
            {
                return;
            }

            // Seeding the pipeline first lets the next live update merge against the restored
            // auxiliary state instead of empty state.
            pipeline.SeedLastKnownAuxiliaryState(snapshot);
            latestHarborSnapshot = snapshot;
            ScheduleHarborDashboardUpdate(snapshot);
            SetStatus($"前回終了時の情報を表示中(受信待ち) {snapshot.ObservedAt.ToLocalTime():MM/dd HH:mm}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "前回スナップショットの復元に失敗");
        }
    }

    /// <summary>
    /// Applies one parsed game update: processes it, feeds sortie, expedition, quest and repair
    /// state, then schedules the dashboard repaint.
    /// </summary>
    private async Task ApplyHarborUpdateAsync(HarborUpdate update, ResponseClassification? classification = null)
    {
        // Pure mutators run inline on the UI thread — they only touch
        // the pooled HarborSession. The DTO stays valid until we return, so no
        // snapshot is built here. Do NOT call StateAggregator.Apply on the background thread.
        var snapshot = pipeline.Process(update);
        // Stored before the branches below so helpers that read latestHarborSnapshot see this
        // update.
        latestHarborSnapshot = snapshot;

        // 「受け取った報告を間違えず保管できている安心感」用に、分類結果と出撃
        // 終了 feed を UI スレッドへ転送する(README「物語シーン生成: シフト先」)。
        if (sortieStatusDashboard is not null)
        {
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
            // With a pending gathering practice, map progress marks the start; otherwise a set
            // sally-end flag marks the end; any other case passes null.
            var phase = fleetGatheringPracticePending && update.MapProgress is not null
                ? "始動"
                : update.SallyEndFlagUpdated == true ? "終了" : null;
            GameOverlay?.UpdateFleetGatheringPracticeMapProgress(update.MapProgress, phase);
        }

        // 戦果/通知のフィードバック音。10 秒・一体のレンジで戦果は重ならない(README 決定)。
        if (update.SenkaGained == true && announcementSoundEnabled)
        {
            notificationSoundPlayer.Play(AppSound.SenkaGained);
        }

        // 改修工廠の改修レシート(プレイヤー要望 #1)。通常の改修と改修工廠で使われる改修専用艦の退役
        // (SourcePath == ship/destroyShipUpgradeDeck)を 1 枚の失レシートにまとめる。投入順は使用ごとの
        // ship_id / teitokuLv ログに記録して会話で再構成するため、レシートは compact のまま物語(うん)に渡す。
        if (update.PowerUp?.Success is true
            || PowerUpFactoryReceiptFeed.IsUpgradeSupply(update.Kind, update.SourcePath))
        {
            // The previous announcement is replaced, so only the latest receipt text is kept
            // pending.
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
            // Fire-and-forget; its result and any failure are not observed here.
            _ = dualDashboard?.RefreshMissionsAsync(); // 戦績を同期(目印)
        }

        if (update.Kind == HarborUpdateKind.ExpeditionResultRevealed
            && update.ExpeditionResultCode is not null
            && DiscordActivityPresence.IsSingleShipSelectionCode(update.ExpeditionResultCode))
        {
            // A fleet id of 0 or missing falls back to clearing selections for every fleet.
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
                var context = classification is null
                    ? "まだ出撃判定は届いていません。母港等の保護候補なら出撃を開始しません。"
                    : $"通信は{classification.Reason}のため出撃を開始しません。";
                // Sortie data outside a live sortie is recorded as blocked instead of changing
                // battle state.
                sortieStatusDashboard?.RecordBlockedBattleFleetChange(DateTimeOffset.Now, context);
            }

            RefreshGameOverlay(snapshot);
            // Runs for any update with sortie or battle data, whether or not the sortie state was
            // updated.
            UpdateSallyMisdeployWarning(snapshot);
        }

        // Cut-in opportunity from the latest enemy-vitals snapshot (live sortie only).
        if (update.EnemyHpVitals is not null && currentIsSortieResponse)
        {
            // Enemy ship id is resolved in order: an air-raid override field when positive, then
            // the catalog row for the object id, then parsing the source path; otherwise null.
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
                // A first evaluation gates the await; the second, with noCandidateIsFatal, is only
                // computed once the cut-in is confirmed to apply.
                var tentativeCut = sortieCutInEngine.EvaluateOnEnemyObserved(armedEnemyId, update.EnemyHpVitals.ObjectId, pipeline.LatestHarborSnapshot);
                if (tentativeCut is not null && await ShouldApplyLiveEnemyCutInAsync(tentativeCut, cancellationToken: default))
                {
                    // Re-evaluated against LatestHarborSnapshot because the await above may have
                    // let newer updates change it.
                    var cut = sortieCutInEngine.EvaluateOnEnemyObserved(armedEnemyId, update.EnemyHpVitals.ObjectId, pipeline.LatestHarborSnapshot, noCandidateIsFatal: true);
                    sortieCutInOpportunity = cut;
                    UpdateCutInBadge(cut);
                    if (cut is not null) Log.Information("カットイン通知: enemy={ObjectId} {Label} at {Ratio:P0}", cut.EnemyObjectId, cut.ConditionLabel, cut.RemainingRatio);
                }
            }
        }

        // Quest completions are independent (friendly side), but echo only once.
        announcedQuestCompletionKeys.Clear();
        foreach (int questId in update.QuestCompleted)
        {
            // The pre-game recovery id is always announced; other ids only when storage holds a
            // completion report.
            if ((questId == QuestCompletionStatus.PreGameRecoveryId
                    || storage?.HasQuestCompletionReport(questId) == true)
                && announcedQuestCompletionKeys.Add(questId.ToString()))
            {
                ShowQuestCompletionAchievement(questId);
            }
            // Every completed id is marked reported, whether or not it was announced.
            snapshot = QuestCompletionStatus.MarkReported(snapshot, questId);
        }
        QuestCompletionNotificationState.ApplyDistinctAchievements(snapshot);

        if (update.Kind == HarborUpdateKind.ExpeditionSelectShipData)
        {
            foreach (var techStock in update.ExpeditionTechStocks)
            {
                // With several tech stocks only the last one's text remains.
                ExpeditionTechStockText = QuestTechStockEvaluator.FormatTechStockShort(techStock.AllItems, autoItems: null);
            }
        }
        else
        {
            foreach (var candidate in ExpeditionFleetCandidateEvaluator.EvaluateAll(update.ExpeditionFleetCandidates))
            {
                pipeline.ClearExpeditionSelection(candidate.FleetId);
                ExpeditionTechStockText = candidate.TechStockText;
                expeditionQuestCandidateManualText?.Apply(candidate);
                ApplyExpeditionSideFleetCandidateEvaluation(candidate);
            }
        }

        // The first two branches run the same body; they differ only in whether a fleet id was
        // given. The third runs when no result ships arrived but a code did.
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
            // Without a positive fleet id the result cannot be matched, so extraction is skipped
            // and only a warning is logged.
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

        var dashboardUpdate = shipRepairFacilityData.Apply(
            update,
            snapshot,
            fleetConditionRestRatioTextFormat);
        // The repair-facility pass may return a new snapshot; that one is what gets painted and
        // stored.
        ScheduleHarborDashboardUpdate(dashboardUpdate.Snapshot, update.SourcePath);
        latestHarborSnapshot = dashboardUpdate.Snapshot;

        if (dashboardUpdate.Snapshot != snapshot)
        {
            snapshot = dashboardUpdate.Snapshot;
        }

        // Full ship lists, practice, sortie start and resupply also force a bath-dock refresh even
        // when the repair pass did not ask for one.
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
                // The push runs unawaited; failures are only logged at debug level.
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
            // Once true, completedRepairsPending stays true here; the refresh result only ever
            // raises it.
            completedRepairsPending = completedRepairsPending || dualDashboard?.RefreshBathDock() == true;
        }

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
            // The pump restarts only when none exists or the previous one finished, so at most one
            // drain loop runs over the queue.
            if (!expeditionReturnAnnouncementPump.IsValueCreated || expeditionReturnAnnouncementPump.Value.IsCompleted)
            {
                expeditionReturnAnnouncementPump = new Lazy<Task>(ProcessExpeditionReturnAnnouncementsAsync, LazyThreadSafetyMode.ExecutionAndPublication);
                _ = expeditionReturnAnnouncementPump.Value;
            }
        }
    }

    private sealed record HarborVisualPreload(int[] ItemIconIds, int[] EquipmentIconTypes);

    /// <summary>
    /// Warms image caches for fleet ships, status and resource icons and quest rewards; runs on a
    /// background thread before the dashboard paints.
    /// </summary>
    private void PreloadHarborVisualSources(HarborSnapshot snapshot, HarborVisualPreload questVisuals)
    {
        receivedImageCache?.RefreshIfStale(ImageCacheRefreshMinimumAge);

        foreach (var ship in snapshot.Fleets.SelectMany(static fleet => fleet.Ships))
        {
            if (!string.IsNullOrWhiteSpace(ship.BannerPath))
            {
                shipBannerImageProvider?.LoadBannerImageSource(ship.BannerPath);
            }
            if (ship.ShipId > 0)
            {
                // The damage state picks which full-art variant is cached.
                receivedImageCache?.GetCachedShipFullArtSource(ship.ShipId, ship.IsModeratelyDamaged());
            }

            foreach (var equipIconType in ship.EquipmentSlots
                .Select(static slot => slot.IconType)
                .Where(static iconType => iconType > 0)
                .Distinct())
            {
                gameImages?.LoadEquipmentIcon(equipIconType);
            }
            if (ship.SallyArea > 0)
            {
                gameImages?.LoadSallyPlate(ship.SallyArea);
            }
        }

        // Every status and resource icon is loaded whatever the snapshot holds, so these icons do
        // not depend on which ships are present.
        foreach (var status in Enum.GetValues<ShipStatusIcon>())
        {
            gameImages?.LoadShipStatusIcon(status);
        }

        foreach (var icon in Enum.GetValues<BrowserCacheResourceIcon>())
        {
            gameImages?.LoadResourceIcon(icon);
        }

        foreach (int itemIconId in questVisuals.ItemIconIds)
        {
            gameImages?.LoadItemIcon(itemIconId);
        }

        foreach (int equipmentIconType in questVisuals.EquipmentIconTypes)
        {
            gameImages?.LoadEquipmentIcon(equipmentIconType);
        }
    }

    /// <summary>
    /// Runs on the caller's thread, so the equipment icon lookup through pipeline happens before
    /// the background preload starts.
    /// </summary>
    private HarborVisualPreload CaptureQuestVisualPreload(HarborSnapshot snapshot)
    {
        // Null fixed or selectable reward lists count as empty.
        var rewards = snapshot.Quests
            .SelectMany(static quest => (quest.MasterFixedRewards ?? [])
                .Concat((quest.MasterSelectRewards ?? []).SelectMany(static group => group.Options).SelectMany(static option => option.Items)))
            .ToArray();
        var itemIconIds = rewards
            .Where(static reward => reward.IconKind == QuestRewardIconKind.Item && reward.IconId > 0)
            .Select(static reward => reward.IconId)
            .Distinct()
            .ToArray();
        var equipmentIconTypes = rewards
            .Where(static reward => reward.IconKind == QuestRewardIconKind.Equipment && reward.IconId > 0)
            .Select(reward => pipeline.ResolveEquipmentIconType(reward.IconId))
            .Where(static iconType => iconType > 0)
            .Distinct()
            .ToArray();
        return new HarborVisualPreload(itemIconIds, equipmentIconTypes);
    }

    /// <summary>
    /// Each call cancels the pending repaint and takes a new generation, so bursts of updates paint
    /// only the last snapshot.
    /// </summary>
    private void ScheduleHarborDashboardUpdate(HarborSnapshot snapshot, string? routeName = null)
    {
        harborDashboardRefreshCancellationSource?.Cancel();
        // Disposing right after Cancel is fine because the older task checks the token only
        // through calls made before or at cancellation.
        harborDashboardRefreshCancellationSource?.Dispose();
        int generation = ++harborDashboardRefreshGeneration;
        var cancellationSource = new CancellationTokenSource();
        harborDashboardRefreshCancellationSource = cancellationSource;
        var questVisuals = CaptureQuestVisualPreload(snapshot);
        // The route decides the batching delay; a null route is an internal repaint.
        var delay = HarborDashboardBatchPolicy.ResolveDelay(routeName);
        _ = ApplyHarborDashboardUpdateAsync(snapshot, questVisuals, routeName, delay, generation, cancellationSource.Token);
    }

    private async Task ApplyHarborDashboardUpdateAsync(
        HarborSnapshot snapshot,
        HarborVisualPreload questVisuals,
        string? routeName,
        TimeSpan delay,
        int generation,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            await Task.Run(
                () => PreloadHarborVisualSources(snapshot, questVisuals),
                cancellationToken).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(
                () =>
                {
                    // Generation is checked again on the UI thread because a newer schedule may
                    // not have cancelled this token in time.
                    if (!isClosing && !cancellationToken.IsCancellationRequested && generation == harborDashboardRefreshGeneration)
                    {
                        long startedAt = Stopwatch.GetTimestamp();
                        UpdateHarborDashboard(snapshot);
                        var elapsed = Stopwatch.GetElapsedTime(startedAt);
                        // Only slow repaints (4 ms or more) or mutation-cascade routes are logged,
                        // to keep routine updates out of the log.
                        if (elapsed >= TimeSpan.FromMilliseconds(4)
                            || HarborDashboardBatchPolicy.IsMutationCascadeRoute(routeName))
                        {
                            Log.Information(
                                "母港 UI 更新: route={Route} elapsedMs={ElapsedMs:F1} generation={Generation}",
                                routeName ?? "(internal)",
                                elapsed.TotalMilliseconds,
                                generation);
                        }
                    }
                },
                DispatcherPriority.Render,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Replaced by a newer port update; intentionally do not paint stale state.
            if (!isClosing && HarborDashboardBatchPolicy.IsMutationCascadeRoute(routeName))
            {
                Log.Information(
                    "母港 UI 更新を後続応答へ集約: route={Route} generation={Generation}",
                    routeName,
                    generation);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "母港 UI 差分の反映に失敗");
        }
    }

    private void TrackCompletedExpedition(HarborUpdate update)
    {
        // Results without a positive fleet id are not tracked.
        if (update.ExpeditionResultFleetId is not int fleetId || fleetId <= 0)
        {
            return;
        }
        // A blank expedition name falls back to a generic label.
        completedExpeditionDisplays[fleetId] = new(string.IsNullOrWhiteSpace(update.ExpeditionResultName) ? "遠征" : update.ExpeditionResultName!);
    }

    /// <summary>
    /// Fills the right pane with fixed placeholder rows before any game data arrives: four fleets
    /// of seven ship rows each.
    /// </summary>
    private void SeedRightPanePlaceholders()
    {
        SeedRows(RepairDockRows, "ドック", 4, 1, "dock-bath");
        SeedRows(ConstructionDockRows, "建造", 4, 1, "dock-wrench");
        SeedRows(ExpeditionRows, "第", 3, 2, "");

        FleetTabItems.Clear();
        for (int fleetId = 1; fleetId <= 4; fleetId++)
        {
            var tab = new FleetTabViewModel
            {
                Header = FleetFormat.ToFleetHeader(fleetId),
                Name = FleetFormat.ToFleetHeader(fleetId),
                ExpeditionText = "未受信",
            };
            // Seven rows per fleet, so the layout does not jump when a full fleet arrives.
            for (int shipIndex = 1; shipIndex <= 7; shipIndex++)
            {
                var row = new ShipRowViewModel();
                ApplyPlaceholderShipRow(row, fleetId, shipIndex);
                tab.Ships.Add(row);
            }
            FleetTabItems.Add(tab);
        }

        UpdateMainFleetPanelTabs(null);
        // Before data, the sortie panel shows fleet 1 alone.
        RebuildSortieFleetSections([1]);
        UpdateSortieFleetSummary(null, [1]);

        QuestRows.Clear();
        QuestRows.Add(QuestRowViewModel.Placeholder("任務情報 未受信", "待機"));
        HomeQuestRows.Clear();
        HomeQuestRows.Add(QuestRowViewModel.Placeholder("受領任務 未受信", "待機"));
        RefreshExpeditionSideMissions();
    }

    private void UpdateResourceHeader(ResourceSnapshot snapshot)
    {
        ApplyResourceHeaderIconSources();
        resourceHeader?.Apply(snapshot);
    }

    /// <summary>
    /// Icon sources are reapplied to each open window so they pick up images loaded since the
    /// window was created.
    /// </summary>
    private void ApplyResourceHeaderIconSources()
    {
        resourceHeader?.ApplyIcons();
        ApplyExpeditionSideRewardFilterIconSources();
        expeditionViewerWindow?.SetImageResolver(gameImages);
        akashiWindow?.SetImageResolver(gameImages);
    }

    private void RefreshFleetConditionEtaLabels()
    {
        if (latestHarborSnapshot is null)
        {
            return;
        }

        // Tab index maps to fleet id as index + 1.
        for (int index = 0; index < FleetTabItems.Count; index++)
        {
            int fleetId = index + 1;
            var fleet = latestHarborSnapshot.GetFleet(fleetId);
            var (etaText, etaToolTip) = FormatFleetConditionEta(fleetId, fleet, latestHarborSnapshot.ObservedAt);
            FleetTabItems[index].ConditionEtaText = etaText;
            FleetTabItems[index].ConditionEtaToolTip = etaToolTip;
            ApplyFleetActivityText(FleetTabItems[index], fleetId, fleet);
        }

        UpdateSortieFleetPanel(latestHarborSnapshot);
        RefreshExpeditionSideFleetChoicesAndDetail();
    }

    private void UpdateHarborDashboard(HarborSnapshot snapshot)
    {
        // Capture mode masks the snapshot before any display use, so nothing below shows unmasked
        // data.
        if (captureMode)
        {
            snapshot = CaptureMasking.Mask(snapshot);
        }

        if (snapshot.Resources is not null)
        {
            UpdateResourceHeader(snapshot.Resources);
        }

        AdmiralLevelText.Text = snapshot.Admiral.Level is null
            ? "司令部 --"
            : $"司令部 Lv. {snapshot.Admiral.Level}";
        AdmiralRankText.Text = snapshot.Admiral.Rank is null
            ? "--"
            : FleetFormat.FormatAdmiralRank(snapshot.Admiral.Rank.Value);
        AdmiralSenkaText.Text = snapshot.Admiral.Senka is null ? "戦果 --" : $"戦果 {snapshot.Admiral.Senka}";
        // Without a known maximum only the current count is shown.
        ShipCountText.Text = snapshot.Admiral.MaxShips is null
            ? $"艦娘 {snapshot.Admiral.ShipCount}"
            : $"艦娘 {snapshot.Admiral.ShipCount}/{snapshot.Admiral.MaxShips}";
        EquipCountText.Text = snapshot.Admiral.MaxEquipment is null
            ? $"装備 {snapshot.Admiral.EquipmentCount}"
            : $"装備 {snapshot.Admiral.EquipmentCount}/{snapshot.Admiral.MaxEquipment}";

        UpdateFleetTabs(snapshot);
        secretaryArt?.Apply(snapshot);
        airBaseWindow?.SetAirBases(snapshot.AirBases, gameImages);
        mapGaugeWindow?.SetMapGauges(snapshot.MapGauges);
        UpdateQuestRows(snapshot);
        UpdateTimerRows(snapshot);
        expeditionViewerWindow?.SetHarborSnapshot(snapshot);
        RefreshExpeditionSideFleetChoicesAndDetail();
        UpdateSallyMisdeployWarning(snapshot);
    }

    private void UpdateSallyMisdeployWarning(HarborSnapshot snapshot)
    {
        // The gate sees every snapshot, even when it then reports no event context.
        eventSortieContextGate.ObserveSnapshot(snapshot);

        var evaluation = eventSortieContextGate.IsInEventSortieContext
            ? SallyMisdeployEvaluator.Evaluate(
                snapshot,
                pipeline.ResolvePlayerCombinedFleetType(),
                activeSortieFleetIds)
            : SallyMisdeployEvaluation.None;

        // Logged only when level, count or areas change, so repeated identical evaluations do not
        // flood the log.
        var logState = new SallyMisdeployEvaluationLogState(
            evaluation.Level,
            evaluation.ReservedShips.Count,
            string.Join(",", evaluation.TaggedSallyAreas));
        if (logState != lastSallyMisdeployEvaluationLogState)
        {
            lastSallyMisdeployEvaluationLogState = logState;
            Log.Information(
                "札誤出撃評価: level={Level} targetShips={TargetShips} taggedSallyAreas={TaggedSallyAreas}",
                evaluation.Level,
                evaluation.ReservedShips.Count,
                logState.TaggedSallyAreas);
        }

        if (evaluation.Level is SallyMisdeployLevel.None)
        {
            HideSallyMisdeployWarning();
            return;
        }

        ShowSallyMisdeployWarning(evaluation);
    }

    private void OnSecretaryArtHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        secretaryArt?.Reposition();
    }

    /// <summary>
    /// Keeps exactly four fleet tabs; an unexpected count rebuilds them, otherwise existing tabs
    /// update in place so bindings survive.
    /// </summary>
    private void UpdateFleetTabs(HarborSnapshot snapshot)
    {
        if (FleetTabItems.Count != 4)
        {
            FleetTabItems.Clear();
            for (int fleetId = 1; fleetId <= 4; fleetId++)
            {
                var tab = new FleetTabViewModel { Header = FleetFormat.ToFleetHeader(fleetId) };
                UpdateFleetTab(tab, fleetId, snapshot);
                FleetTabItems.Add(tab);
            }
        }
        else
        {
            for (int fleetId = 1; fleetId <= 4; fleetId++)
            {
                UpdateFleetTab(FleetTabItems[fleetId - 1], fleetId, snapshot);
            }
        }

        UpdateMainFleetPanelTabs(snapshot);
        UpdateSortieFleetPanel(snapshot);
        ScheduleDelayedFleetImageRefreshes();
        // During a sortie damage overlays are retriggered at background priority, after this
        // repaint finishes.
        if (sortieInProgress)
        {
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(RetriggerFleetDamageOverlays));
        }
    }

    private void UpdateSortieFleetPanel(HarborSnapshot? snapshot = null)
    {
        snapshot ??= latestHarborSnapshot;
        var fleetIds = ResolveSortieFleetDisplayIds(snapshot);
        RebuildSortieFleetSections(fleetIds);
        UpdateSortieFleetSummary(snapshot, fleetIds);
    }

    /// <summary>
    /// Priority: the combined-fleet debug flag or a combined fleet shows fleets 1 and 2; then
    /// active sortie fleets in ascending order; then the fleet of the live voyage; otherwise fleet
    /// 1.
    /// </summary>
    private IReadOnlyList<int> ResolveSortieFleetDisplayIds(HarborSnapshot? snapshot)
    {
        if (sortieFleetCombinedDebugEnabled)
        {
            return [1, 2];
        }

        var combinedType = pipeline.ResolvePlayerCombinedFleetType();
        if (combinedType > 0)
        {
            return [1, 2];
        }

        var activeIds = activeSortieFleetIds
            .Where(id => id > 0)
            .Distinct()
            .OrderBy(id => id)
            .ToArray();
        if (activeIds.Length > 0)
        {
            return activeIds;
        }

        if (sortieInProgress && latestActiveVoyage?.FleetId is > 0 and var voyageFleetId)
        {
            return [voyageFleetId];
        }

        return [1];
    }

    private void UpdateMainFleetPanelTabs(HarborSnapshot? snapshot)
    {
        var combinedType = pipeline.ResolvePlayerCombinedFleetType();
        // Without a combined fleet, or before all four tabs exist, the panel mirrors the fleet
        // tabs; an unchanged mirror is left alone to avoid resetting selection.
        if (combinedType <= 0 || FleetTabItems.Count < 4)
        {
            if (MainFleetPanelTabs.Count == FleetTabItems.Count
                && MainFleetPanelTabs.SequenceEqual(FleetTabItems.Cast<object>()))
            {
                return;
            }
            MainFleetPanelTabs.Clear();
            foreach (var tab in FleetTabItems)
            {
                MainFleetPanelTabs.Add(tab);
            }
            return;
        }

        // With a combined fleet, fleets 1 and 2 share one summary tab, followed by fleets 3 and 4.
        mainCombinedFleetSummary.Title = FleetFormat.ToCombinedFleetHeader(combinedType);
        mainCombinedFleetSummary.TransportText = snapshot is null
            ? string.Empty
            : BuildTransportSummaryText(snapshot, [1, 2]);
        mainCombinedFleetSummary.Fleets = [FleetTabItems[0], FleetTabItems[1]];
        mainCombinedFleetSummary.RefreshFleetWarnings();

        // Skipped when already in this layout, so the collection is not reset on every update.
        if (MainFleetPanelTabs.Count == 3
            && MainFleetPanelTabs[0] == mainCombinedFleetSummary
            && MainFleetPanelTabs[1] == FleetTabItems[2]
            && MainFleetPanelTabs[2] == FleetTabItems[3])
        {
            return;
        }

        MainFleetPanelTabs.Clear();
        MainFleetPanelTabs.Add(mainCombinedFleetSummary);
        MainFleetPanelTabs.Add(FleetTabItems[2]);
        MainFleetPanelTabs.Add(FleetTabItems[3]);
    }

    private void RebuildSortieFleetSections(IReadOnlyList<int> fleetIds)
    {
        // Two or more fleets switch to compact cards in two columns.
        bool useCompactCards = fleetIds.Count >= 2;
        SortieFleetUseCompactCards = useCompactCards;
        SortieFleetSectionColumns = useCompactCards ? 2 : 1;

        // Sections are trimmed and reused by position rather than rebuilt, keeping existing
        // section view models bound.
        while (SortieFleetSections.Count > fleetIds.Count)
        {
            SortieFleetSections.RemoveAt(SortieFleetSections.Count - 1);
        }

        for (int index = 0; index < fleetIds.Count; index++)
        {
            int fleetId = fleetIds[index];
            SortieFleetSectionViewModel section;
            if (index >= SortieFleetSections.Count)
            {
                section = new SortieFleetSectionViewModel();
                SortieFleetSections.Add(section);
            }
            else
            {
                section = SortieFleetSections[index];
            }

            section.FleetId = fleetId;
            // Fleet ids outside the existing tabs leave the section without a fleet.
            section.Fleet = fleetId >= 1 && fleetId <= FleetTabItems.Count ? FleetTabItems[fleetId - 1] : null;
        }
    }

    private void UpdateSortieFleetSummary(HarborSnapshot? snapshot, IReadOnlyList<int> fleetIds)
    {
        if (SortieFleetSummaryText is null)
        {
            return;
        }

        if (snapshot is null)
        {
            SortieFleetSummaryText.Text = sortieFleetCombinedDebugEnabled ? "連合デバッグ" : "出撃待機";
            return;
        }

        var kindLabel = ResolveSortieFleetKindLabel(snapshot, fleetIds);
        SortieFleetSummaryText.Text = kindLabel;
    }

    private string ResolveSortieFleetKindLabel(HarborSnapshot? snapshot, IReadOnlyList<int> fleetIds)
    {
        // Label priority: debug, combined (a stored label first), striking force for a single
        // fleet, practice, idle, then a normal fleet.
        if (sortieFleetCombinedDebugEnabled && fleetIds.Count >= 2)
        {
            return "連合デバッグ";
        }

        if (fleetIds.Count >= 2
            && fleetIds.Contains(1)
            && fleetIds.Contains(2))
        {
            if (!string.IsNullOrWhiteSpace(currentCombinedFleetKindLabel))
            {
                return currentCombinedFleetKindLabel;
            }
            return FleetFormat.ToCombinedFleetHeader(pipeline.ResolvePlayerCombinedFleetType());
        }

        if (fleetIds.Count == 1
            && FleetFormat.IsStrikingForce(fleetIds[0], snapshot.GetFleet(fleetIds[0])))
        {
            return "遊撃部隊";
        }

        if (practiceBattleInProgress)
        {
            return "演習艦隊";
        }

        if (!sortieInProgress)
        {
            return "出撃待機";
        }

        return "通常艦隊";
    }

    private void ApplyCombinedFleetDebugSetting()
    {
        bool newFlag = settings.EnableCombinedFleetDebug;
        // Unchanged settings skip the panel rebuild.
        if (sortieFleetCombinedDebugEnabled == newFlag)
        {
            return;
        }

        sortieFleetCombinedDebugEnabled = newFlag;
        UpdateSortieFleetPanel(null);
    }
}
