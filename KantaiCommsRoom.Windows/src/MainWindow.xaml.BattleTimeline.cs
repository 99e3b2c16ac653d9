/*
 * Turns parsed battle segments into grouped timeline log entries, live fleet hit-point updates and
 * voice cues. AddBattleSegment picks the battle group: a night segment joins the day battle before
 * it, and any other segment opens a new group with a start marker. It then cancels earlier
 * releases and runs ReleaseSegmentAsync on a background task. ReleaseSegmentAsync either appends
 * every item at once or drives a live release session, which it registers as active under
 * timelineReleaseSessionGate. Each released item reaches the UI through
 * AppendBattleTimelineItemAsync, and items whose battle, segment or session no longer match the
 * active identity are dropped and logged. The remaining helpers resolve combatant names and format
 * event lines for display.
 */
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.Presentation;
using KantaiCommsRoom.Core.Battle.Timeline;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.BattleVoice;
using KantaiCommsRoom.Windows.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Returns up to two MVP names, for the main fleet and then the escort fleet, with blank
    /// entries removed, so the result may hold zero, one or two names. Names stored on the battle
    /// record are given to FirstNonEmpty ahead of the resolver's answer. The resolver works from
    /// the result's slot numbers and the latest harbor snapshot.
    /// </summary>
    private IReadOnlyList<string> ResolveBattleResultMvpNames(
        VoyageRecord? voyage,
        VoyageBattleRecord? battle,
        BattleResult? result)
    {
        var main = battle?.MvpShipName;
        // A missing result passes slot 0 and a missing voyage passes fleet 1. A missing voyage
        // also passes no starting fleet names.
        main = FirstNonEmpty(
            main,
            BattleMvpResolver.ResolveMain(
                result?.MvpSlot ?? 0,
                voyage?.StartingFleet.Select(static ship => ship.Name),
                latestHarborSnapshot,
                voyage?.FleetId ?? 1));
        var escort = battle?.MvpEscortShipName;
        escort = FirstNonEmpty(
            escort,
            BattleMvpResolver.ResolveEscort(
                result?.MvpCombinedSlot ?? 0,
                latestHarborSnapshot));

        // Filtering here means callers never see a null or whitespace entry in the list.
        return new[] { main, escort }
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray()!;
    }

    /// <summary>
    /// Entry point for a new segment. The placeholders are removed and pending releases are
    /// cancelled before grouping, so an earlier segment's release task is told to stop before this
    /// segment's task starts.
    /// </summary>
    private void AddBattleSegment(BattleSegment segment, BattleTimelineReleaseOrigin? releaseOrigin = null)
    {
        RemovePlaceholder(TimelineItems);
        RemovePlaceholder(NarrationItems);
        CancelTimelineReleases();

        // Example: a day segment sets currentBattleIsDay, and the night segment after it merges
        // into the same "battle-N" group. A merge clears the flag, so a second night segment opens
        // a new group.
        bool mergeIntoCurrentBattle = segment.Kind == BattleSegmentKind.Night
            && currentBattleIsDay
            && !string.IsNullOrEmpty(currentBattleKey);

        int battleSeq;
        string battleKey;
        string battleHeader;
        string battleTimeText;

        if (mergeIntoCurrentBattle)
        {
            battleSeq = currentBattleSeq;
            battleKey = currentBattleKey!;
            battleHeader = currentBattleHeader!;
            battleTimeText = currentBattleTimeText!;
            currentBattleIsDay = false;
        }
        else
        {
            // The group sequence only grows. The third new group gets key "battle-3" and a header
            // built from the segment. Its time text is the local receive time as HH:mm:ss in the
            // invariant culture.
            battleGroupSeq++;
            battleSeq = battleGroupSeq;
            battleKey = $"battle-{battleSeq}";
            battleHeader = BuildBattleGroupHeader(segment);
            battleTimeText = segment.ReceivedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            currentBattleSeq = battleSeq;
            currentBattleKey = battleKey;
            currentBattleHeader = battleHeader;
            currentBattleTimeText = battleTimeText;
            currentBattleFleetId = segment.FleetId;
            // A group that opens with a night or other non-day segment stores false here, so a
            // later night segment cannot merge into it.
            currentBattleIsDay = segment.Kind == BattleSegmentKind.Day;
        }

        // A merged night segment adds no second marker. The day group's marker and header stay in
        // force.
        if (!mergeIntoCurrentBattle)
        {
            AppendBattleStartMarker(segment, battleSeq, battleKey, battleHeader, battleTimeText);
        }
        lastBattleFriendlyStates = segment.FriendlyStates;
        ScheduleImageCacheUiRefresh();

        // Each release owns its token source and keeps it in timelineCancellationSources so
        // CancelTimelineReleases can reach it. The finally block removes and disposes it whether
        // the release completes, is cancelled or fails. The task is not awaited, so failures are
        // only logged here.
        var cancellationSource = new CancellationTokenSource();
        timelineCancellationSources.Add(cancellationSource);
        _ = Task.Run(async () =>
        {
            try
            {
                await ReleaseSegmentAsync(
                    segment,
                    battleSeq,
                    battleKey,
                    battleHeader,
                    battleTimeText,
                    releaseOrigin,
                    mergeIntoCurrentBattle,
                    cancellationSource.Token);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "ゲームデータ情報の適用に失敗");
            }
            finally
            {
                timelineCancellationSources.Remove(cancellationSource);
                cancellationSource.Dispose();
            }
        });
    }

    /// <summary>
    /// The marker uses phase -1 in both its phase key and its sort key. This keeps it apart from
    /// the phases of released items. Example phase key: "battle-2#-1-" followed by the label.
    /// </summary>
    private void AppendBattleStartMarker(BattleSegment segment, int battleSeq, string battleKey, string battleHeader, string battleTimeText)
    {
        var (label, text) = ResolveBattleStartMarker(segment);
        var phaseKey = $"{battleKey}#-1-{label}";
        AppendLogEntry(TimelineItems, LogEntryViewModel.Create(DateTimeOffset.Now, label, text)
            .WithGroup(battleKey, battleHeader, battleTimeText, BattleTimelineLogFormatting.BuildSortKey(battleSeq, -1, 0))
                .WithPhase(phaseKey, label, label), MaxTimelineEntries);
    }

    /// <summary>
    /// The air-raid check runs first, so a night segment whose response kind contains ld_airbattle
    /// or ld_shooting still gets the air-raid marker. The matching is ordinal and case-sensitive.
    /// </summary>
    private static (string Label, string Text) ResolveBattleStartMarker(BattleSegment segment)
    {
        if (segment.ResponseKind.Contains("ld_airbattle", StringComparison.Ordinal)
            || segment.ResponseKind.Contains("ld_shooting", StringComparison.Ordinal))
        {
            return ("空襲", "空襲開始");
        }
        if (segment.Kind == BattleSegmentKind.Night)
        {
            return ("夜戦", "夜戦開始");
        }
        return ("戦闘", "戦闘開始");
    }

    /// <summary>
    /// Releases one segment's events to the UI. The live path paces items through a session and
    /// keeps the TTS director and the optional damage-number probe in step with it. Cancellation
    /// ends the release quietly, other exceptions are logged, and the finally block always tears
    /// down state, including after the early return in future member mode.
    /// </summary>
    private async Task ReleaseSegmentAsync(
        BattleSegment segment,
        int battleSeq,
        string battleKey,
        string battleHeader,
        string battleTimeText,
        BattleTimelineReleaseOrigin? releaseOrigin,
        bool mergeIntoCurrentBattle,
        CancellationToken cancellationToken)
    {
        // When no order map exists, or the map returns the same instance, no reordering took
        // place, and presentationOrder stays null.
        var displaySegment = battlePresentationOrderMap?.ApplyCanonicalOrder(segment) ?? segment;

        // Maps each event Seq to its flat index and a phase group index. The map is built only for
        // a reordered segment that is not merged into a day battle. The group index grows whenever
        // the phase rank changes from the previous event. Example: ranks 10, 10, 20, 10 give
        // groups 0, 0, 1, 2. A repeated Seq keeps its last position.
        IReadOnlyDictionary<int, (int FlatIndex, int PhaseGroupIndex)>? presentationOrder = null;
        if (!ReferenceEquals(displaySegment, segment) && !mergeIntoCurrentBattle)
        {
            var map = new Dictionary<int, (int, int)>(displaySegment.Timeline.Count);
            var groupIndex = -1;
            int lastPhaseRank = int.MinValue;
            for (var i = 0; i < displaySegment.Timeline.Count; i++)
            {
                var evt = displaySegment.Timeline[i].Event;
                // Events without a source tag are described with an empty source.
                var src = evt.Tags.TryGetValue("source", out var s) ? s : string.Empty;
                var rank = BattlePhaseInfo.Describe(evt.Phase, src).Item1;
                if (rank != lastPhaseRank)
                {
                    groupIndex++;
                    lastPhaseRank = rank;
                }
                map[evt.Seq] = (i, groupIndex);
            }
            presentationOrder = map;
        }

        BattleTimelineLiveReleaseSession? liveSession = null;
        CancellationTokenSource? pixiDamageNumberProbeCancellation = null;
        Task? pixiDamageNumberProbeTask = null;
        try
        {
            // In future member mode the enemy rows get their final state first, then every item is
            // appended in order with no live session, no guard and no TTS reveal. Returning here
            // still runs the finally block, with liveSession null.
            if (settings.EnableFutureCommsMember)
            {
                await Dispatcher.InvokeAsync(() => UpdateEnemyCombatShips(displaySegment, true), System.Windows.Threading.DispatcherPriority.Background, cancellationToken);
                foreach (var timelineItem in displaySegment.Timeline)
                {
                    await AppendBattleTimelineItemAsync(displaySegment, timelineItem, battleSeq, battleKey, battleHeader, battleTimeText, cancellationToken, presentationOrder);
                }
                return;
            }

            liveSession = new BattleTimelineLiveReleaseSession(
                displaySegment,
                releaseOrigin,
                battlePresentationRuleSet,
                battleTimelineFlowLogWriter,
                realTimeSync: true,
                pinDrivenShelling: BattleTimelinePinDrivenShellingEnabled,
                traceReleaseLock: true,
                onRealTimeSyncDegraded: ReportBattleTimelineLiveSyncDegraded,
                cancellationToken: cancellationToken);
            // The session and its identity are published together under the gate. The append and
            // fleet-state paths compare each item against this identity, so items from a replaced
            // session are rejected.
            var liveGuard = new ActiveTimelineIdentity(liveSession.BattleId, liveSession.SegmentId, liveSession.SessionId);
            lock (timelineReleaseSessionGate)
            {
                activeTimelineReleaseSession = liveSession;
                activeTimelineIdentity = liveGuard;
            }
            if (v8ExecutionProfileObserver is not null)
            {
                var sessionForPixiDamageNumberProbe = liveSession;
                // The linked source stops the probe when the release is cancelled, and it also
                // lets the finally block stop the probe alone once the release ends.
                pixiDamageNumberProbeCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                pixiDamageNumberProbeTask = BattleTimelinePixiDamageNumberProbe.RunAsync(
                    v8ExecutionProfileObserver,
                    battleTimelineFlowLogWriter,
                    () =>
                    {
                        // The snapshot callback returns null once this session is no longer the
                        // active one, so the probe reads nothing from a replaced session.
                        lock (timelineReleaseSessionGate)
                        {
                            return ReferenceEquals(activeTimelineReleaseSession, sessionForPixiDamageNumberProbe)
                                ? sessionForPixiDamageNumberProbe.SnapshotCoverageIngress()
                                : null;
                        }
                    },
                    (PixiDamageNumberProbeObservation observation) =>
                    {
                        // Only the identity check holds the gate. ConsumePixiDamageNumberProbe
                        // runs after the lock is released, so the session's work does not block
                        // other users of the gate.
                        lock (timelineReleaseSessionGate)
                        {
                            if (!ReferenceEquals(activeTimelineReleaseSession, sessionForPixiDamageNumberProbe))
                            {
                                return;
                            }
                        }

                        sessionForPixiDamageNumberProbe.ConsumePixiDamageNumberProbe(observation);
                    },
                    pixiDamageNumberProbeCancellation.Token,
                    settings.EnableBattleTimelineDetailedDiagnostics,
                    battleMissDisplayTextureKey,
                    battleMissDisplayTextureFrame,
                    battlePhaseTelopSelectors);
            }

            // Each item is announced to TTS only after its UI append has been awaited, so voice
            // follows what the timeline already shows.
            battleTtsDirector?.BeginBattle(displaySegment);
            // The loop ends when the session finishes or the token is cancelled. The catch below
            // swallows that cancellation.
            await foreach (var decision in liveSession.ReadAllAsync(cancellationToken))
            {
                await AppendBattleTimelineItemAsync(
                    displaySegment,
                    decision.Item,
                    battleSeq,
                    battleKey,
                    battleHeader,
                    battleTimeText,
                    cancellationToken,
                    presentationOrder,
                    liveGuard);
                battleTtsDirector?.OnReveal(decision.Item);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "艦隊タイムライン解放に失敗");
        }
        finally
        {
            // Teardown order matters. TTS ends and the UI drain is marked first. The active slot
            // is cleared only if this session still holds it, because a newer release may have
            // replaced it. The probe is stopped before the session is disposed, since the probe's
            // callbacks read the session.
            battleTtsDirector?.EndBattle();
            if (liveSession is not null)
            {
                liveSession.MarkUiDrainComplete();
                lock (timelineReleaseSessionGate)
                {
                    if (ReferenceEquals(activeTimelineReleaseSession, liveSession))
                    {
                        activeTimelineReleaseSession = null;
                        activeTimelineIdentity = ActiveTimelineIdentity.Empty;
                    }
                }
            }
            if (pixiDamageNumberProbeCancellation is not null)
            {
                await pixiDamageNumberProbeCancellation.CancelAsync();
                if (pixiDamageNumberProbeTask is not null)
                {
                    try
                    {
                        // The probe gets two seconds to finish after cancellation. On timeout it
                        // is only logged at debug level, and teardown carries on.
                        await pixiDamageNumberProbeTask.WaitAsync(TimeSpan.FromSeconds(2));
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (TimeoutException)
                    {
                        Serilog.Log.Debug("PIXI DamageNumber probe stop timed out");
                    }
                }
                pixiDamageNumberProbeCancellation.Dispose();
            }
            if (liveSession is not null)
            {
                await liveSession.DisposeAsync();
            }
        }
    }
    /// <summary>
    /// Checks the live guard before marshalling, then does all UI work in one Background-priority
    /// dispatcher call: enemy state, the log line or a suppression note, and the friendly fleet
    /// state. Without a guard, as in future member mode, no identity check is made.
    /// </summary>
    private async Task AppendBattleTimelineItemAsync(
        BattleSegment segment,
        BattleTimelineItem item,
        int battleSeq,
        string battleKey,
        string battleHeader,
        string battleTimeText,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<int, (int FlatIndex, int PhaseGroupIndex)>? presentationOrder = null,
        ActiveTimelineIdentity? liveGuard = null)
    {
        if (liveGuard is { } guard && !IsActiveTimelineItem(guard, segment, item, "ui-append"))
        {
            return;
        }

        var evt = item.Event;
        // This is computed before dispatch and stays fixed for the item, even when display is
        // suppressed and the state updates still apply.
        var shouldDisplay = ShouldDisplayBattleTimelineItem(evt);

        await Dispatcher.InvokeAsync(() =>
        {
            // Enemy rows follow the release only when the future member mode is off; that mode
            // fills the final hit points at once.
            if (!settings.EnableFutureCommsMember)
            {
                ApplyReleasedEnemyCombatShipState(segment, item);
            }

            if (shouldDisplay)
            {
                // MaxTimelineEntries is passed so the timeline list stays within its cap.
                AppendLogEntry(TimelineItems, CreateBattleTimelineItemLog(segment, item, battleSeq, battleKey, battleHeader, battleTimeText, evt, presentationOrder), MaxTimelineEntries);
            }
            else
            {
                battleTimelineFlowLogWriter?.WriteUiSuppressed(segment, item, "display-collapsed");
            }

            // The fleet-state step receives the same guard and checks it again on the UI thread. A
            // session that closed between the two checks therefore cannot change fleet rows.
            ApplyReleasedBattleEventFleetState(segment, item, liveGuard);
        }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken);
    }

    /// <summary>
    /// Resolves display names, then lets BattleTimelineLineFormatter build the line. Attackers
    /// listed in tag variables keep only non-blank resolved names. The "aaci" name is added only
    /// when it resolves to non-blank text. Attacker and target fall back to the event's
    /// DisplayName.
    /// </summary>
    private BattleTimelineLineDisplay FormatBattleTimelineLine(
        BattleSegment segment,
        BattleEvent battleEvent,
        BattleTimelineLineContext? context = null)
    {
        var tags = battleEvent.Tags;
        var attackers = BattleTimelineLineFormatter.AttackerRefsFromVariables(tags)
            .Select(combatant => ResolveBattleTimelineCombatantName(segment, combatant, string.Empty))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        var combatantNames = new Dictionary<string, string>(StringComparer.Ordinal);
        var aaci = BattleTimelineLineFormatter.CombatantFromTags(tags, "aaci");
        if (aaci is not null)
        {
            var resolvedAaci = ResolveBattleTimelineCombatantName(segment, aaci, string.Empty);
            if (!string.IsNullOrWhiteSpace(resolvedAaci))
            {
                combatantNames["aaci"] = resolvedAaci;
            }
        }
        var lineInput = new BattleTimelineLineInput(
            battleEvent.Phase,
            battleEvent.Damage,
            battleEvent.Miss,
            battleEvent.Critical,
            battleEvent.Sunk,
            BattleTimelineLineFormatter.ResolveLineKind(tags),
            tags,
            ResolveBattleTimelineCombatantName(segment, ToBattleTimelineCombatant(battleEvent.Attacker), battleEvent.Attacker?.DisplayName ?? string.Empty),
            ResolveBattleTimelineCombatantName(segment, ToBattleTimelineCombatant(battleEvent.Target), battleEvent.Target?.DisplayName ?? string.Empty),
            attackers,
            EventTag(battleEvent, "special"),
            EventTag(battleEvent, "info"),
            EventTag(battleEvent, "damageState"),
            EventTag(battleEvent, "damageStateCode"),
            IsTrueTag(battleEvent, "damageStateChanged"),
            battleEvent.Tags.ContainsKey("damageAnimation"),
            combatantNames,
            context);
        return BattleTimelineLineFormatter.Format(lineInput);
    }

    /// <summary>
    /// Resolution order: a null combatant returns the trimmed fallback. An enemy is matched by role
    /// and slot, then by master ship id. Any other side is matched by role and slot in
    /// FriendlyStates. After that comes the trimmed fallback, then an enemy master-data name or an
    /// id-based label, and finally a side and slot label. Example: enemy slot 2 with no state, an
    /// empty fallback and master id 0 gives "敵2番艦".
    /// </summary>
    private string ResolveBattleTimelineCombatantName(
        BattleSegment? segment,
        BattleTimelineLineCombatant? combatant,
        string fallbackName)
    {
        if (combatant is null)
        {
            return fallbackName.Trim();
        }

        if (segment is not null)
        {
            if (combatant.Side == "enemy")
            {
                // Any fleet value other than "escort" is treated as the main fleet.
                var fleetRole = combatant.Fleet == "escort"
                    ? CombatantFleetRole.Escort
                    : CombatantFleetRole.Main;
                var enemy = segment.EnemyStates.FirstOrDefault(ship => ship.FleetRole == fleetRole && ship.Slot == combatant.Slot);
                // The master-id fallback takes the first enemy of that ship in the same role, so
                // with duplicate ships the earliest state wins.
                enemy ??= combatant.MasterShipId is > 0
                    ? segment.EnemyStates.FirstOrDefault(ship => ship.FleetRole == fleetRole && ship.MasterShipId == combatant.MasterShipId)
                    : null;
                if (enemy is not null)
                {
                    return enemy.Name;
                }
            }
            else
            {
                var fleetRole = combatant.Fleet == "escort"
                    ? CombatantFleetRole.Escort
                    : CombatantFleetRole.Main;
                var friendly = segment.FriendlyStates.FirstOrDefault(ship => ship.FleetRole == fleetRole && ship.Slot == combatant.Slot);
                if (friendly is not null)
                {
                    return friendly.Name;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(fallbackName))
        {
            return fallbackName.Trim();
        }

        // A positive master id uses the pipeline's enemy name. When that returns null, the label
        // is built from the id itself.
        if (combatant.Side == "enemy" && combatant.MasterShipId is > 0)
        {
            return pipeline.ResolveEnemyShipName(combatant.MasterShipId.Value)
                ?? $"敵艦{combatant.MasterShipId.Value.ToString(CultureInfo.InvariantCulture)}";
        }

        return combatant.Side switch
        {
            "enemy" => $"敵{combatant.Slot.ToString(CultureInfo.InvariantCulture)}番艦",
            "friend" => $"友軍{combatant.Slot.ToString(CultureInfo.InvariantCulture)}番艦",
            _ => $"味方{combatant.Slot.ToString(CultureInfo.InvariantCulture)}番艦",
        };
    }

    /// <summary>
    /// Any side other than Enemy or Friend maps to "friendly". That value falls to the default arm
    /// of the name switch above, which gives the 味方 label.
    /// </summary>
    private static BattleTimelineLineCombatant? ToBattleTimelineCombatant(CombatantRef? combatant)
    {
        return combatant is null
            ? null
            : new BattleTimelineLineCombatant(
                combatant.Side switch
                {
                    CombatantSide.Enemy => "enemy",
                    CombatantSide.Friend => "friend",
                    _ => "friendly",
                },
                combatant.FleetRole == CombatantFleetRole.Escort
                    ? "escort"
                    : "main",
                combatant.Slot,
                combatant.MasterShipId,
                combatant.MemberShipId,
                combatant.ShipTypeId,
                combatant.ShipClassId);
    }

    /// <summary>
    /// A missing tag gives an empty string, never null.
    /// </summary>
    private static string EventTag(BattleEvent battleEvent, string key)
        => battleEvent.Tags.TryGetValue(key, out var value) ? value : string.Empty;

    /// <summary>
    /// Only a case-insensitive "true" counts. A missing tag or any other value is false.
    /// </summary>
    private static bool IsTrueTag(BattleEvent battleEvent, string key)
        => battleEvent.Tags.TryGetValue(key, out var value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Invoked by the live session when real-time sync degrades, possibly off the UI thread, so the
    /// work is marshalled. The status, the log and the fleet communication are updated, then a
    /// master refresh starts without being awaited.
    /// </summary>
    private void ReportBattleTimelineLiveSyncDegraded(string reason)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            SetStatus("ゲームの更新を検知しました。戦闘タイムライン用データを更新しています。次の戦闘から復旧する見込みです。");
            Serilog.Log.Warning("戦闘タイムライン同期を停止: {Reason}", reason);
            AppendFleetCommunication("[戦闘] ゲームの更新を検知しました。戦闘タイムライン用データを更新しています。次の戦闘から復旧する見込みです。");
            _ = TryAutoRefreshMasterForDegradedBattleTimelineAsync(reason);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Throttles refreshes to one attempt per five minutes. The timestamp is set before the await,
    /// so another trigger inside the window returns early even when the refresh later fails. The
    /// refresh uses CancellationToken.None, so battle cancellation does not stop it.
    /// </summary>
    private async Task TryAutoRefreshMasterForDegradedBattleTimelineAsync(string reason)
    {
        var now = DateTimeOffset.Now;
        if (now - lastBattleTimelineDegradedAutoRefreshAt < TimeSpan.FromMinutes(5))
        {
            return;
        }

        lastBattleTimelineDegradedAutoRefreshAt = now;

        try
        {
            Serilog.Log.Information("戦闘タイムライン同期停止に伴いマスタ自動再取得を開始: {Reason}", reason);
            // The progress object has no handler attached, so progress reports are not shown.
            await RefreshMasterDataFromSettingsAsync(new Progress<MasterDataRefreshProgress>(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "戦闘タイムライン同期停止に伴うマスタ自動再取得に失敗");
        }
    }

    /// <summary>
    /// Items tagged with timing subtask "enemy-enter" (ordinal match) are always hidden. Every
    /// other item is left to the formatter's suppression rule.
    /// </summary>
    private static bool ShouldDisplayBattleTimelineItem(BattleEvent battleEvent)
    {
        if (battleEvent.Tags.TryGetValue("timingSubtask", out var subtask)
            && string.Equals(subtask, "enemy-enter", StringComparison.Ordinal))
        {
            return false;
        }

        return !BattleTimelineLineFormatter.IsRequestedDisplaySuppressed(battleEvent);
    }

    /// <summary>
    /// Reads the active identity under the gate, then compares outside it. Checks run in order:
    /// session closed, session id, battle id, then segment id, where both the item's and the
    /// segment's id must match. Each rejection writes a flow-log entry whose reason depends on the
    /// guard name, either "fleet-state-update" or "ui-append".
    /// </summary>
    private bool IsActiveTimelineItem(ActiveTimelineIdentity guard, BattleSegment segment, BattleTimelineItem item, string guardName)
    {
        ActiveTimelineIdentity active;
        lock (timelineReleaseSessionGate)
        {
            active = activeTimelineIdentity;
        }

        if (active.IsEmpty)
        {
            WriteStaleTimelineGuard(guardName, guardName == "fleet-state-update" ? "stale-fleet-state-session-closed" : "stale-ui-append-session-closed", guard, active, item);
            return false;
        }

        // When the session id differs, StaleTimelineReason picks the most specific reason for the
        // log.
        if (!string.Equals(active.SessionId, guard.SessionId, StringComparison.Ordinal))
        {
            WriteStaleTimelineGuard(guardName, StaleTimelineReason(guardName, active, item), guard, active, item);
            return false;
        }

        if (!string.Equals(item.BattleId, active.BattleId, StringComparison.Ordinal))
        {
            WriteStaleTimelineGuard(guardName, guardName == "fleet-state-update" ? "stale-fleet-state-battle-mismatch" : "stale-ui-append-battle-mismatch", guard, active, item);
            return false;
        }

        if (!string.Equals(item.SegmentId, active.SegmentId, StringComparison.Ordinal)
            || !string.Equals(segment.SegmentId, active.SegmentId, StringComparison.Ordinal))
        {
            WriteStaleTimelineGuard(guardName, guardName == "fleet-state-update" ? "stale-fleet-state-segment-mismatch" : "stale-ui-append-segment-mismatch", guard, active, item);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reports the first difference found: battle id, then segment id, otherwise session. Example:
    /// a new session for the same battle and segment logs "stale-ui-append-session-mismatch".
    /// </summary>
    private static string StaleTimelineReason(string guardName, ActiveTimelineIdentity active, BattleTimelineItem item)
    {
        if (!string.Equals(item.BattleId, active.BattleId, StringComparison.Ordinal))
        {
            return guardName == "fleet-state-update" ? "stale-fleet-state-battle-mismatch" : "stale-ui-append-battle-mismatch";
        }
        if (!string.Equals(item.SegmentId, active.SegmentId, StringComparison.Ordinal))
        {
            return guardName == "fleet-state-update" ? "stale-fleet-state-segment-mismatch" : "stale-ui-append-segment-mismatch";
        }
        return guardName == "fleet-state-update" ? "stale-fleet-state-session-mismatch" : "stale-ui-append-session-mismatch";
    }

    /// <summary>
    /// An empty active identity writes null for its battle, segment and session fields, so the log
    /// does not show placeholder ids.
    /// </summary>
    private void WriteStaleTimelineGuard(
        string guardName,
        string reason,
        ActiveTimelineIdentity guard,
        ActiveTimelineIdentity active,
        BattleTimelineItem item)
    {
        battleTimelineFlowLogWriter?.WriteStaleGuardRejection(
            guardName,
            reason,
            item.BattleId,
            item.SegmentId,
            active.IsEmpty ? null : active.BattleId,
            active.IsEmpty ? null : active.SegmentId,
            guard.SessionId,
            active.IsEmpty ? null : active.SessionId,
            item);
    }

    /// <summary>
    /// Writes a released event's hit points to the friendly fleet tab. Only a friendly target with
    /// an HpAfter value and a positive fleet id is applied. Every bounds failure returns silently.
    /// </summary>
    private void ApplyReleasedBattleEventFleetState(
        BattleSegment segment,
        BattleTimelineItem item,
        ActiveTimelineIdentity? liveGuard)
    {
        if (liveGuard is { } guard && !IsActiveTimelineItem(guard, segment, item, "fleet-state-update"))
        {
            return;
        }

        var evt = item.Event;
        var targetRuntimeFleetId = segment.FleetId;
        var target = evt.Target;
        if (target is not { Side: CombatantSide.Friendly } || evt.HpAfter is not int hpAfter || targetRuntimeFleetId <= 0)
        {
            return;
        }

        // An escort target maps to the next fleet tab, capped at 4. Example: fleet 1 escort uses
        // tab 2, and fleet 4 escort stays on tab 4.
        var targetFleetIndex = target.FleetRole == CombatantFleetRole.Escort
            ? Math.Min(targetRuntimeFleetId + 1, 4)
            : targetRuntimeFleetId;
        // Tab indexes and slots are 1-based, which is why index and slot 0 are rejected and
        // lookups subtract 1.
        if (targetFleetIndex is < 1 || targetFleetIndex > FleetTabItems.Count || target.Slot < 1)
        {
            return;
        }

        var ships = FleetTabItems[targetFleetIndex - 1].Ships;
        if (target.Slot > ships.Count)
        {
            return;
        }

        var ship = ships[target.Slot - 1];
        // Slots without a roster id or a known maximum HP are skipped.
        if (ship.RosterId <= 0 || ship.MaxHp <= 0)
        {
            return;
        }

        // HP is clamped to the ship's range. With MaxHp 40, an hpAfter of -5 becomes 0 and 50
        // becomes 40. The warning, banner and status icon are then rebuilt from the clamped value.
        var currentHp = Math.Clamp(hpAfter, 0, ship.MaxHp);
        ship.CurrentHp = currentHp;
        ship.Warning = BuildBattleDamageWarning(currentHp, ship.MaxHp, ship.Warning);
        ApplyReleasedBattleBannerPath(targetFleetIndex, target.Slot, ship, currentHp);
        ApplyReleasedBattleStatusIcon(targetFleetIndex, target.Slot, ship, currentHp);
    }
}
