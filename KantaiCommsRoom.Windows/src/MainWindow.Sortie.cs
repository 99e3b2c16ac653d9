/*
 * Drives the main window's sortie and practice-battle state from classified game responses.
 * HandleSortieLifecycle sends each response to one branch by kind and route, which sets
 * sortieInProgress or practiceBattleInProgress, the active fleet ids and the combined-fleet label.
 * Battle results push the pending friendly states through the pipeline, replace the harbor
 * snapshot, update the damage warning and glow, and can queue a spoken retreat advisory on a
 * background task. The evacuation tracker is reset at sortie start and port, drops its candidate
 * on each next node, and can confirm an evacuation that is applied like a battle result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KantaiCommsRoom.Core.Battle;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Security.Sanitizer;
using KantaiCommsRoom.Windows.BattleVoice;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The port tab switch runs for every response. After it, the branches are tested in order and
    /// each returns, so one response runs at most one branch. Practice start is tested before
    /// sortie start, so practice routes never reach the sortie branches.
    /// </summary>
    private void HandleSortieLifecycle(ResponseClassification classification, SanitizedGameRequest request, DateTimeOffset receivedAt)
    {
        SwitchRightTabForPort(classification);

        if (IsPracticeBattleStart(classification))
        {
            BeginPracticeBattleContext(request);
            return;
        }

        // Only a SortieStart route ending in "/start" opens a sortie. It resets evacuation state,
        // clears the combined-fleet label and the day flag, records the fleet from api_deck_id,
        // and warns at once if ships are already damaged.
        if (classification.Kind == KancolleResponseKind.SortieStart &&
            classification.RouteName.EndsWith("/start", StringComparison.Ordinal))
        {
            sortieEvacuationTracker.Reset();
            sortieInProgress = true;
            currentCombinedFleetKindLabel = string.Empty;
            currentBattleIsDay = false;
            AppendSortieStartMarker();
            SetSortieContextActive(true);
            TrackActiveSortieFleet(request);
            RefreshFleetConditionEtaLabels();
            SortieStatusText.Text = SortieNodeHintFormatter.FormatStatus(latestActiveVoyage, sortieInProgress);
            // The pending hint is written only while the node detail panel is hidden, so a visible
            // node detail keeps its text.
            if (SortieNodeDetailPanel.Visibility != Visibility.Visible)
            {
                SortieNodeHintText.Foreground = (Brush)FindResource("TextBrush");
                ShowSortieFlatHint(SortieNodeHintFormatter.FormatPendingHint(latestActiveVoyage, sortieInProgress));
            }
            var damagedShips = GetDamagedFleetShips();
            UpdateDamageGlow(damagedShips.Count > 0 ? DamageGlowState.Warning : DamageGlowState.None);
            if (damagedShips.Count > 0)
            {
                ShowDamageWarning(damagedShips);
            }
            return;
        }

        // Moving to the next node drops the tracker's pending candidate and resets the day flag,
        // so a candidate from the previous battle is not carried forward.
        if (classification.Kind == KancolleResponseKind.SortieStart &&
            classification.RouteName.EndsWith("/next", StringComparison.Ordinal))
        {
            sortieEvacuationTracker.DiscardPendingCandidate();
            currentBattleIsDay = false;
            return;
        }

        // A combined battle route marks a sortie in progress even without a start response and
        // adds fleets 1 and 2 to the active set. The label is replaced only when the resolved kind
        // is non-blank, so an earlier label survives an unresolved route.
        if (CombinedFleetRoutes.IsPlayerCombinedBattleRoute(classification.RouteName))
        {
            sortieInProgress = true;
            var kind = CombinedFleetRoutes.ResolveCombinedFleetKindFromRoute(
                classification.RouteName,
                pipeline.ResolvePlayerCombinedFleetType());
            if (!string.IsNullOrWhiteSpace(kind))
            {
                currentCombinedFleetKindLabel = kind;
            }

            activeSortieFleetIds.Add(1);
            activeSortieFleetIds.Add(2);
            SetSortieContextActive(true);
            RefreshFleetConditionEtaLabels();
            return;
        }

        if (classification.Kind == KancolleResponseKind.BattleResult)
        {
            SelectSortieRouteInfoMode();
            ClearEnemyCombatShips();
            // Pending state has to be applied before this branch clears the buffers. The method
            // does nothing when no fleet id or no states are pending.
            ApplyPendingBattleFleetState(receivedAt);

            // Practice results skip the warning, the advisory and the glow, but the pending
            // buffers below are still cleared.
            if (!classification.RouteName.StartsWith("api_req_practice/", StringComparison.Ordinal))
            {
                if (pendingBattleDamage.Count > 0)
                {
                    ShowDamageWarning(pendingBattleDamage);
                    QueueRetreatAdvisoryVoiceIfNeeded(classification, BuildRetreatAdvisoryShipNames());
                }

                // Glow priority is Warning when any pending damage entry exists, otherwise Caution
                // when any friendly state has the moderate-damage label, otherwise None. For
                // example, zero damage entries plus one moderately damaged ship gives Caution.
                var hasModeratelyDamagedShip = pendingBattleFriendlyStates.Any(state => state.State == "中破");
                UpdateDamageGlow(pendingBattleDamage.Count > 0
                    ? DamageGlowState.Warning
                    : hasModeratelyDamagedShip ? DamageGlowState.Caution : DamageGlowState.None);
            }

            pendingBattleDamage = [];
            pendingBattleFriendlyStates = [];
            pendingBattleFleetId = 0;
            return;
        }

        // A practice result ends the context only when a practice battle was started. Otherwise
        // the response falls through to the evacuation and port checks.
        if (practiceBattleInProgress && classification.Kind == KancolleResponseKind.PracticeBattleResult)
        {
            EndPracticeBattleContext();
            return;
        }

        // The tracker decides from the route name alone whether this response confirms its
        // candidate, and supplies the fleet id and states to apply.
        if (sortieEvacuationTracker.TryConfirmOnEvacuationRequest(classification.RouteName, out var evacConfirm))
        {
            ApplyConfirmedSortieEvacuation(evacConfirm, receivedAt);
            return;
        }

        // The tracker reset and the quest flush run on every port response. If only practice was
        // active, the practice context ends. If a sortie was active, all sortie state is cleared
        // and the return marker is appended, which also clears the practice flag.
        if (classification.IsActualPort)
        {
            sortieEvacuationTracker.Reset();
            QueueQuestProgressBattleSpoilerFlush("port");
            if (!sortieInProgress && !practiceBattleInProgress)
            {
                return;
            }

            if (!sortieInProgress)
            {
                EndPracticeBattleContext();
                return;
            }

            sortieInProgress = false;
            practiceBattleInProgress = false;
            SetSortieContextActive(false);
            AppendSortieReturnMarker();
            activeSortieFleetIds.Clear();
            currentCombinedFleetKindLabel = string.Empty;
            pendingBattleDamage = [];
            pendingBattleFriendlyStates = [];
            pendingBattleFleetId = 0;
            RefreshFleetConditionEtaLabels();
            if (latestHarborSnapshot is not null)
            {
                UpdateFleetTabs(latestHarborSnapshot);
            }
            HideDamageWarning();
            UpdateDamageGlow(DamageGlowState.None);
        }
    }

    private void ClearEnemyCombatShips()
    {
        EnemyPreviewShips.Clear();
        currentEnemyCombatSegmentId = string.Empty;
    }

    private void SelectSortieRouteInfoMode()
    {
        SortieRouteInfoModeButton.IsChecked = true;
    }

    private void SelectSortieEnemyInfoMode()
    {
        SortieEnemyInfoModeButton.IsChecked = true;
    }

    /// <summary>
    /// Converts a color string to a frozen brush, which can no longer be modified and can be shared
    /// across threads. ConvertFromString throws when the string is not a valid color.
    /// </summary>
    private static Brush FreezeBrush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Attention nodes get the warning brush on both hint and category text plus the attention
    /// badge colors. Other nodes get the text brush and the normal category brushes.
    /// </summary>
    private void UpdateSortieNodeHintForeground(VoyageNodeRecord node)
    {
        var attention = SortieNodeHintFormatter.IsAttentionNode(node);
        SortieNodeHintText.Foreground = attention
            ? (Brush)FindResource("WarningBrush")
            : (Brush)FindResource("TextBrush");
        SortieNodeCategoryText.Foreground = attention
            ? (Brush)FindResource("WarningBrush")
            : SortieCategoryNormalForeground;
        SortieNodeCategoryBadge.Background = attention
            ? SortieCategoryAttentionBackground
            : SortieCategoryNormalBackground;
        SortieNodeCategoryBadge.BorderBrush = attention
            ? SortieCategoryAttentionBorder
            : SortieCategoryNormalBorder;
    }

    private void QueueRetreatAdvisoryVoiceIfNeeded(
        ResponseClassification classification,
        IReadOnlyList<string> heavilyDamagedShips)
    {
        // Returns without speaking when there is no director, battle voice is off, or the advisory
        // rules reject this result and ship list.
        if (battleTtsDirector is null
            || !settings.EnableBattleVoice
            || !BattleResultRetreatAdvisory.ShouldPlay(classification, heavilyDamagedShips, latestActiveVoyage))
        {
            return;
        }

        // The director is captured and the names are copied into an array, so the background task
        // does not read fields or the caller's list after later responses change them.
        var director = battleTtsDirector;
        var damaged = heavilyDamagedShips.ToArray();
        // The task is not awaited; SpeakRetreatAdvisoryVoiceAsync catches and logs its own
        // failures.
        _ = Task.Run(() => SpeakRetreatAdvisoryVoiceAsync(director, damaged));
    }

    private async Task SpeakRetreatAdvisoryVoiceAsync(
        BattleTtsDirector director,
        IReadOnlyList<string> heavilyDamagedShips)
    {
        // The setting is checked here and again after the service starts, because it can be turned
        // off while the task waits.
        if (!settings.EnableBattleVoice)
        {
            return;
        }

        try
        {
            // The 60-second token bounds only the service start; the speak call gets no token.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var started = await battleVoiceService.EnsureStartedAsync(cts.Token).ConfigureAwait(false);
            if (!started || !settings.EnableBattleVoice)
            {
                Log.Debug("BattleVoice: 意見具申発話をスキップ(TTS サービス未起動)");
                return;
            }

            await director.SpeakRetreatAdvisoryAsync(heavilyDamagedShips).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation after the timeout, is logged at debug level
            // and swallowed.
            Log.Debug(ex, "BattleVoice: 意見具申発話の起動保証に失敗(無視)");
        }
    }

    /// <summary>
    /// Keeps ships with the heavy-damage label that are not evacuated and uses their reading where
    /// one is known. Blank names are dropped and duplicates are removed by ordinal comparison.
    /// </summary>
    private IReadOnlyList<string> BuildRetreatAdvisoryShipNames()
    {
        return pendingBattleFriendlyStates
            .Where(state => state.State == "大破" && !state.Evacuated)
            .Select(ResolveRetreatAdvisoryShipName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    private string ResolveRetreatAdvisoryShipName(FriendlyShipState state)
    {
        // Uses the first roster ship with an exactly equal name. With no roster, no match or a
        // blank reading, the state's own name is returned. Otherwise the reading is converted to
        // katakana.
        var yomi = latestRosterSnapshot?.Ships.FirstOrDefault(ship => string.Equals(ship.Name, state.Name, StringComparison.Ordinal))?.Yomi;
        if (!string.IsNullOrWhiteSpace(yomi))
        {
            return BattleTtsDirector.ToKatakana(yomi);
        }

        return state.Name;
    }

    /// <summary>
    /// The day and night practice routes both count as a start, so the context begins on whichever
    /// arrives, and BeginPracticeBattleContext can run again for the night battle.
    /// </summary>
    private static bool IsPracticeBattleStart(ResponseClassification classification)
    {
        return classification.RouteName is "api_req_practice/battle" or "api_req_practice/midnight_battle";
    }

    private void BeginPracticeBattleContext(SanitizedGameRequest request)
    {
        practiceBattleInProgress = true;
        SetSortieContextActive(true);
        TrackActiveSortieFleet(request);
        // Falls back to fleet 1 when the request has no positive api_deck_id.
        if (activeSortieFleetIds.Count == 0)
        {
            activeSortieFleetIds.Add(1);
        }

        RefreshFleetConditionEtaLabels();
        UpdateSortieFleetPanel(null);
    }

    private void EndPracticeBattleContext()
    {
        practiceBattleInProgress = false;
        SetSortieContextActive(false);
        activeSortieFleetIds.Clear();
        pendingBattleDamage = [];
        pendingBattleFriendlyStates = [];
        pendingBattleFleetId = 0;
        UpdateDamageGlow(DamageGlowState.None);
        RefreshFleetConditionEtaLabels();
        if (latestHarborSnapshot is not null)
        {
            UpdateFleetTabs(latestHarborSnapshot);
        }
    }

    private void SetSortieContextActive(bool active)
    {
        SortieContextActive = active;
        SwitchRightTabForContext(active);
    }

    private void SwitchRightTabForContext(bool sortie)
    {
        // Does nothing while auto-switch is off or the tab control does not exist yet. It selects
        // tab index 1 for sortie and 0 otherwise.
        if (!settings.AutoSwitchTabsByContext || RightMainTabs is null)
        {
            return;
        }

        SelectRightMainTab(sortie ? 1 : 0);
    }

    private void SwitchRightTabForExpeditionMission(ResponseClassification classification)
    {
        // Switches to tab index 3 only for an ExpeditionStart classification on exactly the
        // mission route.
        if (!settings.AutoSwitchTabsByContext
            || RightMainTabs is null
            || classification.Kind != KancolleResponseKind.ExpeditionStart
            || !string.Equals(classification.RouteName, "api_get_member/mission", StringComparison.Ordinal))
        {
            return;
        }

        SelectRightMainTab(3);
    }

    private void SwitchRightTabForPort(ResponseClassification classification)
    {
        if (!classification.IsActualPort)
        {
            return;
        }

        SwitchRightTabForContext(sortie: false);
    }

    private void ApplyPendingBattleFleetState(DateTimeOffset observedAt)
    {
        // Needs both a positive fleet id and at least one friendly state; otherwise there is
        // nothing to apply.
        if (pendingBattleFleetId <= 0 || pendingBattleFriendlyStates.Count == 0)
        {
            return;
        }

        var update = pipeline.ApplyBattleFriendlyStates(
            pendingBattleFleetId,
            pendingBattleFriendlyStates,
            observedAt);
        // When the pipeline returns no snapshot, the roster, the dashboard and the status are left
        // unchanged.
        if (update.Snapshot is null)
        {
            return;
        }

        // The enriched snapshot becomes latestHarborSnapshot, which port return and practice end
        // later pass to UpdateFleetTabs.
        var enrichedSnapshot = EnrichQuestSnapshot(update.Snapshot);
        latestHarborSnapshot = enrichedSnapshot;
        ScheduleHarborDashboardUpdate(enrichedSnapshot);
        ApplyRosterUpdate(update.Roster);
        SetStatus($"戦闘結果反映: {FleetFormat.ToFleetHeader(pendingBattleFleetId)}");
    }

    private void ApplyConfirmedSortieEvacuation(
        SortieEvacuationConfirmation confirmation,
        DateTimeOffset observedAt)
    {
        var update = pipeline.ApplyBattleFriendlyStates(
            confirmation.FleetId,
            confirmation.FriendlyStates,
            observedAt);
        if (update.Snapshot is null)
        {
            return;
        }

        var enrichedSnapshot = EnrichQuestSnapshot(update.Snapshot);
        latestHarborSnapshot = enrichedSnapshot;
        ScheduleHarborDashboardUpdate(enrichedSnapshot);
        ApplyRosterUpdate(update.Roster);

        // Warning subjects come from the snapshot for every active sortie fleet, not only the
        // confirmed fleet. The warning is hidden when no heavily damaged ship remains.
        var damagedShips = HarborSnapshotExtensions.GetDamageWarningSubjects(
            enrichedSnapshot,
            activeSortieFleetIds,
            observedAt);
        var warningNames = damagedShips
            .Where(ship => ship.IsHeavilyDamaged())
            .Select(ship => ship.Name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        if (warningNames.Length == 0)
        {
            HideDamageWarning();
        }
        else
        {
            ShowDamageWarning(warningNames);
        }

        var hasModerate = damagedShips.Any(ship => ship.IsModeratelyDamaged());
        UpdateDamageGlow(
            warningNames.Length > 0
                ? DamageGlowState.Warning
                : hasModerate ? DamageGlowState.Caution : DamageGlowState.None);
        // The status lists the names of every friendly state in the confirmation, joined with an
        // ideographic comma.
        var names = string.Join("、", confirmation.FriendlyStates.Select(state => state.Name));
        SetStatus($"途中退避反映: {names}");
    }

    /// <summary>
    /// Reads the pending fleet id and states as they stand, so it only has data before the
    /// battle-result branch of HandleSortieLifecycle clears them.
    /// </summary>
    private void ObserveSortieEvacuationOption(BattleResult battleResult)
    {
        sortieEvacuationTracker.ObserveBattleResult(
            battleResult,
            pendingBattleFleetId,
            pendingBattleFriendlyStates);
    }

    private void TrackActiveSortieFleet(SanitizedGameRequest? request)
    {
        // The set is cleared first, so a missing request or a non-positive api_deck_id leaves it
        // empty.
        activeSortieFleetIds.Clear();
        if (request?.TryGetInt("api_deck_id", out var deckId) == true && deckId > 0)
        {
            activeSortieFleetIds.Add(deckId);
        }
    }
}
