/*
 * Counts quest events per quest and counter, and tags every stored value with the key of the
 * period it was counted in. A value whose tag differs from the current period reads as 0.
 * SetMaster has to come before SetActiveQuests, because only quests known to the master can become
 * active. Events are counted only for active quests. Each quest and period pair is announced at
 * most once, through the completed set. Restore and ExportState move both sets in and out.
 * ResetExpiredCounters writes stale counters back to 0 and reports each reset.
 * ApplyToQuestSnapshots fills in the quest list for display.
 */
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.QuestTracking;

/// <summary>
/// Counts quest events locally against the quest master for the quests in progress, resets the
/// counters when their period turns over, and reports each quest once when its counters are full.
/// </summary>
public sealed class QuestProgressTracker
{
    /// <summary>
    /// Keyed by quest and counter id. The stored period key lets a value from an earlier period
    /// read as 0 before ResetExpiredCounters has run.
    /// </summary>
    private readonly Dictionary<(int QuestId, string CounterId), CounterState> counters = new();
    /// <summary>
    /// A quest and period pair is added once; a failed Add is what stops a second completion
    /// signal.
    /// </summary>
    private readonly HashSet<(int QuestId, string PeriodKey)> completed = new();
    private Dictionary<int, QuestMasterRecord> master = new();
    private HashSet<int> activeQuestIds = new();

    public bool HasMaster => master.Count > 0;

    public bool HasActiveQuests => activeQuestIds.Count > 0;

    public void SetMaster(QuestMasterDocument document)
    {
        // When quest ids repeat, the last record with that id wins.
        master = document.Quests.GroupBy(quest => quest.QuestId).ToDictionary(group => group.Key, group => group.Last());
        // Active ids are dropped once the new master no longer knows them, because
        // ApplyAndCollectCompletions indexes the master directly with each active id.
        activeQuestIds = activeQuestIds.Where(master.ContainsKey).ToHashSet();
    }

    /// <summary>
    /// Takes back saved counters; null leaves the tracker empty.
    /// </summary>
    public void Restore(QuestProgressTrackerState? state)
    {
        // Restore replaces the counters and completions rather than merging them. It leaves the
        // master and the active quests as they were.
        counters.Clear();
        completed.Clear();
        if (state is null)
        {
            return;
        }
        foreach (var counter in state.Counters)
        {
            counters[(counter.QuestId, counter.CounterId)] = new CounterState(counter.Value, counter.PeriodKey);
        }
        foreach (var quest in state.CompletedQuests)
        {
            completed.Add((quest.QuestId, quest.PeriodKey));
        }
    }

    /// <summary>
    /// Sorted by quest id and then by ordinal counter id, so the same state always exports in the
    /// same order.
    /// </summary>
    public QuestProgressTrackerState ExportState() =>
        new(
            counters.Select(pair => new QuestCounterState(pair.Key.QuestId, pair.Key.CounterId, pair.Value.Value, pair.Value.PeriodKey))
                .OrderBy(counter => counter.QuestId).ThenBy(counter => counter.CounterId, StringComparer.Ordinal)
                .ToArray(),
            completed.Select(quest => new QuestCompletionState(quest.QuestId, quest.PeriodKey))
                .OrderBy(quest => quest.QuestId)
                .ToArray());

    /// <summary>
    /// The quests in progress (state 2) that the master knows are the ones counted. Returns whether
    /// that set changed. When the list is fresh from the game, a quest it shows as done (state 3)
    /// counts as completed for its period, so it is not announced again.
    /// </summary>
    public bool SetActiveQuests(IReadOnlyList<QuestSnapshot> quests, bool questsFresh = false)
    {
        // Only quests in state 2 that the master knows are kept. Changed is true when that set
        // differs from the previous one.
        var active = quests.Where(quest => quest.State == 2 && master.ContainsKey(quest.QuestId)).Select(quest => quest.QuestId).ToHashSet();
        var changed = !active.SetEquals(activeQuestIds);
        activeQuestIds = active;
        if (questsFresh)
        {
            foreach (var quest in quests.Where(quest => quest.State == 3 && master.ContainsKey(quest.QuestId)))
            {
                var record = master[quest.QuestId];
                // The completion is filed under the period of the current time. A newly added
                // completion also marks the result as changed.
                changed |= completed.Add((quest.QuestId, QuestPeriod.Key(record.Periodicity, DateTimeOffset.UtcNow, record.YearlyResetMonth)));
            }
        }
        return changed;
    }

