/*
 * Turns one HarborUpdate, with an optional response classification, into UI, notification and
 * storage effects. Notifications, toasts, sortie logs and workshop and remodel records are handled
 * first, and their storage writes go through QueueStorageWrite without being awaited here. An
 * update without a snapshot only runs expedition tracking, quest events and port statistics. An
 * update with a snapshot also folds quest progress into it and publishes it as
 * latestHarborSnapshot, then updates the dashboard, stored snapshot, senka, narration, roster and
 * master data. Window closing is routed through ExitApplicationAsync, and the voyage journal
 * window is created once and then reused.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using KantaiCommsRoom.Core.Battle;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.Browser;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Velopack;
using Velopack.Sources;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using KantaiCommsRoom.Windows.ViewModels;
using KantaiCommsRoom.Core.QuestTracking;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow : global::Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// The classification may be null, and every check on it uses ?., so a null classification acts
    /// as not a battle result, not the actual port and no route name.
    /// </summary>
    private async Task UpdatePresentationFromHarborAsync(HarborUpdate update, ResponseClassification? classification)
    {
        // Stays null until the snapshot branch assigns it. The queued workshop and remodel writes
        // capture this variable, not its current value. A write that runs after that assignment
        // saves the new snapshot, and one that still finds null reloads the latest stored snapshot
        // instead.
        HarborSnapshot? latestSnapshot = null;
        foreach (var notification in update.Notifications)
            AppendReceiveDiagnostic($"[{notification.Category}] {notification.Text}");

        if (update.ModernizationResult is not null)
            ShowModernizationToast(update.ModernizationResult);
        if (update.NewShipEncounter is not null)
        {
            AppendNarrationLine(
                update.NewShipEncounter.ObservedAt,
                "邂逅",
                $"艦娘「{update.NewShipEncounter.ShipName}」と邂逅！ロックを忘れずに。");
            ShowNewShipEncounterToast(update.NewShipEncounter);
        }
        foreach (var assigned in update.SallyAreaAssigned)
            NotifySallyAreaAssigned(assigned);
        if (update.SortieLog is not null)
        {
            AddSortieLog(update.SortieLog);
            // The battle-end line and toast need both the setting and a BattleResult
            // classification; the sortie log itself is added either way.
            if (settings.NotifyBattleEnd && classification?.Kind == KancolleResponseKind.BattleResult)
            {
                AppendFleetCommunication("[戦闘終了] " + update.SortieLog.Text);
                ShowToast("戦闘終了", update.SortieLog.Text);
            }
        }
        foreach (var record in update.WorkshopRecords)
        {
            // Each record is appended and the harbor snapshot saved again inside one queued work
            // item tagged with its kind, so the two writes keep that order.
            QueueStorageWrite(async () =>
            {
                await storage.AppendWorkshopRecordAsync(record).ConfigureAwait(false);
                var snapshot = latestSnapshot ?? await storage.LoadLatestHarborSnapshotAsync().ConfigureAwait(false);
                if (snapshot is not null)
                    await storage.SaveHarborSnapshotAsync(snapshot).ConfigureAwait(false);
            }, "workshop-record");
            // A window that is not open is null and skips the upsert; the record is still stored.
            workshopRecordsWindow?.UpsertRecord(record);
            if (anonymousStatistics is not null)
                await anonymousStatistics.OnWorkshopRecordAsync(record);
        }
        // Runs for every update, with or without construction data, whenever anonymous statistics
        // are enabled.
        if (anonymousStatistics is not null)
            await anonymousStatistics.OnConstructionCandidateAsync(update.ConstructionStatistics);
        foreach (var record in update.RemodelRecords)
        {
            QueueStorageWrite(async () =>
            {
                await storage.AppendRemodelRecordAsync(record).ConfigureAwait(false);
                var snapshot = latestSnapshot ?? await storage.LoadLatestHarborSnapshotAsync().ConfigureAwait(false);
                if (snapshot is not null)
                    await storage.SaveHarborSnapshotAsync(snapshot).ConfigureAwait(false);
            }, "remodel-record");
            akashiWindow?.UpsertRemodel(record);
        }
        // Both branches track expeditions and apply quest events built from the update; only the
        // snapshot branch also refreshes the dashboard and stored state.
        if (update.Snapshot is null)
        {
            TrackCompletedExpedition(update);
            var harborQuestEvents = QuestProgressEventFactory.FromHarborUpdate(update);
            await ApplyQuestProgressEventsAsync(harborQuestEvents);
            if (classification?.IsActualPort == true && anonymousStatistics is not null)
                await anonymousStatistics.OnActualPortAsync();
            // The status shows the last notification's text and is left unchanged when there are
            // none.
            if (update.Notifications.Count > 0) SetStatus(update.Notifications[^1].Text);
        }
        else
        {
            // Quest progress is applied to the incoming snapshot first, and the returned snapshot,
            // not update.Snapshot, is what gets published and stored.
            var snapshot = await ApplyQuestProgressSnapshotAsync(update.Snapshot, update.QuestsRefreshed);
            latestHarborSnapshot = snapshot;
            TrackCompletedExpedition(update);
            var harborQuestEvents = QuestProgressEventFactory.FromHarborUpdate(update);
            await ApplyQuestProgressEventsAsync(harborQuestEvents);
            // Re-reads the field after the awaited quest-event step, falling back to the local
            // snapshot when it is null, so the dashboard and storage get the field's latest value.
            latestSnapshot = latestHarborSnapshot ?? snapshot;
            ScheduleHarborDashboardUpdate(latestSnapshot, classification?.RouteName);
            // Saves the value captured here, which is also what the queued record writes above see
            // if they have not run yet.
            QueueStorageWrite(() => storage.SaveHarborSnapshotAsync(latestSnapshot), "harbor-snapshot");
            if (latestSnapshot.Admiral.Senka is { } senkaValue)
            {
                var senkaObservation = new SenkaObservation(latestSnapshot.ObservedAt, senkaValue);
                QueueStorageWrite(() => storage.UpsertSenkaObservationAsync(senkaObservation), "senka-observation");
                voyageJournalWindow?.UpsertSenkaObservation(senkaObservation);
            }
            // Expedition-idle narration is allowed only for the literal port route; other snapshot
            // routes check narration without it.
            CheckNonCombatVoiceNarration(firstFleetConditionRecoveryCompleted: false, allowExpeditionIdleNarration: string.Equals(classification?.RouteName, "api_port/port", StringComparison.Ordinal));
            ApplyRosterUpdate(update.Roster);
            if (classification?.IsActualPort == true && anonymousStatistics is not null)
                await anonymousStatistics.OnActualPortAsync();
            // Empty master lists leave the cached masters and the expedition viewer as they were,
            // so an update without masters never clears them.
            if (update.MissionMasters.Count > 0)
            {
                latestMissionMasters = update.MissionMasters;
                expeditionViewerWindow?.SetMissionMasters(latestMissionMasters);
            }
            if (update.MapAreaMasters.Count > 0)
            {
                latestMapAreaMasters = update.MapAreaMasters;
                expeditionViewerWindow?.SetMapAreas(latestMapAreaMasters);
            }
            // Use-item names and side missions are refreshed once when either master list changed,
            // after both caches are updated.
            if (update.MissionMasters.Count > 0 || update.MapAreaMasters.Count > 0)
            {
                ExpeditionRewardText.SetMasterUseItemNames(pipeline.GetUseItemNames());
                RefreshExpeditionSideMissions();
            }
            SetStatus($"表示更新: {latestSnapshot.ObservedAt:HH:mm:ss}");
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// The first close is always cancelled and routed through ExitApplicationAsync; only when
    /// isClosing is already set does the close go ahead.
    /// </summary>
    private async void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        if (isClosing)
        {
            return;
        }
        // Cancel must be set before the first await, because the async void handler returns to WPF
        // at that point and the close decision is read then.
        e.Cancel = true;
        await ExitApplicationAsync();
    }

    /// <summary>
    /// Does nothing without storage.
    /// </summary>
    private async void ShowVoyageJournalAsync()
    {
        if (storage is null)
            return;

        // Built and loaded once; later calls only show and activate it, so the filter from
        // settings is applied only at creation, before the first load.
        if (voyageJournalWindow is null)
        {
            voyageJournalWindow = new VoyageJournalWindow(
                storage,
                sortieMapImageProvider,
                pipeline.ResolveShipRarity,
                pipeline.ResolveEnemyShipName,
                shipId => pipeline.ResolveShipFullArtPlacement(shipId, shipOutwardOffsetPx: 1, emulate2dShipIllustrationScale: true),
                shipId => receivedImageCache?.GetCachedShipFullArtSource(shipId, allowLiveFallback: false),
                pipeline.ResolveMapAreaName,
                pipeline.ResolveMapName);
            voyageJournalWindow.ApplyFilterState(settings.VoyageJournalFilter);
            await voyageJournalWindow.LoadAsync();
        }

        if (!voyageJournalWindow.IsVisible)
            voyageJournalWindow.Show();
        voyageJournalWindow.Activate();
    }

}
