/*
 * Wires the main window's zoom and always-on-top buttons, restores and saves window and panel
 * layout, and runs the periodic clock tick that refreshes harbor timers and triggers update
 * checks. It also turns each observed game response into voyage journal updates.
 * ApplyVoyageJournalUpdateAsync builds one update per battle segment and applies them in order,
 * feeding statistics, quest progress, queued storage writes, the journal window and the sortie
 * panel. The sortie panel shares state across calls: latestActiveVoyage, the cached enemy preview
 * and its node key, the current enemy combat segment id and the set of formation-hint keys.
 * ResetSortieNodeHint clears that state when a voyage completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Common;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Common;
using KantaiCommsRoom.Windows.Services;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Does nothing until the fit controller exists. Otherwise it drops any manual scale and
    /// reapplies the fit so the game view returns to its fitted size.
    /// </summary>
    private async void OnZoomResetClick(object sender, RoutedEventArgs e)
    {
        if (gameFitController is null) return;
        gameFitController.ResetManualScale();
        await ApplyGameFitAsync();
        SetStatus("表示倍率 fit");
    }

    private async void OnZoomInClick(object sender, RoutedEventArgs e)
    {
        if (gameFitController is null) return;
        // Steps the manual scale up by 0.1. The status text reads ManualScale back after the call,
        // so it shows whatever value the controller actually stored, formatted as a whole
        // percentage (1.1 shows as 110%).
        gameFitController.SetManualScale(gameFitController.ManualScale + 0.1);
        await ApplyGameFitAsync();
        SetStatus($"表示倍率 {gameFitController.ManualScale:P0}");
    }

    private void OnAlwaysOnTopClick(object sender, RoutedEventArgs e)
    {
        // The tooltip and the automation name are updated together with Topmost so the button's
        // text always describes the action the next click will take.
        Topmost = !Topmost;
        AlwaysOnTopButton.ToolTip = Topmost ? "最前面解除" : "最前面";
        AutomationProperties.SetName(AlwaysOnTopButton, Topmost ? "最前面解除" : "最前面");
    }

    /// <summary>
    /// Panel sizes pass through PanelLayoutMetrics normalization before being applied.
    /// EnsureVisible runs after position and size are set, so it checks the restored bounds. The
    /// window state is applied last; a stored string that does not parse as a WindowState leaves
    /// the current state unchanged.
    /// </summary>
    private void ApplySettings(AppSettings loadedSettings)
    {
        sortieFleetCombinedDebugEnabled = loadedSettings.EnableCombinedFleetDebug;
        Left = loadedSettings.Left;
        Top = loadedSettings.Top;
        Width = loadedSettings.Width;
        Height = loadedSettings.Height;
        BottomPanelRow.Height = new GridLength(PanelLayoutMetrics.NormalizeBottomPanelHeight(loadedSettings.BottomPanelHeight));
        RightPanelColumn.Width = new GridLength(PanelLayoutMetrics.NormalizeRightPanelWidth(loadedSettings.RightPanelWidth));
        HomeQuestRow.Height = new GridLength(PanelLayoutMetrics.NormalizeHomeQuestPanelHeight(loadedSettings.HomeQuestPanelHeight));
        Topmost = loadedSettings.AlwaysOnTop;
        AlwaysOnTopButton.ToolTip = Topmost ? "最前面解除" : "最前面";
        AutomationProperties.SetName(AlwaysOnTopButton, Topmost ? "最前面解除" : "最前面");
        WindowPlacementRescue.EnsureVisible(this);
        if (Enum.TryParse<WindowState>(loadedSettings.WindowState, out var state))
        {
            WindowState = state;
        }
    }

    /// <summary>
    /// Skipped in test runs. List filters come from the child windows that are open; a closed
    /// window keeps the previously saved filter. The record is rebuilt with a with-expression and
    /// saved in one call.
    /// </summary>
    private void PersistWindowSettings()
    {
        if (IsStartupDisabledForTests()) return;
        settings = settings with
        {
            ShipListFilter = shipListWindow?.GetFilterState() ?? settings.ShipListFilter,
            EquipmentListFilter = equipmentListWindow?.GetFilterState() ?? settings.EquipmentListFilter,
            VoyageJournalFilter = voyageJournalWindow?.GetFilterState() ?? settings.VoyageJournalFilter,
            Left = Left,
            Top = Top,
            Width = Width,
            Height = Height,
            BottomPanelHeight = GetCurrentBottomPanelHeight(),
            RightPanelWidth = GetCurrentRightPanelWidth(),
            HomeQuestPanelHeight = GetCurrentHomeQuestPanelHeight(),
            WindowState = WindowState.ToString(),
            ZoomFactor = gameFitController?.ManualScale ?? settings.ZoomFactor,
            AlwaysOnTop = Topmost
        };
        settingsStore.Save(settings);
    }

    /// <summary>
    /// Uses the laid-out ActualHeight once layout has produced a positive size. Before that it uses
    /// the configured GridLength value. Either value is normalized, so the saved height matches
    /// what ApplySettings would accept.
    /// </summary>
    private double GetCurrentBottomPanelHeight()
    {
        return PanelLayoutMetrics.NormalizeBottomPanelHeight(BottomPanelRow.ActualHeight > 0
            ? BottomPanelRow.ActualHeight
            : BottomPanelRow.Height.Value);
    }

    private double GetCurrentRightPanelWidth()
    {
        return PanelLayoutMetrics.NormalizeRightPanelWidth(RightPanelColumn.ActualWidth > 0
            ? RightPanelColumn.ActualWidth
            : RightPanelColumn.Width.Value);
    }

    private double GetCurrentHomeQuestPanelHeight()
    {
        return PanelLayoutMetrics.NormalizeHomeQuestPanelHeight(HomeQuestRow.ActualHeight > 0
            ? HomeQuestRow.ActualHeight
            : HomeQuestRow.Height.Value);
    }

    /// <summary>
    /// Clock-driven refresh. Everything that reads harbor data waits until at least one harbor
    /// snapshot has arrived.
    /// </summary>
    private void OnClockTick(object? sender, EventArgs e)
    {
        UpdateClock();
        QueueQuestProgressPeriodRefresh();
        RefreshMobileCastButtonState();
        battleLogBundleWriter?.CloseIdleEngagement(DateTimeOffset.Now);
        if (latestHarborSnapshot is not null)
        {
            UpdateTimerRows(latestHarborSnapshot);
            harborNotificationRules.CheckTimerCompletions(latestHarborSnapshot);
            // The result of the condition countdown update is passed to voice narration, so
            // narration can react to a condition threshold reached on this same tick.
            var conditionReached = UpdateConditionEtaCountdowns();
            UpdateRepairReadinessByClock();
            CheckNonCombatVoiceNarration(conditionReached);
            UpdateAkashiRepairCountdowns();
            UpdateNozakiSupplyCountdowns();
            UpdateSallyMisdeployWarning(latestHarborSnapshot);
        }

        // Counts ticks against UpdateCheckIntervalSeconds and resets the counter when it is
        // reached. The background update check therefore runs once per that many ticks.
        if (++updateCheckElapsedSeconds >= UpdateCheckIntervalSeconds)
        {
            updateCheckElapsedSeconds = 0;
            RefreshUpdateStatusInBackground();
        }
    }

    private void UpdateClock()
    {
        // In capture mode the clock shows a fixed time instead of the real one.
        CurrentTimeText.Text = captureMode ? "12:00:00" : DateTimeOffset.Now.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Switches between masked and real data. The resource delta baseline is reset, the dashboard
    /// is rebuilt from the latest snapshot, and log entries are re-notified so every visible value
    /// switches mode together.
    /// </summary>
    private void ToggleCaptureMode()
    {
        captureMode = !captureMode;
        LogEntryViewModel.CaptureMode = captureMode;
        resourceHeader?.ResetDeltaBaseline();
        UpdateClock();
        if (latestHarborSnapshot is not null)
        {
            ScheduleHarborDashboardUpdate(latestHarborSnapshot);
        }
        RefreshLogEntryTimes();
        AppendFleetCommunication(captureMode ? "情報マスク: ON(個人情報をダミー表示中)" : "情報マスク: OFF(実データ表示)");
        ShowToast("情報マスク", captureMode ? "ON — 個人情報をダミー表示中" : "OFF — 実データに戻しました");
    }

    private void RefreshLogEntryTimes()
    {
        // Raises the capture-mode change on every narration and timeline entry so their displayed
        // times re-render.
        foreach (var entry in NarrationItems)
        {
            entry.RaiseCaptureModeChanged();
        }

        foreach (var entry in TimelineItems)
        {
            entry.RaiseCaptureModeChanged();
        }
    }

    private void ObserveQuestSenkaReward(QuestSenkaReward? reward)
    {
        // A null reward or missing storage skips both the storage write and the journal window
        // update.
        if (reward is null || storage is null)
        {
            return;
        }

        // The display name is resolved once, so the stored record and the window row carry the
        // same name.
        var resolvedReward = reward with
        {
            QuestName = ResolveQuestDisplayName(reward.QuestId, null)
        };
        QueueStorageWrite(
            () => storage.AppendQuestSenkaRewardAsync(resolvedReward),
            "quest-senka-reward");
        voyageJournalWindow?.UpsertQuestSenkaReward(resolvedReward);
    }

    /// <summary>
    /// Builds one update per battle segment, or a single update with a null segment when the
    /// response has none. Updates are applied sequentially, awaiting each, so storage writes and UI
    /// changes keep the segment order.
    /// </summary>
    private async Task ApplyVoyageJournalUpdateAsync(PipelineResult result, ObservedWebResponseEventArgs e)
    {
        if (storage is null)
        {
            return;
        }

        var updates = new List<VoyageJournalUpdate>();
        if (result.BattleSegments.Count > 0)
        {
            foreach (var segment in result.BattleSegments)
            {
                updates.Add(
                    voyageJournalBuilder.Apply(
                        result.Classification,
                        e.Body,
                        e.ReceivedAt,
                        e.Request,
                        segment,
                        latestHarborSnapshot));
            }
        }
        else
        {
            updates.Add(
                voyageJournalBuilder.Apply(
                    result.Classification,
                    e.Body,
                    e.ReceivedAt,
                    e.Request,
                    null,
                    latestHarborSnapshot));
        }

        foreach (var update in updates)
        {
            await ApplyVoyageJournalUpdateAsync(result, update, e);
        }
    }

    /// <summary>
    /// Statistics and quest progress run for every update, even one with no journal changes. Quest
    /// events combine the voyage update with any practice battle result found in the same response.
    /// </summary>
    private async Task ApplyVoyageJournalUpdateAsync(
        PipelineResult result,
        VoyageJournalUpdate update,
        ObservedWebResponseEventArgs e)
    {
        if (anonymousStatistics is not null)
        {
            await anonymousStatistics.OnDropCandidateAsync(update.DropStatistics);
        }

        await ApplyQuestProgressEventsAsync(
            QuestProgressEventFactory.FromVoyageUpdate(update)
                .Concat(QuestProgressEventFactory.FromPracticeBattleResult(
                    result.Classification,
                    e.Body,
                    e.ReceivedAt,
                    latestHarborSnapshot)));

        // When the update has no journal changes, a battle result still gets its end summary,
        // attached to no voyage. If no summary was appended, held battle spoiler quest events are
        // flushed so they are not left waiting.
        if (!update.HasChanges)
        {
            if (result.Classification.Kind == KancolleResponseKind.BattleResult &&
                !AppendBattleEndSummary(
                    null,
                    result.BattleResult,
                    result.Classification.RouteName,
                    BuildNetworkResponseReleaseOrigin(e)))
            {
                await FlushQuestProgressBattleSpoilerEventsAsync("battle-result-no-summary");
            }
            return;
        }

        // A completed voyage is persisted, shown in the journal, announced in fleet communication,
        // and then the sortie panel and its cached enemy state are reset.
        if (update.CompletedVoyage is not null)
        {
            if (storage is not null)
            {
                QueueStorageWrite(
                    () => storage.UpsertVoyageAsync(update.CompletedVoyage),
                    "completed-voyage");
            }
            voyageJournalWindow?.UpsertVoyage(update.CompletedVoyage);
            AppendFleetCommunication(
                $"[航海日誌] 帰投記録: {update.CompletedVoyage.MapText} {update.CompletedVoyage.Summary}");
            ResetSortieNodeHint();
        }

        if (update.ActiveVoyage is not null)
        {
            // The previous active voyage is captured before it is overwritten, because the
            // previous-formation lookup compares against it.
            var previousActiveVoyage = latestActiveVoyage;
            latestActiveVoyage = update.ActiveVoyage;
            // The enemy preview is resolved before the hint update so the panel and the candidate
            // list show the current node.
            var enemyPreview = ResolveSortieEnemyPreview(
                result.Classification,
                e.Body,
                update.ActiveVoyage);
            await UpdateSortieNodeHintAsync(
                update.ActiveVoyage,
                enemyPreview,
                previousActiveVoyage);
            if (storage is not null)
            {
                QueueStorageWrite(
                    () => storage.UpsertVoyageAsync(update.ActiveVoyage),
                    "active-voyage");
            }
            voyageJournalWindow?.UpsertVoyage(update.ActiveVoyage);
        }

        if (result.Classification.Kind == KancolleResponseKind.BattleResult)
        {
            // The summary attaches to the active voyage, or to the completed one when the sortie
            // has just ended. If no summary is appended, held spoiler quest events are flushed.
            if (!AppendBattleEndSummary(
                    update.ActiveVoyage ?? update.CompletedVoyage,
                    result.BattleResult,
                    result.Classification.RouteName,
                    BuildNetworkResponseReleaseOrigin(e)))
            {
                await FlushQuestProgressBattleSpoilerEventsAsync("battle-result-no-summary");
            }
        }

        if (update.CompletedVoyage is not null)
        {
            // The sortie report narration is started last, after the battle summary has been
            // handled.
            AddSortieReportNarrationAsync(update.CompletedVoyage);
        }
    }

    private static string FirstNonEmpty(params string[] values)
    {
        // Returns the first value that is not null or whitespace, or an empty string. For example,
        // ("", " ", "A") gives "A".
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Keys the preview on the voyage's latest node. A PracticeBattle response builds a fresh
    /// preview from its body and caches it under that key. Other responses reuse the cache only if
    /// the key still matches. Example: the cache holds "v1:3"; after advancing to sequence 4 the
    /// key "v1:4" differs, so Empty is returned instead of a stale fleet.
    /// </summary>
    private EnemyDeckPreviewSnapshot ResolveSortieEnemyPreview(
        ResponseClassification classification,
        string body,
        VoyageRecord activeVoyage)
    {
        var node = activeVoyage.Nodes.LastOrDefault();
        if (node is null)
        {
            return EnemyDeckPreviewSnapshot.Empty;
        }

        var nodeKey = BuildSortieNodeKey(activeVoyage, node);
        if (classification.Kind == KancolleResponseKind.PracticeBattle)
        {
            currentSortieEnemyPreviewKey = nodeKey;
            currentSortieEnemyPreview = pipeline.BuildEnemyDeckPreview(body);
            return currentSortieEnemyPreview;
        }

        if (!string.Equals(currentSortieEnemyPreviewKey, nodeKey, StringComparison.Ordinal))
        {
            return EnemyDeckPreviewSnapshot.Empty;
        }

        return currentSortieEnemyPreview;
    }

    private static string BuildSortieNodeKey(VoyageRecord activeVoyage, VoyageNodeRecord node)
    {
        // Key format is voyageId:sequence, for example "v1:3".
        return $"{activeVoyage.VoyageId}:{node.Sequence}";
    }

    private async Task UpdateSortieNodeHintAsync(
        VoyageRecord activeVoyage,
        EnemyDeckPreviewSnapshot enemyPreview,
        VoyageRecord? previousActiveVoyage)
    {
        var node = activeVoyage.Nodes.LastOrDefault();
        // The hint stays visible while a sortie is in progress or while the voyage has no end
        // time.
        var visible = sortieInProgress || activeVoyage.EndedAt is null;
        SortieStatusText.Text = SortieNodeHintFormatter.FormatStatus(activeVoyage, visible);
        // With no node, or a node number of zero or less, only the pending text is shown, and only
        // when visible. The enemy list and the map are left untouched.
        if (node is null || node.NodeNo <= 0)
        {
            SortieNodeHintText.Foreground = (Brush)FindResource("TextBrush");
            if (visible)
            {
                ShowSortieFlatHint(SortieNodeHintFormatter.FormatPendingHint(activeVoyage, visible));
            }
            return;
        }

        var showFormationHint = SortieNodeHintFormatter.ShouldShowFormationHint(node);
        // The previous formation is looked up only when the node qualifies for a formation hint,
        // which avoids a storage query otherwise.
        var previousFormation = showFormationHint
            ? await FindPreviousFormationAsync(previousActiveVoyage, activeVoyage, node)
            : string.Empty;

        // A formation observed at this node wins over the previous one. When neither exists, the
        // no-data placeholder is shown.
        var isCurrentFormation = !string.IsNullOrWhiteSpace(node.FormationText);
        var formationKind = isCurrentFormation ? "今回陣形" : "前回陣形";
        var formationValue = isCurrentFormation
            ? node.FormationText!
            : DisplayConstants.OrNoData(previousFormation);
        ApplySortieNodeDetail(node, showFormationHint, formationKind, formationValue);
        UpdateSortieNodeHintForeground(node);
        UpdateEnemyCandidateShips(enemyPreview.ShipIds);
        sortieMap?.Update(
            activeVoyage,
            latestHarborSnapshot.GetMapCells(activeVoyage.MapAreaId, activeVoyage.MapInfoNo));
        // The HashSet key makes the previous-formation text get appended at most once per voyage
        // node. ResetSortieNodeHint clears the set.
        if (!string.IsNullOrWhiteSpace(previousFormation))
        {
            var key = $"{activeVoyage.VoyageId}:{node.Sequence}:prev-formation";
            if (sortieFormationHintKeys.Add(key))
            {
                AppendPreviousFormationHint(
                    FindSortieNodeArrivalEntry(node),
                    previousFormation);
            }
        }
    }

    private LogEntryViewModel? FindSortieNodeArrivalEntry(VoyageNodeRecord node)
    {
        return FindSortieNodeArrivalEntry(TimelineItems, node);
    }

    /// <summary>
    /// Returns null for nodes numbered zero or less. Otherwise it returns the most recent
    /// fleet-timeline "航行" entry with the same observation time and node number.
    /// </summary>
    internal static LogEntryViewModel? FindSortieNodeArrivalEntry(
        IEnumerable<LogEntryViewModel> entries,
        VoyageNodeRecord node)
    {
        if (node.NodeNo <= 0)
        {
            return null;
        }

        return entries.LastOrDefault(entry =>
            entry.ObservedAt == node.ObservedAt &&
            entry.Channels.HasFlag(LogChannel.FleetTimeline) &&
            string.Equals(entry.Badge, "航行", StringComparison.Ordinal) &&
            entry.SortieNodeNo == node.NodeNo);
    }

    private static void AppendPreviousFormationHint(LogEntryViewModel? entry, string previousFormation)
    {
        // The text check prevents a second insertion if the entry already carries a
        // previous-formation note.
        if (entry is null ||
            entry.Text.Contains("前回陣形", StringComparison.Ordinal))
        {
            return;
        }

        // Inserted before the first line break, so the note stays on the entry's first line.
        entry.InsertBeforeFirstLineBreak($" / 前回陣形: {previousFormation}");
    }

    private async Task<string> FindPreviousFormationAsync(
        VoyageRecord? previousActiveVoyage,
        VoyageRecord activeVoyage,
        VoyageNodeRecord node)
    {
        // The in-memory comparison with the previous voyage is tried first. Storage is queried on
        // a background runner only when that yields nothing, and an empty string is returned when
        // there is no storage.
        var inMemoryFormation = SortieNodeHintFormatter.FindPreviousFormation(
            previousActiveVoyage,
            activeVoyage,
            node);
        if (!string.IsNullOrWhiteSpace(inMemoryFormation))
        {
            return inMemoryFormation;
        }

        if (storage is null)
        {
            return string.Empty;
        }

        return await StorageBackground.RunAsync(() =>
            storage.GetPreviousFormationAsync(
                activeVoyage.VoyageId,
                activeVoyage.MapAreaId,
                activeVoyage.MapInfoNo,
                node.NodeNo));
    }

    private void UpdateEnemyCandidateShips(IReadOnlyList<int> enemyShipIds)
    {
        // Replaces the whole candidate list, then schedules image refreshes for the new banners.
        EnemyCandidateShips.Clear();
        foreach (var enemyShip in CreateEnemyCandidateShips(enemyShipIds))
        {
            EnemyCandidateShips.Add(enemyShip);
        }
        ScheduleDelayedFleetImageRefreshes();
    }

    private IReadOnlyList<IReadOnlyList<EnemyPreviewShipViewModel>> CreateEnemyCandidateShipRows(SortieLogSnapshot log)
    {
        // With more than one id group, each group becomes its own row and empty rows are dropped.
        // For example, [[a, b], []] yields one row. Otherwise the flat id list forms a single row,
        // and an empty row yields no rows at all.
        if (log.EnemyShipIdGroups.Count > 1)
        {
            return log.EnemyShipIdGroups
                .Select(CreateEnemyCandidateShips)
                .Where(row => row.Count > 0)
                .ToArray();
        }

        var row = CreateEnemyCandidateShips(log.EnemyShipIds);
        return row.Count == 0
            ? Array.Empty<IReadOnlyList<EnemyPreviewShipViewModel>>()
            : [row];
    }

    private IReadOnlyList<EnemyPreviewShipViewModel> CreateEnemyCandidateShips(IReadOnlyList<int> enemyShipIds)
    {
        var enemyShips = new List<EnemyPreviewShipViewModel>();
        // At most 12 ships are shown. Banners are resolved only for ids above
        // AbyssalShipIdThreshold, and names fall back to "敵#id".
        foreach (var enemyShipId in enemyShipIds.Take(12))
        {
            var bannerPath = enemyShipId > AbyssalShipIdThreshold
                ? pipeline.ResolveEnemyShipBannerPath(enemyShipId)
                : null;
            enemyShips.Add(new EnemyPreviewShipViewModel
            {
                Name = pipeline.ResolveEnemyShipName(enemyShipId) ?? $"敵#{enemyShipId}",
                BannerPath = bannerPath,
                BannerImageSource = bannerPath is null ? null : ResolveShipBannerSource(bannerPath)
            });
        }

        return enemyShips;
    }

    /// <summary>
    /// No enemy states leaves the current list and segment id unchanged. Otherwise the segment id
    /// is recorded so released timeline items know when the list must be rebuilt. With useFinalHp
    /// false, each ship starts at its initial HP.
    /// </summary>
    private void UpdateEnemyCombatShips(BattleSegment segment, bool useFinalHp)
    {
        var enemyStates = segment.EnemyStates;
        if (enemyStates.Count == 0)
        {
            return;
        }

        currentEnemyCombatSegmentId = segment.SegmentId;
        EnemyPreviewShips.Clear();
        foreach (var state in enemyStates.Take(12))
        {
            // A missing master id is treated as 0 for the banner threshold check.
            var masterShipId = state.MasterShipId ?? 0;
            var bannerPath = masterShipId > AbyssalShipIdThreshold
                ? pipeline.ResolveEnemyShipBannerPath(masterShipId)
                : null;
            var currentHp = useFinalHp
                ? state.CurrentHp
                : ResolveEnemyInitialHp(segment, state);
            EnemyPreviewShips.Add(new EnemyPreviewShipViewModel
            {
                Name = state.Name,
                FleetRoleLabel = state.FleetRole == CombatantFleetRole.Escort ? "随伴" : string.Empty,
                SlotLabel = state.FleetRole == CombatantFleetRole.Escort
                    ? $"随伴 {state.Slot.ToString(CultureInfo.InvariantCulture)}"
                    : state.Slot.ToString(CultureInfo.InvariantCulture),
                Slot = state.Slot,
                FleetRole = state.FleetRole,
                BannerPath = bannerPath,
                BannerImageSource = bannerPath is null ? null : ResolveShipBannerSource(bannerPath),
                CurrentHp = currentHp,
                MaxHp = state.MaxHp
            });
        }

        ScheduleDelayedFleetImageRefreshes();
    }

    /// <summary>
    /// The list is rebuilt at initial HP when the segment differs from the one last shown. Only
    /// events that hit an enemy and report HpAfter then change a row, matched on both slot and
    /// fleet role.
    /// </summary>
    private void ApplyReleasedEnemyCombatShipState(BattleSegment segment, BattleTimelineItem item)
    {
        if (segment.EnemyStates.Count == 0)
        {
            return;
        }

        if (!string.Equals(currentEnemyCombatSegmentId, segment.SegmentId, StringComparison.Ordinal))
        {
            UpdateEnemyCombatShips(segment, useFinalHp: false);
        }

        var battleEvent = item.Event;
        if (battleEvent.Target?.Side != CombatantSide.Enemy ||
            battleEvent.HpAfter is not int hpAfter)
        {
            return;
        }

        var target = battleEvent.Target;
        var enemy = EnemyPreviewShips.FirstOrDefault(enemy =>
            enemy.Slot == target.Slot && enemy.FleetRole == target.FleetRole);
        if (enemy is null || enemy.MaxHp <= 0)
        {
            return;
        }

        // Clamped into 0..MaxHp. For example, hpAfter -5 with MaxHp 40 becomes 0.
        enemy.CurrentHp = Math.Clamp(hpAfter, 0, enemy.MaxHp);
    }

    /// <summary>
    /// Takes HpBefore from the first event targeting this enemy's slot and role, searching timeline
    /// events before segment events. -1 marks "none found", so an observed 0 still counts. Without
    /// a match it falls back to CurrentHp. It is clamped only when MaxHp is positive; for example,
    /// 55 with MaxHp 50 gives 50.
    /// </summary>
    private static int ResolveEnemyInitialHp(BattleSegment segment, EnemyShipState state)
    {
        var firstObservedHp = segment.Timeline
            .Select(item => item.Event)
            .Concat(segment.Events)
            .Where(battleEvent =>
                battleEvent.Target?.Side == CombatantSide.Enemy &&
                battleEvent.Target.Slot == state.Slot &&
                battleEvent.Target.FleetRole == state.FleetRole &&
                battleEvent.HpBefore is not null)
            .Select(battleEvent => battleEvent.HpBefore!.Value)
            .FirstOrDefault(-1);
        var initialHp = firstObservedHp >= 0 ? firstObservedHp : state.CurrentHp;
        return state.MaxHp <= 0
            ? initialHp
            : Math.Clamp(initialHp, 0, state.MaxHp);
    }

    /// <summary>
    /// The flat hint and the detail panel are mutually exclusive; showing one collapses the other.
    /// </summary>
    private void ShowSortieFlatHint(string text)
    {
        SortieNodeHintText.Text = text;
        SortieNodeHintText.Visibility = Visibility.Visible;
        SortieNodeDetailPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Also updates MapNodeLabelCache with the node label. Resource text is trimmed and the row is
    /// hidden when it is blank.
    /// </summary>
    private void ApplySortieNodeDetail(
        VoyageNodeRecord node,
        bool showFormation,
        string formationKind,
        string formationValue)
    {
        SortieNextNodeText.Text = SortieNodeHintFormatter.FormatNodeLabel(node);
        MapNodeLabelCache.Set(node.NodeLabel);
        SortieNodeCategoryText.Text = SortieNodeHintFormatter.FormatNodeCategoryLabel(node);
        SortieFormationRow.Visibility = showFormation ? Visibility.Visible : Visibility.Collapsed;
        SortieFormationKindText.Text = formationKind;
        SortieFormationValueText.Text = formationValue;
        var resourceText = node.ResourceText?.Trim();
        SortieNodeResourceText.Text = resourceText ?? string.Empty;
        SortieNodeResourceText.Visibility = string.IsNullOrWhiteSpace(resourceText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        SortieNodeHintText.Visibility = Visibility.Collapsed;
        SortieNodeDetailPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns the panel to the waiting state and clears every piece of per-sortie state: enemy
    /// lists, combat segment id, formation-hint keys, cached preview and map.
    /// </summary>
    private void ResetSortieNodeHint()
    {
        SortieStatusText.Text = "出撃待機";
        ShowSortieFlatHint("出撃待機");
        MapNodeLabelCache.Set(null);
        SortieNodeHintText.Foreground = (Brush)FindResource("TextBrush");
        EnemyCandidateShips.Clear();
        EnemyPreviewShips.Clear();
        currentEnemyCombatSegmentId = string.Empty;
        SelectSortieRouteInfoMode();
        sortieFormationHintKeys.Clear();
        currentSortieEnemyPreviewKey = string.Empty;
        currentSortieEnemyPreview = EnemyDeckPreviewSnapshot.Empty;
        sortieMap?.Reset();
    }
}
