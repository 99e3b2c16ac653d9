using KantaiCommsRoom.Core.Browser;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Core.Security.Sanitizer;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>Quest periods (daily, weekly, ...) are checked once a minute on the clock tick.</summary>
    private const int QuestProgressPeriodCheckIntervalSeconds = 60;

    /// <summary>
    /// The null-conditional makes this a no-op while the quest list is not present.
    /// </summary>
    private void UpdateQuestRows(HarborSnapshot snapshot)
    {
        questList?.Update(snapshot);
    }

    private HarborSnapshot EnrichQuestSnapshot(HarborSnapshot snapshot) =>
        questProgressCoordinator.EnrichSnapshot(snapshot);

    private void ApplyQuestProgressSnapshotUpdate(QuestProgressSnapshotUpdate update)
    {
        // Updates without a new snapshot leave latestHarborSnapshot and the dashboard as they are.
        if (!update.SnapshotUpdated || update.Snapshot is null)
        {
            return;
        }

        // The field is set before the dashboard update is scheduled, so anything reading
        // latestHarborSnapshot afterwards sees the new snapshot.
        latestHarborSnapshot = update.Snapshot;
        ScheduleHarborDashboardUpdate(update.Snapshot);
    }

    private async Task ApplyQuestProgressEventsCoreAsync(IReadOnlyList<QuestProgressEvent> events)
    {
        // An empty list returns before the coordinator is called, so nothing is applied and no
        // dashboard update is scheduled.
        if (events.Count == 0)
        {
            return;
        }

        ApplyQuestProgressSnapshotUpdate(
            await questProgressCoordinator.ApplyEventsAsync(events, latestHarborSnapshot).ConfigureAwait(true));
    }

    /// <summary>
    /// Applies the quest events held back until the battle they reveal has been shown. Callers
    /// run on pool threads too, so the work is done on the dispatcher.
    /// </summary>
    private async Task FlushQuestProgressBattleSpoilerEventsAsync(string reason)
    {
        if (isClosing || Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // The gate is flushed and the events applied on the dispatcher. Unwrap makes the returned
        // task wait for the async body, not just its dispatch.
        await Dispatcher.InvokeAsync(async () =>
        {
            var events = questProgressSpoilerGate.Flush();
            if (events.Count == 0)
            {
                return;
            }

            Log.Information("[任務] 保留中の戦闘進捗を反映: {Count} 件 ({Reason})", events.Count, reason);
            await ApplyQuestProgressEventsCoreAsync(events);
        }).Task.Unwrap();
    }

    private void QueueQuestProgressBattleSpoilerFlush(string reason)
    {
        _ = FlushQuestProgressBattleSpoilerEventsAsync(reason);
    }

    private void QueueQuestProgressPeriodRefresh()
    {
        // Runs once per clock tick. The counter counts calls, and the 60th call resets it to 0 and
        // starts a refresh.
        if (++questProgressPeriodCheckElapsedSeconds < QuestProgressPeriodCheckIntervalSeconds)
        {
            return;
        }

        questProgressPeriodCheckElapsedSeconds = 0;
        // The task is discarded; RefreshQuestProgressPeriodAsync catches and logs its own
        // exceptions.
        _ = RefreshQuestProgressPeriodAsync();
    }

    private async Task RefreshQuestProgressPeriodAsync()
    {
        try
        {
            ApplyQuestProgressSnapshotUpdate(
                await questProgressCoordinator.RefreshPeriodAsync(latestHarborSnapshot).ConfigureAwait(true));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[任務] 周期確認に失敗");
        }
    }

    private string ResolveQuestDisplayName(int questId, string? fallback)
    {
        var quest = latestHarborSnapshot?.Quests.FirstOrDefault(candidate => candidate.QuestId == questId);
        // The snapshot's name wins, then the fallback, then the id. Example: quest 214 with no
        // name and a blank fallback gives "#214".
        if (!string.IsNullOrWhiteSpace(quest?.Name))
        {
            return quest.Name;
        }

        return string.IsNullOrWhiteSpace(fallback) ? $"#{questId}" : fallback;
    }

    /// <summary>
    /// A quest the tracker has just counted to completion: a narration line and a toast each.
    /// </summary>
    private void NotifyQuestCompletions(IReadOnlyList<QuestCompletionSignal> completions)
    {
        foreach (var completion in completions)
        {
            var name = string.IsNullOrWhiteSpace(completion.Code)
                ? completion.Name
                : $"{completion.Code} {completion.Name}";
            AppendNarrationLine(completion.ObservedAt, "任務", $"任務達成: {name}");
            ShowToast("任務達成", name);
        }
    }

    /// <summary>
    /// Logs the one request field kept for quest diagnostics of routes that count toward quests
    /// (scrapping and development).
    /// </summary>
    private void LogQuestRequestDiagnostic(ResponseClassification classification, SanitizedGameRequest? request)
    {
        // Nothing is logged unless the route has a registered field and the request actually
        // carries that field.
        if (request is null
            || !QuestRequestDiagnosticFields.TryGetValue(classification.RouteName, out var field)
            || !request.Fields.TryGetValue(field, out var value))
        {
            return;
        }

        debugLogWriter?.Write($"quest-request {classification.RouteName} {field}={value}");
    }
}
