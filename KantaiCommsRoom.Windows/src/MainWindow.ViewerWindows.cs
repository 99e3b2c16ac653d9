/*
 * Opens and refreshes the secondary viewer windows, runs the update-and-restart flow, keeps the
 * right-hand header radio buttons in step with the tab control, and forwards expedition sidebar
 * clicks to a side panel controller. Viewer windows are created on first click, seeded from the
 * latest harbor and roster snapshots the window holds, then shown and activated. Later roster
 * changes are pushed to whichever viewers exist, and a hash signature lets unchanged rosters skip
 * the redraw. Expedition master data and mission lists live on the side panel controller and are
 * reached here through private properties. Banner image refreshes use a cancel-and-generation
 * pattern: each scheduling call cancels the previous token source and bumps a counter before
 * starting a new background refresh.
 */
using System.IO;
using KantaiCommsRoom.Core;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Services;
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Collections.ObjectModel;
using System.Threading.Channels;
using VelopackUpdate = Velopack.UpdateInfo;
using UiButton = System.Windows.Controls.Button;
using UiMessageBox = System.Windows.MessageBox;
using UiSlider = System.Windows.Controls.Slider;
using UiTextBox = System.Windows.Controls.TextBox;
using Wpf.Ui.Controls;
namespace KantaiCommsRoom.Windows;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Sets the restart flag and saves window settings, then ends the owned LLM, battle voice and
    /// mobile cast processes and awaits the cast stop. Only after all of that is the prepared
    /// update applied, so those child processes are already told to stop when the restart begins.
    /// </summary>
    private async Task ApplyPreparedDistributionUpdateAndRestartAsync()
    {
        restartIntoUpdateRequested = true;
        PersistWindowSettings();
        llmController.KillOwnedServerProcess();
        battleVoiceService.KillOwnedServerProcess();
        mobileCastController.KillOwnedProcess();
        await mobileCastController.StopAsync();
        appUpdateService.ApplyPreparedUpdateAndRestart();
    }


    private void ShowToast(string title, string message)
    {
        // When no notification service exists, the call does nothing and raises no error.
        notifications?.ShowOsToast(title, message);
    }

    /// <summary>
    /// Restores a minimized window and shows a hidden one before bringing it forward. Any exception
    /// is only logged as a warning, so a notification click never throws back into its caller.
    /// </summary>
    public void ActivateFromNotification()
    {
        try
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            if (!IsVisible)
            {
                Show();
            }

            // 他のウィンドウが前面にいる時にトーストが来ても確実に前に出す。
            // Topmost を一時的に立てて戻すことで前面化を強制する。
            var wasTopmost = Topmost;
            Topmost = true;
            Topmost = wasTopmost;
            Activate();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "通知クリックからのウィンドウ前面化に失敗");
        }
    }

    private void ApplyTitleBarSettings()
    {
        // Collapsed rather than Hidden, so the shortcuts take no layout space when turned off.
        TitleBarShortcuts.Visibility = settings.ShowTitleBarShortcuts ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshUpdateStatus()
    {
        // Outside the dogfood release flow the status is reset to an empty info whose IsAvailable
        // is false, which collapses the restart button.
        if (!usesDogfoodReleaseFlow)
        {
            ApplyUpdateStatus(new AppUpdateInfo(false, null, null, null));
            return;
        }

        try
        {
            ApplyUpdateStatus(AppRuntimePaths.GetUpdateInfo());
        }
        catch (Exception ex)
        {
            // A failed read is treated the same as "no update", so the button hides instead of
            // offering a restart that cannot be resolved.
            ApplyUpdateStatus(new AppUpdateInfo(false, null, null, null));
            Serilog.Log.Warning(ex, "更新確認に失敗");
        }
    }

    private async void RefreshUpdateStatusInBackground()
    {
        // Unlike RefreshUpdateStatus, this returns without touching the UI when the dogfood flow
        // is off, leaving the current button state as it is.
        if (!usesDogfoodReleaseFlow)
        {
            return;
        }

        AppUpdateInfo update;
        try
        {
            // ディスク IO とポインター JSON の同期読みをスレッドプールにオフロード。
            // 完了後の ApplyUpdateStatus（UI 反映）はディスパッチャ側で実行される
            // （await の継続がキャプチャしたシンクロナイゼーションコンテキスト上で再開）。
            update = await Task.Run(AppRuntimePaths.GetUpdateInfo);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "更新確認に失敗");
            update = new AppUpdateInfo(false, null, null, null);
        }

        ApplyUpdateStatus(update);
    }

    private void ApplyUpdateStatus(AppUpdateInfo info)
    {
        // Stored for the restart click handler, which reads ExecutablePath from it.
        availableUpdate = info;
        UpdateRestartButton.Visibility = info.IsAvailable ? Visibility.Visible : Visibility.Collapsed;
        // With a blank release id the tooltip is left unchanged, so any earlier text stays.
        if (info.IsAvailable && !string.IsNullOrWhiteSpace(info.ReleaseId))
        {
            UpdateRestartButton.ToolTip = $"更新して再起動 ({info.ReleaseId})";
        }
    }

    private void OnRestartIntoUpdateClick(object sender, RoutedEventArgs e)
    {
        // Re-reads the status synchronously, so the decision uses the current pointer on disk
        // rather than the last background result. A missing executable path counts as no update.
        RefreshUpdateStatus();
        if (!availableUpdate.IsAvailable || string.IsNullOrWhiteSpace(availableUpdate.ExecutablePath))
        {
            ThemedDialog.Show(this, "利用できる更新はありません。", "更新", System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = ThemedDialog.Show(
            this,
            "新しい版へ再起動します。出撃中や操作中ならキャンセルしてください。\n\n再起動しますか?",
            "更新して再起動",
            System.Windows.MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        // Any result other than OK, including closing the dialog, cancels the restart.
        if (result != System.Windows.MessageBoxResult.OK)
        {
            return;
        }

        try
        {
            // The flag is set only after the helper has started. If StartRestartHelper throws, the
            // window stays open and the error is shown to the user.
            AppRuntimePaths.StartRestartHelper(availableUpdate.ExecutablePath);
            restartIntoUpdateRequested = true;
            Close();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "更新再起動の開始に失敗");
            ThemedDialog.Show(this, "更新先の起動に失敗しました: " + ex.Message, "更新", System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // WPF のウィンドウ状態変化はミニウィンドウの再配置契機としてだけ使用する。
        overlays?.RepositionAll();
    }

    private static void SetLucideIcon(UiButton button, string iconKey)
    {
        // Replaces whatever content the button had with a fresh 15x15 icon.
        button.Content = new Controls.LucideIcon
        {
            IconKey = iconKey,
            Width = 15,
            Height = 15,
        };
    }

    private void OnRightTabSelect(object sender, RoutedEventArgs e)
    {
        // The radio button's Tag holds the tab index as text. Other senders, non-string tags or
        // non-numeric tags are ignored.
        if (sender is RadioButton radioButton &&
            radioButton.Tag is string rawIndex &&
            int.TryParse(rawIndex, out var index))
        {
            SelectRightMainTab(index);
        }
    }

    private void SelectRightMainTab(int index)
    {
        // Guards against the tab control not being created yet and against indices outside its
        // items, for example an index equal to Items.Count.
        if (RightMainTabs is null || index < 0 || index >= RightMainTabs.Items.Count)
        {
            return;
        }

        // SelectedIndex is written only when it differs, while the header radio is checked in both
        // cases.
        if (RightMainTabs.SelectedIndex != index)
        {
            RightMainTabs.SelectedIndex = index;
        }

        CheckRightMainHeaderTab(index);
    }

    private void CheckRightMainHeaderTab(int index)
    {
        // Indices 0 to 5 map to header radio buttons; any other index maps to null and leaves
        // every header as it is.
        RadioButton? target = index switch
        {
            0 => MainRightTabButton,
            1 => SortieFleetRightTabButton,
            2 => QuestRightTabButton,
            3 => ExpeditionRightTabButton,
            4 => NotificationsRightTabButton,
            5 => RecordsRightTabButton,
            _ => null
        };
        if (target is not null && target.IsChecked != true)
        {
            target.IsChecked = true;
        }
    }

    private void OnShowFleetDetailClick(object sender, RoutedEventArgs e)
    {
        // A null sender or an unrecognised data context gives an empty list, and the click then
        // does nothing.
        var fleets = ResolveFleetDetailTargets((sender as System.Windows.Controls.MenuItem)?.DataContext);
        if (fleets.Count == 0)
        {
            return;
        }

        // One detail window is reused across clicks, and each click replaces its fleets.
        fleetDetailWindow ??= new FleetDetailWindow();
        fleetDetailWindow.SetFleets(fleets);
        if (!fleetDetailWindow.IsVisible)
        {
            fleetDetailWindow.Show();
        }

        fleetDetailWindow.Activate();
    }

    internal static IReadOnlyList<FleetTabViewModel> ResolveFleetDetailTargets(object? tabDataContext)
    {
        // A single fleet tab becomes a one-element list, a combined summary returns its Fleets
        // list as is, and anything else, including null, gives an empty array.
        return tabDataContext switch
        {
            FleetTabViewModel fleet => [fleet],
            CombinedFleetSummaryViewModel combined => combined.Fleets,
            _ => Array.Empty<FleetTabViewModel>()
        };
    }

    private void OnAirBaseButtonClick(object sender, RoutedEventArgs e)
    {
        // The window is seeded from the harbor snapshot only when it is created. Later clicks just
        // show and activate the same instance. If no snapshot exists yet, it starts empty.
        if (airBaseWindow is null)
        {
            airBaseWindow = new AirBaseWindow();
            if (latestHarborSnapshot is not null)
            {
                airBaseWindow.SetAirBases(latestHarborSnapshot.AirBases, gameImages);
            }
        }

        if (!airBaseWindow.IsVisible)
        {
            airBaseWindow.Show();
        }

        airBaseWindow.Activate();
    }

    private void OnMapGaugeButtonClick(object sender, RoutedEventArgs e)
    {
        // Same create-once pattern as the air base window, seeded with map gauges.
        if (mapGaugeWindow is null)
        {
            mapGaugeWindow = new MapGaugeWindow();
            if (latestHarborSnapshot is not null)
            {
                mapGaugeWindow.SetMapGauges(latestHarborSnapshot.MapGauges);
            }
        }

        if (!mapGaugeWindow.IsVisible)
        {
            mapGaugeWindow.Show();
        }

        mapGaugeWindow.Activate();
    }

    private void OnShowShipListClick(object sender, RoutedEventArgs e)
    {
        // Besides the roster, the saved filter state from settings is applied, and only at
        // creation.
        if (shipListWindow is null)
        {
            shipListWindow = new ShipListWindow();
            if (latestRosterSnapshot is not null)
            {
                shipListWindow.SetRoster(latestRosterSnapshot.Ships, ResolveShipBannerSource);
            }

            shipListWindow.ApplyFilterState(settings.ShipListFilter);
        }

        if (!shipListWindow.IsVisible)
        {
            shipListWindow.Show();
        }

        shipListWindow.Activate();
    }

    private void OnShowEquipmentListClick(object sender, RoutedEventArgs e)
    {
        if (equipmentListWindow is null)
        {
            // The image resolver is set before the inventory is passed in.
            equipmentListWindow = new EquipmentListWindow();
            equipmentListWindow.SetImageResolver(gameImages);
            if (latestRosterSnapshot is not null)
            {
                equipmentListWindow.SetInventory(latestRosterSnapshot.Equipment);
            }

            equipmentListWindow.ApplyFilterState(settings.EquipmentListFilter);
        }

        if (!equipmentListWindow.IsVisible)
        {
            equipmentListWindow.Show();
        }

        equipmentListWindow.Activate();
    }

    private async void OnShowExpeditionViewerClick(object sender, RoutedEventArgs e)
    {
        if (expeditionViewerWindow is null)
        {
            // Every cached master and snapshot is passed in, and any of them may still be null or
            // empty at this point.
            expeditionViewerWindow = new ExpeditionViewerWindow();
            expeditionViewerWindow.SetImageResolver(gameImages);
            expeditionViewerWindow.SetMissionMasters(latestMissionMasters);
            expeditionViewerWindow.SetMapAreas(latestMapAreaMasters);
            expeditionViewerWindow.SetEventAreaNames(latestEventAreaNames);
            expeditionViewerWindow.SetHarborSnapshot(latestHarborSnapshot);
            expeditionViewerWindow.SetRoster(latestRosterSnapshot);
            expeditionViewerWindow.SetMaster(expeditionMasterDocument);
        }

        if (!expeditionViewerWindow.IsVisible)
        {
            expeditionViewerWindow.Show();
        }

        expeditionViewerWindow.Activate();
        // Awaited after showing. When the master is already loaded it returns at once; otherwise
        // the loaded document is handed to this viewer.
        await InitializeExpeditionMasterAsync();
    }

    private void OnShowResourceChartClick(object sender, RoutedEventArgs e)
    {
        // Without storage the click does nothing, because the chart window is built on it.
        if (storage is null)
        {
            return;
        }

        resourceChartWindow ??= new ResourceChartWindow(storage);

        if (!resourceChartWindow.IsVisible)
        {
            resourceChartWindow.Show();
        }

        resourceChartWindow.Activate();
    }

    private async void OnShowWorkshopRecordsClick(object sender, RoutedEventArgs e)
    {
        if (storage is null)
        {
            return;
        }

        if (workshopRecordsWindow is null)
        {
            // The construction-result setting is read only here, at creation. LoadAsync is awaited
            // before the first Show, so the window appears with its records loaded.
            workshopRecordsWindow = new WorkshopRecordsWindow(storage, settings.ShowConstructionResultBeforeCompletion);
            await workshopRecordsWindow.LoadAsync();
        }

        if (!workshopRecordsWindow.IsVisible)
        {
            workshopRecordsWindow.Show();
        }

        workshopRecordsWindow.Activate();
    }

    private async void OnShowAkashiClick(object sender, RoutedEventArgs e)
    {
        if (akashiWindow is null)
        {
            akashiWindow = new AkashiWindow();
            akashiWindow.SetImageResolver(gameImages);
        }

        // Unlike the other viewers, the master, name maps and history are refreshed on every
        // click, not only when the window is created.
        await InitializeAkashiMasterAsync();
        akashiWindow.SetMaster(akashiMasterDocument);
        akashiWindow.SetNameMaps(await GetAkashiNameMapsSafeAsync());
        if (storage is not null)
        {
            await akashiWindow.EnsureHistoryLoadedAsync(storage);
        }

        if (!akashiWindow.IsVisible)
        {
            akashiWindow.Show();
        }

        akashiWindow.Activate();
    }

    private async Task<AkashiNameMaps> GetAkashiNameMapsSafeAsync()
    {
        // pipelineGate serialises use of the pipeline. The Release in finally keeps the gate from
        // staying held if GetAkashiNameMaps throws.
        await pipelineGate.WaitAsync();
        try
        {
            return pipeline.GetAkashiNameMaps();
        }
        finally
        {
            pipelineGate.Release();
        }
    }

    private void OnRightMainTabsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so selectors nested inside the tabs also
        // reach this handler. Only events raised by the tab control itself are handled.
        if (!ReferenceEquals(sender, e.OriginalSource))
        {
            return;
        }

        if (RightMainTabs.SelectedIndex >= 0)
        {
            CheckRightMainHeaderTab(RightMainTabs.SelectedIndex);
        }

        // Matches on header text. For the two fleet tabs the overlay retrigger is queued at
        // Background priority, so it runs after higher-priority dispatcher work such as layout and
        // rendering.
        if (RightMainTabs.SelectedItem is TabItem { Header: "メイン" or "出撃艦隊" })
        {
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(RetriggerFleetDamageOverlays));
        }
    }

    private void RetriggerFleetDamageOverlays()
    {
        // Covers every ship row of every fleet tab, whether or not that tab is visible.
        foreach (var ship in FleetTabItems.SelectMany(tab => tab.Ships))
        {
            ship.RetriggerStatusOverlay();
        }
    }


    // --- 遠征（サイドバー） ---
    private KantaiCommsRoom.Core.Expeditions.ExpeditionMasterDocument? expeditionMasterDocument
    {
        // These properties hold no state of their own; reads and writes go straight to the side
        // panel controller.
        get => expeditionSidePanelController.MasterDocument;
        set => expeditionSidePanelController.MasterDocument = value;
    }
    private IReadOnlyList<MissionMasterSnapshot> latestMissionMasters
    {
        get => expeditionSidePanelController.MissionMasters;
        set => expeditionSidePanelController.MissionMasters = value;
    }
    private IReadOnlyList<MapAreaMasterSnapshot> latestMapAreaMasters
    {
        get => expeditionSidePanelController.MapAreaMasters;
        set => expeditionSidePanelController.MapAreaMasters = value;
    }
    private IReadOnlyDictionary<int, string> latestEventAreaNames
    {
        get => expeditionSidePanelController.EventAreaNames;
        set => expeditionSidePanelController.EventAreaNames = value;
    }

    /// <summary>
    /// The controller's collections are returned directly, so anything bound to these sees the same
    /// instances the controller updates.
    /// </summary>
    public ObservableCollection<ExpeditionAreaGroupViewModel> ExpeditionSideAreaGroups => expeditionSidePanelController.AreaGroups;

    public ObservableCollection<ExpeditionSideRewardFilterViewModel> ExpeditionSideRewardFilters => expeditionSidePanelController.RewardFilters;

    public ObservableCollection<ExpeditionFleetChoiceViewModel> ExpeditionSideFleetChoices => expeditionSidePanelController.FleetChoices;

    public ExpeditionSideDetailViewModel ExpeditionSideDetail => expeditionSidePanelController.Detail;

    private async Task InitializeExpeditionMasterAsync()
    {
        // Loads only once. If the loader returns null the field stays null and a later call tries
        // again.
        if (expeditionMasterDocument is not null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the viewer window and side
            // panel updates below need.
            expeditionMasterDocument = await masterDataCacheService.LoadExpeditionMasterAsync().ConfigureAwait(true);
            // The viewer and the side mission list are updated even when the result is null.
            expeditionViewerWindow?.SetMaster(expeditionMasterDocument);
            RefreshExpeditionSideMissions();
            if (expeditionMasterDocument is not null)
            {
                AppendReceiveDiagnostic($"[遠征] 遠征マスタ読込: {expeditionMasterDocument.Expeditions.Count} 件 / {expeditionMasterDocument.DataVersion}");
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            // 想定内の失敗（ネット断・キャッシュ破損など）。
            Serilog.Log.Warning(ex, "遠征マスタの初期化に失敗");
            AppendReceiveDiagnostic("[遠征] 遠征マスタ読込失敗: 条件判定は待機");
        }
        catch (Exception ex)
        {
            // 想定外は握りつぶさず記録する
            Serilog.Log.Error(ex, "遠征マスタの初期化で想定外のエラー");
        }
    }

    private void OnSideExpeditionClick(object sender, RoutedEventArgs e)
    {
        // Items without a positive id are ignored. Setting Handled stops the click from bubbling
        // to parent handlers.
        if (sender is not FrameworkElement element ||
            element.DataContext is not ExpeditionSideItemViewModel item ||
            item.Id <= 0)
        {
            return;
        }

        expeditionSidePanelController.ToggleExpedition(item.Id);
        UpdateExpeditionTabAttention();
        e.Handled = true;
    }

    private void OnSideExpeditionFleetClick(object sender, RoutedEventArgs e)
    {
        // Only fleets 2 to 4 can take an expedition here; for example, a FleetId of 1 returns
        // without any change.
        if (sender is not FrameworkElement element ||
            element.DataContext is not ExpeditionFleetChoiceViewModel choice ||
            choice.FleetId is < 2 or > 4)
        {
            return;
        }

        expeditionSidePanelController.ToggleFleet(choice.FleetId);
        UpdateExpeditionTabAttention();
        e.Handled = true;
    }

    private void OnSideExpeditionRewardFilterClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element ||
            element.DataContext is not ExpeditionSideRewardFilterViewModel filter ||
            string.IsNullOrWhiteSpace(filter.Key))
        {
            return;
        }

        expeditionSidePanelController.ToggleRewardFilter(filter.Key);
        UpdateExpeditionTabAttention();
        e.Handled = true;
    }

    private void OnSideExpeditionMatchOnlyChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox)
        {
            return;
        }

        // An indeterminate (null) IsChecked is treated as false.
        expeditionSidePanelController.SetMatchingFleetOnly(checkBox.IsChecked == true);
        UpdateExpeditionTabAttention();
        e.Handled = true;
    }

    private void RefreshExpeditionSideMissions()
    {
        // Each controller refresh is followed by recomputing the tab attention flag, so the header
        // marker follows the new state.
        expeditionSidePanelController.RefreshMissions();
        UpdateExpeditionTabAttention();
    }

    private void RefreshExpeditionSideFleetChoicesAndDetail()
    {
        expeditionSidePanelController.RefreshFleetChoicesAndDetail();
        UpdateExpeditionTabAttention();
    }

    private string? ResolveExpeditionSideFleetUnavailableStatus(int fleetId)
    {
        // The sortie status is checked first, so a sortieing fleet 2 reports "出撃中" even while a
        // combined fleet is set.
        if (activeSortieFleetIds.Contains(fleetId))
        {
            return "出撃中";
        }

        // Only fleet 2 is blocked by a combined fleet, and only when the combined type is
        // positive.
        if (fleetId == 2 && pipeline.ResolvePlayerCombinedFleetType() > 0)
        {
            return "連合中";
        }

        return null;
    }

    private bool IsFleetUnavailableForExpedition(int fleetId)
    {
        // Any non-null status means the fleet cannot be chosen.
        return ResolveExpeditionSideFleetUnavailableStatus(fleetId) is not null;
    }

    private void UpdateExpeditionTabAttention()
    {
        ExpeditionTabAttentionActive = expeditionSidePanelController.HasTabAttention();
    }

    private void ApplyExpeditionSideRewardFilterIconSources()
    {
        expeditionSidePanelController.ApplyRewardFilterIconSources();
    }

    private void ApplyRosterUpdate(RosterSnapshot roster)
    {
        if (roster is null)
        {
            return;
        }

        // The latest snapshot is stored before the signature check, so viewers created later get
        // the newest roster even when this redraw is skipped.
        latestRosterSnapshot = roster;

        // 表示に寄与する値の署名が変わった時だけ一覧の再描画を走らせる。
        var signature = ComputeRosterSignature(roster);
        // On the first call there is no previous signature, so the redraw always runs.
        if (lastRosterSignature is { } previousSignature && previousSignature == signature)
        {
            return;
        }

        lastRosterSignature = signature;
        shipListWindow?.SetRoster(roster.Ships, ResolveShipBannerSource);
        equipmentListWindow?.SetInventory(roster.Equipment);

        expeditionViewerWindow?.SetRoster(roster);
        RefreshExpeditionSideFleetChoicesAndDetail();
    }

    private static int ComputeRosterSignature(RosterSnapshot roster)
    {
        // HashCode is order-sensitive, so the same ships in a different order give a different
        // signature. The eight stats are summed into one value before hashing. The value is
        // compared only within the running process.
        var hash = new HashCode();
        hash.Add(roster.Ships.Count);
        hash.Add(roster.Equipment.Count);
        foreach (var ship in roster.Ships)
        {
            hash.Add(ship.RosterId);
            hash.Add(ship.Level);
            hash.Add(ship.Firepower + ship.Torpedo + ship.AntiAir + ship.Armor + ship.Evasion + ship.AntiSubmarine + ship.LineOfSight + ship.Luck);
            hash.Add(ship.Condition);
            hash.Add(ship.CurrentHp);
            hash.Add((ship.MaxHp, ship.Fuel, ship.Ammo, ship.InRepair));
            hash.Add(ship.Locked);
            hash.Add(ship.SallyArea);
            hash.Add(ship.FleetId);
            hash.Add(ship.EquipmentSummary);
        }

        foreach (var equipment in roster.Equipment)
        {
            hash.Add(equipment.InstanceId);
            hash.Add(equipment.ImprovementLevel);
            hash.Add(equipment.AircraftLevel);
            hash.Add(equipment.Locked);
            hash.Add(equipment.EquippedByRosterId);
        }

        return hash.ToHashCode();
    }

    private ImageSource? ResolveShipBannerSource(string bannerPath)
    {
        // With no banner provider the result is null.
        return shipBannerImageProvider?.GetBannerImageSource(bannerPath);
    }

    private void ScheduleImageCacheUiRefresh()
    {
        // The previous refresh is cancelled and its token source disposed before anything else.
        imageCacheUiRefreshCancellationSource?.Cancel();
        imageCacheUiRefreshCancellationSource?.Dispose();
        imageCacheUiRefreshCancellationSource = null;

        // The counter advances even when no refresh starts, and the new refresh receives this
        // number together with a fresh token.
        var generation = ++imageCacheUiRefreshGeneration;
        // While closing, or before any harbor snapshot exists, no refresh is started and the
        // cancelled one is not replaced.
        if (isClosing || latestHarborSnapshot is null)
        {
            return;
        }

        var cancellationSource = new CancellationTokenSource();
        imageCacheUiRefreshCancellationSource = cancellationSource;
        _ = RefreshFleetImagesForCacheEventAsync(generation, cancellationSource.Token);
    }

    /// <summary>
    /// 解決済みのバナー画像を艦隊・遠征・敵艦の各行へ反映する。
    /// 既に同じソースが入っている行には書き込まない。
    /// </summary>
    private void ApplyResolvedFleetImages(
        IReadOnlyDictionary<string, ImageSource?> resolved)
    {
        // Counts only rows whose image actually changed. Entries missing from the map or mapped to
        // null are skipped, so those rows keep their current image.
        var applied = 0;
        foreach (var ship in FleetTabItems.SelectMany(tab => tab.Ships))
        {
            if (!string.IsNullOrWhiteSpace(ship.BannerPath) &&
                resolved.TryGetValue(ship.BannerPath!, out var decoded) &&
                decoded is not null)
            {
                if (ReferenceEquals(ship.BannerImageSource, decoded))
                {
                    // ソースは既に正しいので適用済みパスだけ更新する。
                    ship.AppliedBannerPath = ship.BannerPath;
                    continue;
                }

                ship.BannerImageSource = decoded;
                ship.AppliedBannerPath = ship.BannerPath;
                applied++;
            }
        }

        // Fleet choices have no applied-path field, so only the image source is compared and
        // written.
        foreach (var choice in ExpeditionSideFleetChoices)
        {
            if (!string.IsNullOrWhiteSpace(choice.BannerPath) &&
                resolved.TryGetValue(choice.BannerPath!, out var decoded) &&
                decoded is not null &&
                !ReferenceEquals(choice.BannerImageSource, decoded))
            {
                choice.BannerImageSource = decoded;
                applied++;
            }
        }

        // Enemy rows from the battle panels and the timeline previews are handled in one pass.
        foreach (var enemy in EnumerateEnemyBannerRows()
                     .Concat(TimelineItems.SelectMany(item => item.EnemyPreviewShips)))
        {
            if (!string.IsNullOrWhiteSpace(enemy.BannerPath) &&
                resolved.TryGetValue(enemy.BannerPath!, out var decoded) &&
                decoded is not null &&
                !ReferenceEquals(enemy.BannerImageSource, decoded))
            {
                enemy.BannerImageSource = decoded;
                applied++;
            }
        }

        var snapshot = latestHarborSnapshot;
        if (snapshot is not null)
        {
            // Full-art sources are applied whenever a harbor snapshot exists, even if no banner
            // changed.
            ApplyDecodedFleetFullArtSources(snapshot);
        }

        // The cache status display is refreshed only when at least one row received a new image.
        if (applied > 0)
        {
            RefreshImageCacheStatus();
        }
    }

    /// <summary>
    /// 未解決のバナー画像がある時だけ、キャッシュが落ち着いた後の再評価を予約する。
    /// </summary>
    private void ScheduleDelayedFleetImageRefreshes()
    {
        // Same cancel-and-generation pattern as ScheduleImageCacheUiRefresh.
        delayedFleetImageRefreshCancellationSource?.Cancel();
        delayedFleetImageRefreshCancellationSource?.Dispose();
        delayedFleetImageRefreshCancellationSource = null;

        var generation = ++delayedFleetImageRefreshGeneration;
        // A delayed refresh is started only when the cache and banner provider both exist and some
        // row still lacks its image.
        if (isClosing || receivedImageCache is null || shipBannerImageProvider is null || !HasMissingFleetImages())
        {
            return;
        }

        var cancellationSource = new CancellationTokenSource();
        delayedFleetImageRefreshCancellationSource = cancellationSource;
        _ = RefreshFleetImagesAfterCacheSettlesAsync(generation, cancellationSource.Token);
    }

    private bool HasMissingFleetImages()
    {
        // True when any fleet ship, expedition fleet choice, enemy row or timeline preview has a
        // non-blank banner path but no image source. Any stops at the first such row.
        if (FleetTabItems.SelectMany(tab => tab.Ships).Any(ship =>
                ship.BannerImageSource is null && !string.IsNullOrWhiteSpace(ship.BannerPath)) ||
            ExpeditionSideFleetChoices.Any(choice =>
                choice.BannerImageSource is null && !string.IsNullOrWhiteSpace(choice.BannerPath)) ||
            EnumerateEnemyBannerRows()
                .Concat(TimelineItems.SelectMany(item => item.EnemyPreviewShips)).Any(enemy =>
                    enemy.BannerImageSource is null && !string.IsNullOrWhiteSpace(enemy.BannerPath)))
        {
            return true;
        }

        return false;
    }
}
