using KantaiCommsRoom.Core.QuestTracking;
using KantaiCommsRoom.Windows;

namespace KantaiCommsRoom.Tests.Quests;

public sealed class QuestProgressSpoilerGateTests
{
    private static readonly DateTimeOffset At = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));

    [Fact]
    public void BattleEventIsHeldUntilFlushedAndThenGoesFirst()
    {
        var gate = new QuestProgressSpoilerGate();
        var battle = new QuestProgressEvent(QuestProgressEvent.Battle, At, "battle-1", "1-1", "S");
        var supply = new QuestProgressEvent(QuestProgressEvent.Supply, At, "supply-1");
        var sortie = new QuestProgressEvent(QuestProgressEvent.Sortie, At.AddMinutes(1), "sortie-2", "1-1");

        var immediate = gate.DeferBattleSpoilerSensitiveEvents([battle, supply], allowBattleSpoilers: false);
        Assert.Equal(new[] { supply }, immediate);
        Assert.Equal(1, gate.PendingCount);

        var released = gate.DeferBattleSpoilerSensitiveEvents([sortie], allowBattleSpoilers: true);
        Assert.Equal(new[] { battle, sortie }, released);
        Assert.Empty(gate.Flush());
    }
}
