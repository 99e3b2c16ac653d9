/*
 * Keeps a QuestProgressTracker in step with storage, the quest master, harbor snapshots and
 * incoming progress events. InitializeAsync loads the master and saved state first. Later
 * snapshots set the active quests, and events advance counters. Each path first resets expired
 * counters and saves when anything changed. Events that arrive before a master and active quests
 * exist are buffered, then replayed once a snapshot supplies active quests. Saves pass one at a
 * time through a semaphore, and snapshot-triggered saves run without being awaited.
 */
using System.IO;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

internal sealed class QuestProgressCoordinator
{
    /// <summary>
    /// When the 4097th distinct key arrives, the set is cleared and holds only that key, so
    /// duplicates seen before the clear can pass again.
    /// </summary>
    private const int MaxQuestProgressObservedEventKeys = 4096;
    /// <summary>
    /// Upper bound on buffered events; once reached, later events in the same call are dropped
    /// rather than replacing older ones.
    /// </summary>
    private const int MaxPendingQuestProgressEvents = 500;

    private readonly QuestProgressTracker tracker = new();
    /// <summary>
    /// Keys already handed to the tracker, shared by live application and replay so an event is
    /// counted once across both paths.
    /// </summary>
    private readonly HashSet<string> observedEventKeys = [];
    private readonly List<QuestProgressEvent> pendingEvents = [];
    /// <summary>
    /// Tracks the keys held in pendingEvents so one event is not buffered twice; it is always
    /// cleared together with pendingEvents.
    /// </summary>
    private readonly HashSet<string> pendingEventKeys = [];
    /// <summary>
    /// Allows one save at a time, so an unawaited snapshot save and an awaited event save never
    /// write concurrently.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    private readonly Func<bool> hasStorage;
    private readonly Func<Task<QuestMasterDocument?>> loadMasterAsync;
    private readonly Func<Task<QuestProgressTrackerState?>> loadStateAsync;
    private readonly Func<QuestProgressTrackerState, Task> saveStateAsync;
    private readonly Action<string> addNotification;
    private readonly Action<IReadOnlyList<QuestCounterResetRecord>, string> logCounterResets;
    private readonly Action<IReadOnlyList<QuestCompletionSignal>> notifyCompletions;
    private readonly Action<string> debugLog;
    private readonly Func<DateTimeOffset> nowProvider;
    private bool masterInitializationStarted;

    /// <summary>
    /// storage() is re-read on every call, so storage that appears or disappears later is honoured;
    /// with no storage, loading state yields null and saving does nothing.
    /// </summary>
    public QuestProgressCoordinator(
        Func<SqliteStorage?> storage,
        MasterDataCacheService masterDataCacheService,
        Action<string> addNotification,
        Action<IReadOnlyList<QuestCounterResetRecord>, string> logCounterResets,
        Action<IReadOnlyList<QuestCompletionSignal>> notifyCompletions,
        Action<string> debugLog)
        : this(
            () => storage() is not null,
            () => masterDataCacheService.LoadQuestMasterAsync(default),
            async () => storage() is { } currentStorage
                ? await currentStorage.GetQuestProgressStateAsync()
                : null,
            async state =>
            {
                if (storage() is { } currentStorage)
                    await currentStorage.SaveQuestProgressStateAsync(state);
            },
            addNotification,
            logCounterResets,
            notifyCompletions,
            debugLog,
            null)
    {
    }

    /// <summary>
    /// A null nowProvider falls back to the local clock, which decides when counters expire.
    /// </summary>
    internal QuestProgressCoordinator(
        Func<bool> hasStorage,
        Func<Task<QuestMasterDocument?>> loadMasterAsync,
        Func<Task<QuestProgressTrackerState?>> loadStateAsync,
        Func<QuestProgressTrackerState, Task> saveStateAsync,
        Action<string> addNotification,
        Action<IReadOnlyList<QuestCounterResetRecord>, string> logCounterResets,
        Action<IReadOnlyList<QuestCompletionSignal>> notifyCompletions,
        Action<string> debugLog,
        Func<DateTimeOffset>? nowProvider)
    {
        this.hasStorage = hasStorage;
        this.loadMasterAsync = loadMasterAsync;
        this.loadStateAsync = loadStateAsync;
        this.saveStateAsync = saveStateAsync;
        this.addNotification = addNotification;
        this.logCounterResets = logCounterResets;
        this.notifyCompletions = notifyCompletions;
        this.debugLog = debugLog;
        this.nowProvider = nowProvider ?? (() => DateTimeOffset.Now);
    }

    internal QuestProgressTracker Tracker => tracker;

    /// <summary>
    /// A one-shot guard: the first call returns true and every later call returns false; it loads
    /// nothing itself.
    /// </summary>
    public bool TryStartMasterInitialization()
    {
        if (masterInitializationStarted)
            return false;

        masterInitializationStarted = true;
        return true;
    }

