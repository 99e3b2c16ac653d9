using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Parsers;
using KantaiCommsRoom.Core.QuestTracking;
using static KantaiCommsRoom.Tests.Voyages.VoyageTestData;

namespace KantaiCommsRoom.Tests.Quests;

/// <summary>
/// Sortie journal updates turned into quest events by the factory and counted by the tracker.
/// </summary>
public sealed class QuestProgressTrackerTests
{
    // A Tuesday: the next daily reset (05:00 JST) falls in the same week.
    private static readonly DateTimeOffset At = new(2026, 12, 15, 12, 0, 0, TimeSpan.FromHours(9));

    private static readonly QuestMasterDocument Master = new(
        "test",
        At,
        [
            new QuestMasterRecord(101, "Bd1", "敵艦隊を2回撃破せよ", "daily", [new QuestCounterDefinition("win", QuestProgressEvent.Battle, "勝利", 2, Ranks: ["S", "A", "B"])]),
            new QuestMasterRecord(201, "Bw1", "1-4で5回勝利せよ", "weekly", [new QuestCounterDefinition("win", QuestProgressEvent.Battle, "勝利", 5, Maps: ["1-4"], Ranks: ["S", "A", "B"])]),
        ]);

    private readonly QuestProgressTracker tracker = new();
    private readonly HashSet<string> seenKeys = [];

    public QuestProgressTrackerTests()
    {
        tracker.SetMaster(Master);
        tracker.SetActiveQuests([Quest(101), Quest(201)]);
    }

    [Fact]
    public void TwoBattleWinsCompleteTheDailyQuestOnceAndTheDailyResetLeavesTheWeeklyCounter()
    {
        var first = BattleRecord("b1", 1, At.AddMinutes(1), "S");
        var second = BattleRecord("b2", 2, At.AddMinutes(3), "A", isBoss: true);
        var afterFirst = Feed(new VoyageJournalUpdate(true, Voyage("v1", At, "1-4", first), null, null));
        Assert.Empty(afterFirst.NewlyCompleted);
        Assert.Equal([(101, "win", 1), (201, "win", 1)], Counters());

        var afterSecond = Feed(new VoyageJournalUpdate(true, Voyage("v1", At, "1-4", first, second), null, null));
        var afterPort = Feed(new VoyageJournalUpdate(true, null, Voyage("v1", At, "1-4", first, second), null));
        Assert.Equal("Bd1", Assert.Single(afterSecond.NewlyCompleted).Code);
        Assert.Empty(afterPort.NewlyCompleted);
        Assert.Equal([(101, "win", 2), (201, "win", 2)], Counters());

        var exported = tracker.ExportState();
        var restored = new QuestProgressTracker();
        restored.SetMaster(Master);
        restored.Restore(exported);
        Assert.Equal(exported.Counters, restored.ExportState().Counters);
        Assert.Equal(exported.CompletedQuests, restored.ExportState().CompletedQuests);

        Assert.True(tracker.ResetExpiredCounters(new DateTimeOffset(2026, 12, 16, 5, 1, 0, TimeSpan.FromHours(9)), out var resets));
        Assert.Equal(101, Assert.Single(resets).QuestId);
        Assert.Equal([(101, "win", 0), (201, "win", 2)], Counters());
    }

    /// <summary>
    /// Applies the events whose keys were not seen yet, as the app's quest coordinator does.
    /// </summary>
    private QuestProgressApplyResult Feed(VoyageJournalUpdate update) =>
        tracker.ApplyAndCollectCompletions(QuestProgressEventFactory.FromVoyageUpdate(update).Where(item => seenKeys.Add(item.StableKey)).ToArray());

    private (int, string, int)[] Counters() =>
        tracker.ExportState().Counters.Select(counter => (counter.QuestId, counter.CounterId, counter.Value)).ToArray();

    private static QuestSnapshot Quest(int id) => new(id, string.Empty, string.Empty, string.Empty, null, 2, 0, 0, string.Empty, 2, string.Empty);
}
