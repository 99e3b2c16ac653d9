/*
 * Turns harbor snapshots into the main window's dashboard: ScheduleHarborDashboardUpdate cancels
 * any pending pass, bumps a generation counter and captures quest reward icons, then
 * ApplyHarborDashboardUpdateAsync waits a route-dependent delay, preloads images on the thread
 * pool and paints the snapshot on the dispatcher only if its generation is still current.
 * UpdateHarborDashboard fills the admiral header, fleet tabs, side windows, quests, timers and the
 * sally misdeploy warning. The fleet tabs are shared by reference with the main fleet panel and
 * the sortie sections, so they are updated in place rather than replaced. A second generation
 * counter guards a delayed pass that retries banner images still missing after the cache has had
 * time to fill. Placeholder rows and a restored stored snapshot give the view content before live
 * data arrives.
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
    /// <summary>
    /// Retries fleet, side-choice and enemy banners that were not yet available: waits 650 ms,
    /// collects the unapplied paths on the dispatcher, refreshes them in the received image cache
    /// on the thread pool, then rebuilds the fleet image view models back on the dispatcher. The
    /// generation argument is compared with delayedFleetImageRefreshGeneration so only the latest
    /// pass paints.
    /// </summary>
    private async Task RefreshFleetImagesAfterCacheSettlesAsync(int generation, CancellationToken cancellationToken)
    {
        // ConfigureAwait(false) leaves the rest of the method off the UI thread, which is why
        // every view-model access below goes through Dispatcher. A token cancelled during the wait
        // makes Task.Delay throw rather than reach the check below.
        await Task.Delay(TimeSpan.FromMilliseconds(650), cancellationToken).ConfigureAwait(false);
        // A newer refresh bumps delayedFleetImageRefreshGeneration, so an older pass returns here instead
        // of painting images for a superseded fleet layout.
        if (isClosing || cancellationToken.IsCancellationRequested || generation != delayedFleetImageRefreshGeneration)
        {
            return;
        }

        // The view-model collections are read on the dispatcher thread; an empty result ends the
        // pass without touching the cache.
        var missingPaths = await Dispatcher.InvokeAsync(CaptureMissingFleetImagePaths);
        if (missingPaths.Length == 0)
        {
            return;
        }

        // The cache refresh runs on the thread pool and does nothing when receivedImageCache is
        // null; the token only stops it before it starts.
        await Task.Run(() => receivedImageCache?.RefreshPaths(missingPaths), cancellationToken)
            .ConfigureAwait(false);

        await Dispatcher.InvokeAsync(() =>
        {
            // Checked again because the window may have started closing, or a newer generation may
            // have been scheduled, while the cache refresh was running.
            if (!isClosing && !cancellationToken.IsCancellationRequested && generation == delayedFleetImageRefreshGeneration)
            {
                RefreshFleetImageViewModels();
            }
        });
    }

    /// <summary>
    /// A fleet ship row counts as missing when it has no image source or when the path last applied
    /// differs from its current path, so a changed banner is caught too; side-fleet choices and
    /// enemy rows count only when the source is null. Blank paths are skipped, and paths are
    /// de-duplicated ignoring case, so "a.png" on a ship and "A.PNG" on an enemy yield one entry.
    /// </summary>
    private string[] CaptureMissingFleetImagePaths()
    {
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

    /// <summary>
    /// Candidate rows come first, then preview rows; the timeline's enemy preview ships are
    /// appended by the caller.
    /// </summary>
    private IEnumerable<EnemyPreviewShipViewModel> EnumerateEnemyBannerRows()
    {
        return EnemyCandidateShips.Concat(EnemyPreviewShips);
    }

    /// <summary>
    /// Shows the most recent stored snapshot until live data arrives. Nothing happens when there is
    /// no storage or no stored snapshot, and a load failure is only logged as a warning.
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

            // The pipeline is seeded before scheduling because ScheduleHarborDashboardUpdate
            // resolves equipment icon types through the pipeline synchronously, and the painted
            // dashboard also asks it for the combined fleet type.
            pipeline.SeedLastKnownAuxiliaryState(snapshot);
            latestHarborSnapshot = snapshot;
            // No route name is passed, so the delay comes from HarborDashboardBatchPolicy's
            // handling of a null route and timing is logged as "(internal)".
            ScheduleHarborDashboardUpdate(snapshot);
            SetStatus($"前回終了時の情報を表示中(受信待ち) {snapshot.ObservedAt.ToLocalTime():MM/dd HH:mm}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "前回スナップショットの復元に失敗");
        }
    }

    /// <summary>
    /// Applies one parsed game update through UpdatePresentationFromHarborAsync.
    /// </summary>
    private Task ApplyHarborUpdateAsync(HarborUpdate update, ResponseClassification? classification = null) =>
        UpdatePresentationFromHarborAsync(update, classification);

    /// <summary>
    /// Runs on the thread pool ahead of the dispatcher pass in ApplyHarborDashboardUpdateAsync, so
    /// these image loads happen before the snapshot is painted. Stale cache entries older than
    /// ImageCacheRefreshMinimumAge are refreshed first.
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
            // Full art is requested only for positive ship ids, passing the ship's moderate-damage
            // flag.
            if (ship.ShipId > 0)
            {
                receivedImageCache?.GetCachedShipFullArtSource(ship.ShipId, ship.IsModeratelyDamaged());
            }

            // Non-positive icon types are skipped and each type is loaded once per ship; the same
            // type on another ship is requested again.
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

        // Every status icon and every resource icon value is loaded on each pass, whatever the
        // snapshot contains.
        foreach (var status in Enum.GetValues<ShipStatusIcon>())
        {
            gameImages?.LoadShipStatusIcon(status);
        }

        foreach (var icon in Enum.GetValues<BrowserCacheResourceIcon>())
        {
            gameImages?.LoadResourceIcon(icon);
        }

        // These ids were captured on the scheduling thread by CaptureQuestVisualPreload, so this
        // worker pass does not read quest data itself.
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
    /// Flattens each quest's fixed rewards with every item of every option in its select-reward
    /// groups, treating null lists as empty. Item rewards keep their IconId; equipment rewards map
    /// IconId to an icon type through the pipeline and drop non-positive results. Two quests both
    /// rewarding item icon 5 produce itemIconIds [5].
    /// </summary>
    private HarborVisualPreload CaptureQuestVisualPreload(HarborSnapshot snapshot)
    {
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
    /// Debounces dashboard updates: each call cancels the previous pending pass and starts a new
    /// one under a fresh generation. If two snapshots arrive 10 ms apart, the first pass is
    /// cancelled during its delay and only the second is painted.
    /// </summary>
    private void ScheduleHarborDashboardUpdate(HarborSnapshot snapshot, string? routeName = null)
    {
        // The old source is cancelled before disposal so its pending delay or dispatcher call
        // observes the cancellation.
        harborDashboardRefreshCancellationSource?.Cancel();
        harborDashboardRefreshCancellationSource?.Dispose();
        int generation = ++harborDashboardRefreshGeneration;
        var cancellationSource = new CancellationTokenSource();
        harborDashboardRefreshCancellationSource = cancellationSource;
        var questVisuals = CaptureQuestVisualPreload(snapshot);
        var delay = HarborDashboardBatchPolicy.ResolveDelay(routeName);
        // Not awaited; ApplyHarborDashboardUpdateAsync catches its own exceptions, so nothing
        // escapes the discarded task.
        _ = ApplyHarborDashboardUpdateAsync(snapshot, questVisuals, routeName, delay, generation, cancellationSource.Token);
    }

    /// <summary>
    /// Waits the batching delay, preloads images on the thread pool, then paints on the dispatcher
    /// at Render priority. Cancellation at any step skips painting.
    /// </summary>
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
                    // Compared with the current generation because the dispatcher call may have
                    // been queued before a newer update was scheduled.
                    if (!isClosing && !cancellationToken.IsCancellationRequested && generation == harborDashboardRefreshGeneration)
                    {
                        long startedAt = Stopwatch.GetTimestamp();
                        UpdateHarborDashboard(snapshot);
                        var elapsed = Stopwatch.GetElapsedTime(startedAt);
                        // Timing is logged only for updates of at least 4 ms, or always for
                        // mutation cascade routes, so routine quick updates do not fill the log.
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
                // Only mutation cascade routes are logged, and not while closing, recording that
                // this route's update was folded into a later response.
                Log.Information(
                    "母港 UI 更新を後続応答へ集約: route={Route} generation={Generation}",
                    routeName,
                    generation);
            }
        }
        catch (Exception ex)
        {
            // Any other failure is logged and swallowed; the dashboard keeps whatever it showed
            // before.
            Log.Warning(ex, "母港 UI 差分の反映に失敗");
        }
    }

    /// <summary>
    /// Remembers the name of a finished expedition per fleet, replacing any earlier entry for that
    /// fleet. Missing or non-positive fleet ids are ignored, and a blank name becomes "遠征".
    /// </summary>
    private void TrackCompletedExpedition(HarborUpdate update)
    {
        if (update.ExpeditionResultFleetId is not int fleetId || fleetId <= 0)
        {
            return;
        }
        completedExpeditionDisplays[fleetId] = new(string.IsNullOrWhiteSpace(update.ExpeditionResultName) ? "遠征" : update.ExpeditionResultName!);
    }

    /// <summary>
    /// Fills the right pane with placeholder content before any data arrives: four fleet tabs of
    /// FleetDisplayRowCapacity placeholder ship rows each, one waiting row in each quest list, and
    /// placeholder dock and expedition rows.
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
            for (int shipIndex = 1; shipIndex <= FleetDisplayRowCapacity; shipIndex++)
            {
                var row = new ShipRowViewModel();
                ApplyPlaceholderShipRow(row, fleetId, shipIndex);
                tab.Ships.Add(row);
            }
            FleetTabItems.Add(tab);
        }

        // With no snapshot the main panel either mirrors the four tabs or, if the pipeline already
        // reports a combined fleet, builds the combined summary without transport text.
        UpdateMainFleetPanelTabs(null);
        // A single section for fleet 1, which sets one column without compact cards.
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
        // Icons are applied before the values; the same step passes gameImages to the expedition
        // viewer and repair windows if they exist.
        ApplyResourceHeaderIconSources();
        resourceHeader?.Apply(snapshot);
    }

    private void ApplyResourceHeaderIconSources()
    {
        resourceHeader?.ApplyIcons();
        ApplyExpeditionSideRewardFilterIconSources();
        expeditionViewerWindow?.SetImageResolver(gameImages);
        akashiWindow?.SetImageResolver(gameImages);
    }

    /// <summary>
    /// Recomputes each fleet's condition ETA and activity text against
    /// latestHarborSnapshot.ObservedAt without a new snapshot. Tab index i is treated as fleet i +
    /// 1; nothing happens while no snapshot is known.
    /// </summary>
    private void RefreshFleetConditionEtaLabels()
    {
        if (latestHarborSnapshot is null)
        {
            return;
        }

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
        // The masked snapshot replaces the parameter for everything below; latestHarborSnapshot is
        // not changed here.
        if (captureMode)
        {
            snapshot = CaptureMasking.Mask(snapshot);
        }

        // Without resources the header keeps its previous values.
        if (snapshot.Resources is not null)
        {
            UpdateResourceHeader(snapshot.Resources);
        }

        // Unknown admiral values show "--". Counts show a maximum only when it is known, so
        // ShipCount 250 with MaxShips 300 gives "艦娘 250/300".
        AdmiralLevelText.Text = snapshot.Admiral.Level is null
            ? "司令部 --"
            : $"司令部 Lv. {snapshot.Admiral.Level}";
        AdmiralRankText.Text = snapshot.Admiral.Rank is null
            ? "--"
            : FleetFormat.FormatAdmiralRank(snapshot.Admiral.Rank.Value);
        AdmiralSenkaText.Text = snapshot.Admiral.Senka is null ? "戦果 --" : $"戦果 {snapshot.Admiral.Senka}";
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

    /// <summary>
    /// The gate sees every snapshot, but misdeploy evaluation runs only inside an event sortie
    /// context; otherwise the result is None and the warning is hidden.
    /// </summary>
    private void UpdateSallyMisdeployWarning(HarborSnapshot snapshot)
    {
        eventSortieContextGate.ObserveSnapshot(snapshot);

        var evaluation = eventSortieContextGate.IsInEventSortieContext
            ? SallyMisdeployEvaluator.Evaluate(
                snapshot,
                pipeline.ResolvePlayerCombinedFleetType(),
                activeSortieFleetIds)
            : SallyMisdeployEvaluation.None;

        // Tagged sally areas are joined into one string such as "1,3" so the whole result can be
        // compared as a single value and logged only when level, ship count or areas change.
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
    /// Tabs are rebuilt only when the count is not four; otherwise the existing view models are
    /// updated in place, which keeps the references held by MainFleetPanelTabs and the sortie
    /// sections valid.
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
        // During a sortie, damage overlays are retriggered at Background priority, so they run
        // after the Render-priority pass that painted this snapshot.
        ScheduleDelayedFleetImageRefreshes();
        if (sortieInProgress)
        {
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(RetriggerFleetDamageOverlays));
        }
    }

    private void UpdateSortieFleetPanel(HarborSnapshot? snapshot = null)
    {
        // A null argument falls back to latestHarborSnapshot, which may itself be null.
        snapshot ??= latestHarborSnapshot;
        var fleetIds = ResolveSortieFleetDisplayIds(snapshot);
        RebuildSortieFleetSections(fleetIds);
        UpdateSortieFleetSummary(snapshot, fleetIds);
    }

    /// <summary>
    /// Picks the fleets shown in the sortie panel, first match wins: combined debug or a positive
    /// combined type gives [1, 2]; else positive active sortie ids, de-duplicated and sorted, so
    /// {3, 0, 3, 1} gives [1, 3]; else the active voyage's fleet during a sortie; else [1].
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

        // The pattern binds voyageFleetId only when the voyage fleet id is present and positive.
        if (sortieInProgress && latestActiveVoyage?.FleetId is > 0 and var voyageFleetId)
        {
            return [voyageFleetId];
        }

        return [1];
    }

    /// <summary>
    /// Without a combined fleet, or with fewer than four tabs, the panel mirrors FleetTabItems.
    /// With one, a shared summary of fleets 1 and 2 is followed by fleets 3 and 4. The collection
    /// is cleared and refilled only when its current contents differ, so bound views are not reset
    /// on every snapshot.
    /// </summary>
    private void UpdateMainFleetPanelTabs(HarborSnapshot? snapshot)
    {
        var combinedType = pipeline.ResolvePlayerCombinedFleetType();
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

        mainCombinedFleetSummary.Title = FleetFormat.ToCombinedFleetHeader(combinedType);
        // Transport text is built only when a snapshot is available.
        mainCombinedFleetSummary.TransportText = snapshot is null
            ? string.Empty
            : BuildTransportSummaryText(snapshot, [1, 2]);
        mainCombinedFleetSummary.Fleets = [FleetTabItems[0], FleetTabItems[1]];
        mainCombinedFleetSummary.RefreshFleetWarnings();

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

    /// <summary>
    /// Two or more fleets switch to compact cards in two columns. Extra sections are removed from
    /// the end and existing ones reused before new ones are appended: sections [A, B, C] with ids
    /// [1, 2] drop C and point A and B at fleets 1 and 2. Ids outside the tab range get a null
    /// Fleet.
    /// </summary>
    private void RebuildSortieFleetSections(IReadOnlyList<int> fleetIds)
    {
        bool useCompactCards = fleetIds.Count >= 2;
        SortieFleetUseCompactCards = useCompactCards;
        SortieFleetSectionColumns = useCompactCards ? 2 : 1;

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
            section.Fleet = fleetId >= 1 && fleetId <= FleetTabItems.Count ? FleetTabItems[fleetId - 1] : null;
        }
    }

    private void UpdateSortieFleetSummary(HarborSnapshot? snapshot, IReadOnlyList<int> fleetIds)
    {
        if (SortieFleetSummaryText is null)
        {
            return;
        }

        // Without a snapshot only the debug or waiting label can be shown.
        if (snapshot is null)
        {
            SortieFleetSummaryText.Text = sortieFleetCombinedDebugEnabled ? "連合デバッグ" : "出撃待機";
            return;
        }

        SortieFleetSummaryText.Text = ResolveSortieFleetKindLabel(snapshot, fleetIds);
    }

    /// <summary>
    /// Chooses the label in priority order: combined debug, then fleets 1 and 2 together as a
    /// combined fleet (current label, else a header from the pipeline's combined type), then a
    /// single striking-force fleet, practice, waiting when no sortie runs, and otherwise normal.
    /// Ids [1, 3] match none of the first three checks.
    /// </summary>
    private string ResolveSortieFleetKindLabel(HarborSnapshot? snapshot, IReadOnlyList<int> fleetIds)
    {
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

    /// <summary>
    /// Does nothing when the setting is unchanged; otherwise the sortie panel is rebuilt from
    /// latestHarborSnapshot with the new flag.
    /// </summary>
    private void ApplyCombinedFleetDebugSetting()
    {
        bool newFlag = settings.EnableCombinedFleetDebug;
        if (sortieFleetCombinedDebugEnabled == newFlag)
        {
            return;
        }

        sortieFleetCombinedDebugEnabled = newFlag;
        UpdateSortieFleetPanel(null);
    }
}