    /// <summary>
    /// Sets back to 0 every counter whose period has turned over since it last counted.
    /// </summary>
    public bool ResetExpiredCounters(DateTimeOffset now, out IReadOnlyList<QuestCounterResetRecord> resets)
    {
        var records = new List<QuestCounterResetRecord>();
        // The loop walks a copy of the counters, because entries are overwritten during the loop.
        foreach (var ((questId, counterId), state) in counters.ToArray())
        {
            // Counters of quests the master no longer knows are left untouched.
            if (!master.TryGetValue(questId, out var quest))
            {
                continue;
            }
            // A daily counter last written before 05:00 Japan time and checked after it gets a new
            // key here, so it is reset.
            var periodKey = QuestPeriod.Key(quest.Periodicity, now, quest.YearlyResetMonth);
            if (periodKey == state.PeriodKey)
            {
                continue;
            }
            // The definition can be missing when the master has changed. The reset record then has
            // an empty Kind, no map and a Required of 0.
            var definition = quest.Counters.FirstOrDefault(counter => counter.CounterId == counterId);
            counters[(questId, counterId)] = new CounterState(0, periodKey);
            records.Add(new QuestCounterResetRecord(
                questId,
                quest.Code,
                counterId,
                definition?.Kind ?? string.Empty,
                definition?.Maps is { Count: > 0 } maps ? string.Join("/", maps) : null,
                state.Value,
                definition?.Required ?? 0,
                0,
                quest.Periodicity,
                state.PeriodKey,
                periodKey));
        }
        resets = records;
        return records.Count > 0;
    }

    public bool Apply(IEnumerable<QuestProgressEvent> events) => ApplyAndCollectCompletions(events).Changed;

    /// <summary>
    /// Counts the events for the quests in progress; a quest whose counters all become full is
    /// reported once per period.
    /// </summary>
    public QuestProgressApplyResult ApplyAndCollectCompletions(IEnumerable<QuestProgressEvent> events)
    {
        var changed = false;
        var newlyCompleted = new List<QuestCompletionSignal>();
        foreach (var progressEvent in events)
        {
            // Quest ids are walked in order, so completion signals come out in quest id order.
            foreach (var questId in activeQuestIds.Order())
            {
                var quest = master[questId];
                // The period comes from the event's own time, not the current time.
                var periodKey = QuestPeriod.Key(quest.Periodicity, progressEvent.ObservedAt, quest.YearlyResetMonth);
                foreach (var definition in quest.Counters.Where(counter => Matches(counter, progressEvent)))
                {
                    var current = Current(questId, definition.CounterId, periodKey);
                    if (current >= definition.Required)
                    {
                        // A counter that is already full is skipped, so it does not mark the
                        // result as changed.
                        continue;
                    }
                    counters[(questId, definition.CounterId)] =
                        new CounterState(Math.Min(definition.Required, current + progressEvent.Count), periodKey);
                    changed = true;
                }
                // This check runs for every active quest on each event, even when no counter
                // matched. The count guard is needed because All is true for an empty list.
                if (quest.Counters.Count > 0
                    && quest.Counters.All(counter => Current(questId, counter.CounterId, periodKey) >= counter.Required)
                    && completed.Add((questId, periodKey)))
                {
                    newlyCompleted.Add(new QuestCompletionSignal(quest.Code, quest.Name, progressEvent.ObservedAt));
                }
            }
        }
        return new QuestProgressApplyResult(changed, newlyCompleted);
    }

