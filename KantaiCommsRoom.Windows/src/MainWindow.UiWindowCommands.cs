/*
 * Holds window lifecycle and timeline helpers. The sortie input log window is kept as a single
 * instance that clears itself on close, and Dispose tears down services, timers, writers and event
 * subscriptions once, when the window closes. The timeline helpers append runtime headlines, check
 * whether a battle item still belongs to the current segment and timeline, refresh a segment's
 * newest row, and look up events by log id and sequence. RecordACombinedLocalDamage turns one
 * local damage event into an observation update through BattleSessionUIProjector and stores the
 * projected buffers, ledger and gimmick state.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using KantaiCommsRoom.Core.Battle;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Core.Battle.PhysicalEstimation;
using KantaiCommsRoom.Core.Battle.SessionObservation;
using KantaiCommsRoom.Core.Battle.Records;
using KantaiCommsRoom.Core.Battle.Shelling;
using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Communications;
using KantaiCommsRoom.Core.Community;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.MetadataCoverage;
using KantaiCommsRoom.Core.ModernizationLimitBreak;
using KantaiCommsRoom.Core.Narration.Character;
using KantaiCommsRoom.Core.Narration.Conversation;
using KantaiCommsRoom.Core.Narration.Logging;
using KantaiCommsRoom.Core.Narration.Prompts;
using KantaiCommsRoom.Core.Narration.Runtime;
using KantaiCommsRoom.Core.Quests;
using KantaiCommsRoom.Windows.Services;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Models;
using System.Text.Json;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Core;
using Velopack;
using Velopack.Sources;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using NavigationView = Wpf.Ui.Controls.NavigationView;
using UseCaseStatus = KantaiCommsRoom.Core.Narration.UseCaseStatus;
using UserControl = System.Windows.Controls.UserControl;
using KantaiCommsRoom.Windows.ViewModels;
using KantaiCommsRoom.Core.NarrationLab.Services;
using KantaiCommsRoom.Core.Narration.Audio;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction.Llm;
using KantaiCommsRoom.Core.Narration.Conversation.Extraction.Heuristic;
using KantaiCommsRoom.Core.Narration.Conversation.Tasks;
using KantaiCommsRoom.Core.Narration.Conversation.Tasks.BattleVoice;
using KantaiCommsRoom.Core.Narration.Conversation.Recording;
using KantaiCommsRoom.Core.Narration.Conversation.Playback;
using KantaiCommsRoom.Core.Narration.Conversation.Telemetry;
using KantaiCommsRoom.Core.Narration.Prompts.BattleVoice;
using KantaiCommsRoom.Core.Narration.Showcase;
using KantaiCommsRoom.Core.Narration.Showcase.Screenshots;
using KantaiCommsRoom.Windows.Narration.Audio;
using KantaiCommsRoom.Windows.Narration.Conversation;
using KantaiCommsRoom.Windows.Narration.LLM;
using KantaiCommsRoom.Core.Narration.LLM;
using ChatMessage = KantaiCommsRoom.Core.Narration.Conversation.Prompts.ChatMessage;
using ILLMBackend = KantaiCommsRoom.Core.Narration.LLM.ILLMBackend;
using KantaiCommsRoom.Core.QuestTracking;
using SpeechProfile = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechProfile;
using SpeechAudioEntry = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechAudioEntry;
using SpeechEvent = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechEvent;
using SpeechEventType = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientSpeechEventType;
using TargetingToastContext = KantaiCommsRoom.Core.Narration.RuntimeNarration.ClientTargetingToastContext;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// An open window is only activated; creating a new one needs storage.
    /// </summary>
    private void ShowSortieInputLogWindow()
    {
        if (sortieInputLogWindow is not null)
        {
            sortieInputLogWindow.Activate();
            return;
        }

        if (storage is null)
            return;

        var window = new SortieInputLogWindow(storage);
        // Clearing the field on close lets the next call create a fresh window instead of
        // activating a closed one.
        window.Closed += (_, _) => sortieInputLogWindow = null;
        sortieInputLogWindow = window;
        window.Show();
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Closing the window disposes it; Dispose is public and guarded by isDisposed, so a second
    /// call returns at once.
    /// </summary>
    private void Window_OnClosed(object? sender, EventArgs e) => Dispose();

    public void Dispose()
    {
        if (isDisposed) return;
        isDisposed = true;
        // The debug log gets a final app-window-closed entry before its writer is disposed.
        DisposeBattleSpurWatcher();
        if (debugLogWriter is not null)
        {
            debugLogWriter.Write("app-window-closed");
            debugLogWriter.Dispose();
        }
        // Called with a default token, and the returned value is used directly: its drain start
        // and completion times give ReportPostedAtShutdownMs through
        // SessionInterruptionLogWriter.Delta.
        var driftCheckFinalization = DriftCheckOrchestrator.FinalizeOnCloseAsync(default);
        ReportPostedAtShutdownMs = SessionInterruptionLogWriter.Delta(
            driftCheckFinalization.DrainStartedAt,
            driftCheckFinalization.DrainCompletedAt);
        driftCheckFinalization.ObserveAppFollower();
        // The receiver token is cancelled before it is disposed, so anything observing it sees
        // cancellation first.
        autoReceiverCts?.Cancel();
        autoReceiverCts?.Dispose();
        trayService?.Dispose();
        singleInstanceService?.Dispose();
        // Each conversation owner is disposed and the list cleared, so the same owners are not
        // disposed twice.
        foreach (var d in activeNarrationConversationOwners)
            d.Dispose();
        activeNarrationConversationOwners.Clear();
        sandboxOrchestrator?.Dispose();
        // The poll timer is stopped and both audio refresh fields are nulled, so nothing refers to
        // them after disposal.
        audioOutputDeviceRefreshPollTimer?.Stop();
        audioOutputDeviceRefreshPollTimer = null;
        audioOutputDeviceRefreshWorker?.Dispose();
        audioOutputDeviceRefreshWorker = null;
        // Dispose is synchronous, so the asynchronous asset-store disposal is waited on here and
        // blocks the calling thread until it completes.
        characterAssetStore?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        battleTimelineFlowLogWriter?.Dispose();
        battleTimelineFlowLogWriter = null;
        prefetchRunner?.Dispose();
        pradayConversationSpeaker?.Dispose();
        pradayConversationSpeaker = null;
        // Handlers are detached from the view model, the pipeline and the appearance backend so
        // they no longer call into this window.
        viewModel.PropertyChanged -= OnMainWindowViewModelPropertyChanged;
        pipeline.SetSpeechIntentDispatcher(null);
        appearanceBackend.ThemeChanged -= OnAppThemeChangedFromService;
        // Finished stop tasks are dropped, leaving only tasks still running.
        controlledStopTasks = controlledStopTasks
            .Where(task => !task.IsCompleted)
            .ToArray();
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Makes sure the receiver is running before anything else, even when the headline is then
    /// ignored.
    /// </summary>
    private void AppendReceivedTimelineLine(string category, string summary)
    {
        EnsureReceiverRunning();
        var headline = BuildRuntimeHeadline(category, DateTimeOffset.Now);
        if (ShouldIgnoreRuntimeHeadline(headline))
            return;

        var combatantBadgeLabel = GetNarrationCombatantBadgeLabel(category);
        var item = LogEntryViewModel.Create(DateTimeOffset.Now, category, headline)
            .WithCombatantBadge(combatantBadgeLabel);
        AppendTimelineEntry(item);
    }

    /// <summary>
    /// Identifies a timeline item by its segment LogId and event Seq for liveness checks.
    /// </summary>
    private readonly record struct ActiveTimelineIdentity(string LogId, int Seq)
    {
        public static ActiveTimelineIdentity From(BattleSegment segment, BattleTimelineItem item)
            => new(segment.LogId, item.Event.Seq);
    }

    /// <summary>
    /// True only when segment is the very current segment object with the same kind and fleet, its
    /// LogId is set and equals the expected one, the Seq matches and the current timeline contains
    /// the item. Every false result is recorded under path.
    /// </summary>
    private bool IsActiveTimelineItem(
        ActiveTimelineIdentity? expected,
        BattleSegment segment,
        BattleTimelineItem item,
        string path)
    {
        // Without an expected identity, one is built from the segment and item themselves, so the
        // LogId and Seq tests compare the item with itself and only the current-segment and
        // timeline checks can fail.
        var actual = expected ?? ActiveTimelineIdentity.From(segment, item);
        var live = currentSegment is not null
                   && currentBattleTimeline is not null
                   && ReferenceEquals(currentSegment, segment)
                   && currentSegment.Kind == segment.Kind
                   && currentSegment.FleetId == segment.FleetId
                   && currentSegment.LogId is not null
                   && string.Equals(actual.LogId, currentSegment.LogId, StringComparison.Ordinal)
                   && actual.Seq == item.Event.Seq
                   && currentBattleTimeline.Contains(item);
        if (!live)
            battleFlowLedgerWriter?.RecordInactiveTimelineItem(path, segment, item);
        return live;
    }

    private void UpdateActiveTimelineRows(BattleSegment segment, BattleTimelineItem item)
    {
        // Walks back from the newest row and replaces only the most recent row of this segment
        // with its display-preview copy; older rows and other segments' rows stay as they are.
        for (var i = TimelineItems.Count - 1; i >= 0; i--)
        {
            if (!ReferenceEquals(TimelineItems[i].BattleSegment, segment))
                continue;
            TimelineItems[i] = TimelineItems[i].WithDisplayPreview(item);
            break;
        }
    }

    /// <summary>
    /// Returns the first event with this Seq from the segments with this LogId, in segment order;
    /// null when there is no projection or no match.
    /// </summary>
    private BattleEvent? FindBattleEvent(string logId, int seq)
    {
        foreach (var segment in battleProjection?.Segments ?? [])
        {
            if (!string.Equals(segment.LogId, logId, StringComparison.Ordinal))
                continue;

            foreach (var battleEvent in segment.Events)
            {
                if (battleEvent.Seq == seq)
                    return battleEvent;
            }
        }

        return null;
    }

    internal bool TryGetBattleEvent(string logId, int seq, out BattleEvent battleEvent)
    {
        // The out value is null when false is returned, despite its non-nullable type.
        battleEvent = FindBattleEvent(logId, seq)!;
        return battleEvent is not null;
    }

    /// <summary>
    /// item.Target is dereferenced directly, so the event must carry a target.
    /// </summary>
    private void RecordACombinedLocalDamage(BattleSegment segment, BattleEvent item)
    {
        // Both flags are recomputed from this segment's stages on each call and stay in fields
        // afterwards.
        localBattleCombinedHasDecloak = segment.Stages.Any(LocalBattleInterpolationRecord.IsCombatFleetDecloak);
        localBattleCombinedHasOpeningTorpedo = segment.Stages.Any(LocalBattleInterpolationRecord.IsOpeningTorpedo);

        // An entityKind tag wins; otherwise the target side gives friendlyShip or enemyShip, and
        // any other side gives an empty kind.
        var targetKind = item.Tags.TryGetValue("entityKind", out var explicitTargetKind)
            ? explicitTargetKind
            : item.Target.Side switch
            {
                CombatantSide.AllyMain or CombatantSide.AllyEscort => "friendlyShip",
                CombatantSide.EnemyMain or CombatantSide.EnemyEscort => "enemyShip",
                _ => "",
            };
        var targetDisplayName = item.Target.Name ?? item.Target.Id;
        // Without a targetPosition tag, a segment with a combat-fleet decloak stage gives
        // Individual and any other segment gives Combined.
        var targetPosition = item.Tags.TryGetValue("targetPosition", out var position)
            ? position
            : localBattleCombinedHasDecloak
                ? "Individual"
                : "Combined";
        // One interpolation record is built only when appliedDamage parses, sortieBattleId is not
        // blank and the position is not Combined; otherwise null is passed. For example
        // appliedDamage 12 on an Individual target gives one record carrying 12.
        IReadOnlyList<LocalBattleInterpolationRecord>? appliedRecords = item.Tags.TryGetValue("appliedDamage", out var appliedText)
            && int.TryParse(appliedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var appliedDamage)
            && item.Tags.TryGetValue("sortieBattleId", out var sortieBattleId)
            && !string.IsNullOrWhiteSpace(sortieBattleId)
            && !string.Equals(targetPosition, "Combined", StringComparison.OrdinalIgnoreCase)
            ? [new LocalBattleInterpolationRecord(
                sortieBattleId,
                item.Tags.TryGetValue("actorPartType", out var typed) ? typed : item.Kind.ToString(),
                item.ActorKey ?? item.ActorId?.ToString() ?? "?",
                item.ActorShipId ?? item.Tags.GetValueOrDefault("typedShipId"),
                item.ActorShipId is { Length: > 0 }
                    ? item.Target.Side switch
                    {
                        CombatantSide.AllyMain or CombatantSide.AllyEscort => "enemyShip",
                        CombatantSide.EnemyMain or CombatantSide.EnemyEscort => "friendlyShip",
                        _ => null,
                    }
                    : null,
                item.ActorShipId is { Length: > 0 } ? item.ActorKey ?? item.ActorJapaneseName ?? item.ActorEnglishName : item.ActorKey ?? item.ActorJapaneseName ?? item.ActorEnglishName,
                0,
                "",
                targetKind,
                targetDisplayName,
                appliedDamage,
                targetPosition,
                false)]
            : null;
        // The current observation, this event, the record, the merged initial events, the gimmick
        // state and both enemy buffers go in together, and each output replaces its field below.
        var projected = BattleSessionUIProjector.Project(
            new BattleSessionObservationSum(
            battleSessionObservation,
            [item],
            appliedRecords,
            MergeInitialEvents(localBattleInitialEvents),
            enemyCombinedFleetGimmickState,
            BattleEnemyPresentationShips: localEnemyFleetBuffer,
            BattleEnemyCombinedPresentationShips: localEnemyCombinedFleetBuffer));
        battleSessionObservation = projected.Observation;
        // The projected ships are copied into new lists, which the next call passes back in as its
        // buffers.
        localEnemyFleetBuffer = projected.EnemyMainPresentationShips.ToList();
        localEnemyCombinedFleetBuffer = projected.EnemyCombinedPresentationShips.ToList();
        MergeLocalBattleProjection(projected.BattleEventLedger);
        enemyCombinedFleetGimmickState = projected.EnemyCombinedGimmickState;
    }
}