    /// <summary>
    /// The order matters: the master is set before Restore, expired counters are reset before
    /// active quests are applied, and replay runs last because it needs active quests. Missing
    /// storage, a missing master or any failure gives an empty update.
    /// </summary>
    public async Task<QuestProgressSnapshotUpdate> InitializeAsync(HarborSnapshot? latestHarborSnapshot)
    {
        if (!hasStorage())
            return new QuestProgressSnapshotUpdate(null, false, false);

        try
        {
            var master = await loadMasterAsync();
            if (master is null)
            {
                addNotification("[任務] 任務マスタ未読込: ローカル進捗推定は待機");
                return new QuestProgressSnapshotUpdate(null, false, false);
            }

            // The state may be null when nothing has been saved yet; it is passed to Restore as
            // is.
            var state = await loadStateAsync();
            tracker.SetMaster(master);
            tracker.Restore(state);
            var resetChanged = ResetExpiredCounters("起動時");
            if (latestHarborSnapshot is not null)
                tracker.SetActiveQuests(latestHarborSnapshot.Quests);
            var replayChanged = TryReplayPendingEvents();
            if (resetChanged || replayChanged)
                await SaveAsync();
            // The snapshot is enriched only when a replay changed progress; otherwise the caller's
            // snapshot comes back unchanged and the update flag stays false.
            var snapshot = replayChanged && latestHarborSnapshot is not null
                ? EnrichSnapshot(latestHarborSnapshot)
                : latestHarborSnapshot;
            addNotification($"[任務] 進捗評価マスタ読込: {master.Quests.Count} 件 / {master.DataVersion} (生成 {master.GeneratedAt})");
            return new QuestProgressSnapshotUpdate(snapshot, replayChanged && snapshot is not null, false);
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            Log.Warning(ex, "任務進捗マスタの初期化に失敗");
            addNotification("[任務] 任務マスタ読込失敗: ローカル進捗推定は待機");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "任務進捗マスタの初期化で想定外のエラー");
        }