    /// <summary>
    /// The quest list with the local counters and the master's code, rewards and requirements filled
    /// in; quests the master doesn't know are returned as they are.
    /// </summary>
    public IReadOnlyList<QuestSnapshot> ApplyToQuestSnapshots(IReadOnlyList<QuestSnapshot> quests)
    {
        var now = DateTimeOffset.UtcNow;
        return quests.Select(quest =>
        {
            if (!master.TryGetValue(quest.QuestId, out var record))
            {
                return quest;
            }
            var periodKey = QuestPeriod.Key(record.Periodicity, now, record.YearlyResetMonth);
            var rows = record.Counters
                .Select(counter => new QuestProgressDetailLine(counter.Label, Current(quest.QuestId, counter.CounterId, periodKey), counter.Required))
                .ToArray();
            // The percent is the least-complete row, with each ratio capped at 1 and a Required of
            // 0 or less counting as full. For example, rows 2/4 and 3/3 give min(0.5, 1), which is
            // 50. A single row at 1/3 floors to 33.
            int? percent = rows.Length == 0
                ? null
                : (int)Math.Floor(rows.Min(row => row.Required <= 0 ? 1d : Math.Min(1d, row.Current / (double)row.Required)) * 100);
            return quest with
            {
                Code = record.Code,
                Periodicity = record.Periodicity,
                LocalProgressText = rows.Length == 0 ? null : string.Join(" / ", rows.Select(row => $"{row.Label} {row.Current}/{row.Required}")),
                LocalProgressPercent = percent,
                LocalProgressRows = rows,
                MasterFixedRewards = record.FixedRewards,
                MasterSelectRewards = record.SelectRewards,
                MasterFleetRequirements = record.FleetRequirements,
                MasterMapRequirements = record.MapRequirements,
                MasterHoldGate = record.HoldGate,
            };
        }).ToArray();
    }

    /// <summary>
    /// The value is 0 when the counter was never written or was written in another period.
    /// </summary>
    private int Current(int questId, string counterId, string periodKey) =>
        counters.TryGetValue((questId, counterId), out var state) && state.PeriodKey == periodKey ? state.Value : 0;

    /// <summary>
    /// A counter with an empty or missing list matches anything for that filter. An event without a
    /// map label is compared as an empty string, so it fails a map-limited counter. An event
    /// without a mission id fails a mission-limited counter.
    /// </summary>
    private static bool Matches(QuestCounterDefinition counter, QuestProgressEvent progressEvent) =>
        counter.Kind == progressEvent.Kind
        && (counter.Maps is not { Count: > 0 } || counter.Maps.Contains(progressEvent.MapLabel ?? string.Empty))
        && (counter.Ranks is not { Count: > 0 } || counter.Ranks.Contains(progressEvent.Rank ?? string.Empty))
        && (!counter.BossOnly || progressEvent.IsBoss)
        && (counter.MissionIds is not { Count: > 0 } || progressEvent.MissionId is { } missionId && counter.MissionIds.Contains(missionId));

    private readonly record struct CounterState(int Value, string PeriodKey);
}

/// <summary>
/// The shape that ExportState writes and Restore reads back.
/// </summary>
public sealed record QuestProgressTrackerState(
    IReadOnlyList<QuestCounterState> Counters,
    IReadOnlyList<QuestCompletionState> CompletedQuests);

public sealed record QuestCounterState(int QuestId, string CounterId, int Value, string PeriodKey);

public sealed record QuestCompletionState(int QuestId, string PeriodKey);

public sealed record QuestProgressApplyResult(bool Changed, IReadOnlyList<QuestCompletionSignal> NewlyCompleted);

public sealed record QuestCompletionSignal(string Code, string Name, DateTimeOffset ObservedAt);

/// <summary>
/// From ResetExpiredCounters, ResetTo is always 0; the previous and new period keys show which
/// turnover caused the reset.
/// </summary>
public sealed record QuestCounterResetRecord(
    int QuestId,
    string Code,
    string CounterId,
    string Kind,
    string? MapLabel,
    int PreviousValue,
    int Required,
    int ResetTo,
    string Periodicity,
    string PreviousPeriodKey,
    string NewPeriodKey);