        return new QuestProgressSnapshotUpdate(null, false, false);
    }

    /// <summary>
    /// Without a master the snapshot is returned untouched. The save is queued rather than awaited,
    /// so the result does not wait on storage.
    /// </summary>
    public Task<HarborSnapshot> ApplySnapshotAsync(HarborSnapshot snapshot, bool questsFresh)
    {
        if (!tracker.HasMaster)
            return Task.FromResult(snapshot);

        var resetChanged = ResetExpiredCounters("稼働中");
        var changed = tracker.SetActiveQuests(snapshot.Quests, questsFresh);
        var replayChanged = TryReplayPendingEvents();
        if (resetChanged || changed || replayChanged)
            QueueSave("snapshot");

        return Task.FromResult(EnrichSnapshot(snapshot));
    }

    /// <summary>
    /// Events wait in the buffer until both a master and active quests exist. The third update flag
    /// is true only when state changed and was saved.
    /// </summary>
    public async Task<QuestProgressSnapshotUpdate> ApplyEventsAsync(
        IEnumerable<QuestProgressEvent> events,
        HarborSnapshot? latestHarborSnapshot)
    {
        if (!tracker.HasMaster || !tracker.HasActiveQuests)
        {
            BufferPendingEvents(events);
            return new QuestProgressSnapshotUpdate(null, false, false);
        }

        var resetChanged = ResetExpiredCounters("イベント適用前");
        // ToArray runs the side-effecting filter exactly once, dropping events seen in earlier
        // calls and repeats within this batch.
        var freshEvents = events
            .Where(RegisterFreshEvent)
            .ToArray();
        // Every event here was already seen, yet a counter reset on its own still has to be saved
        // and reported.
        if (freshEvents.Length == 0)
        {
            if (!resetChanged)
                return new QuestProgressSnapshotUpdate(null, false, false);

            await SaveAsync();
            var resetOnlySnapshot = latestHarborSnapshot is null ? null : EnrichSnapshot(latestHarborSnapshot);
            return new QuestProgressSnapshotUpdate(resetOnlySnapshot, resetOnlySnapshot is not null, true);
        }

        var result = tracker.ApplyAndCollectCompletions(freshEvents);
        if (!resetChanged && !result.Changed)
            return new QuestProgressSnapshotUpdate(null, false, false);

        await SaveAsync();
        // Completion signals go out only after the save has finished.
        if (result.Changed)
            notifyCompletions(result.NewlyCompleted);
        var snapshot = latestHarborSnapshot is null ? null : EnrichSnapshot(latestHarborSnapshot);
        return new QuestProgressSnapshotUpdate(snapshot, snapshot is not null, true);
    }

    public async Task<QuestProgressSnapshotUpdate> RefreshPeriodAsync(HarborSnapshot? latestHarborSnapshot)
    {
        // The && short-circuits, so no reset is attempted without a master, and nothing is saved
        // unless a counter actually reset.
        if (!tracker.HasMaster || !ResetExpiredCounters("定期確認"))
            return new QuestProgressSnapshotUpdate(null, false, false);

        await SaveAsync();
        var snapshot = latestHarborSnapshot is null ? null : EnrichSnapshot(latestHarborSnapshot);
        return new QuestProgressSnapshotUpdate(snapshot, snapshot is not null, true);
    }

    /// <summary>
    /// A refresh is ignored until the first master has loaded. After that it replaces the master,
    /// re-applies the latest quests and always saves.
    /// </summary>
    public async Task<QuestProgressSnapshotUpdate> ApplyMasterRefreshAsync(
        QuestMasterDocument document,
        HarborSnapshot? latestHarborSnapshot)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (!tracker.HasMaster)
            return new QuestProgressSnapshotUpdate(null, false, false);

        tracker.SetMaster(document);
        if (latestHarborSnapshot is not null)
            tracker.SetActiveQuests(latestHarborSnapshot.Quests);
        await SaveAsync();
        var snapshot = latestHarborSnapshot is null ? null : EnrichSnapshot(latestHarborSnapshot);
        return new QuestProgressSnapshotUpdate(snapshot, snapshot is not null, false);
    }

    /// <summary>
    /// Returns a record copy whose Quests carry tracker progress; without a master, the same
    /// instance is returned.
    /// </summary>
    public HarborSnapshot EnrichSnapshot(HarborSnapshot snapshot) =>
        !tracker.HasMaster
            ? snapshot
            : snapshot with { Quests = tracker.ApplyToQuestSnapshots(snapshot.Quests) };

    public async Task SaveAsync()
    {
        // Nothing is written before a master is loaded, so an empty tracker never overwrites saved
        // progress.
        if (!hasStorage() || !tracker.HasMaster)
            return;

        await saveGate.WaitAsync();
        try
        {
            // The state is exported inside the gate, so each write reflects the state at the
            // moment its turn comes.
            await saveStateAsync(tracker.ExportState());
        }
        finally
        {
            saveGate.Release();
        }
    }

    private void QueueSave(string reason)
    {
        // The task is discarded on purpose; SaveSafelyAsync catches every exception, so failures
        // are logged rather than lost.
        _ = SaveSafelyAsync(reason);
    }

    private bool ResetExpiredCounters(string trigger)
    {
        // The resets are logged under the given trigger label even when nothing changed.
        var changed = tracker.ResetExpiredCounters(nowProvider(), out var resetRecords);
        logCounterResets(resetRecords, trigger);
        return changed;
    }

    private async Task SaveSafelyAsync(string reason)
    {
        try
        {
            await SaveAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "任務進捗状態の保存に失敗: {Reason}", reason);
            debugLog($"quest-progress save-failed reason={reason} type={ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Returns true only the first time a StableKey is seen and records it as a side effect.
    /// </summary>
    private bool RegisterFreshEvent(QuestProgressEvent progressEvent)
    {
        if (!observedEventKeys.Add(progressEvent.StableKey))
            return false;

        if (observedEventKeys.Count > MaxQuestProgressObservedEventKeys)
        {
            observedEventKeys.Clear();
            observedEventKeys.Add(progressEvent.StableKey);
        }

        return true;
    }

    private void BufferPendingEvents(IEnumerable<QuestProgressEvent> events)
    {
        foreach (var progressEvent in events)
        {
            // Events with a blank DedupeKey are never buffered. The duplicate check itself uses
            // StableKey.
            if (string.IsNullOrWhiteSpace(progressEvent.DedupeKey) || !pendingEventKeys.Add(progressEvent.StableKey))
                continue;

            // The key added just above is removed again, so the set keeps matching the list before
            // the loop stops.
            if (pendingEvents.Count >= MaxPendingQuestProgressEvents)
            {
                pendingEventKeys.Remove(progressEvent.StableKey);
                debugLog("quest-progress pending-buffer-full dropped further events");
                break;
            }

            pendingEvents.Add(progressEvent);
        }
    }

    private bool TryReplayPendingEvents()
    {
        if (pendingEvents.Count == 0 || !tracker.HasActiveQuests)
            return false;

        var events = pendingEvents
            .Where(RegisterFreshEvent)
            .ToArray();
        // The buffer is emptied even when every event was a duplicate or Apply reports no change;
        // nothing is buffered again.
        pendingEvents.Clear();
        pendingEventKeys.Clear();
        return events.Length > 0 && tracker.Apply(events);
    }
}
