using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;
using static KantaiCommsRoom.Tests.Voyages.VoyageTestData;

namespace KantaiCommsRoom.Tests.Voyages;

/// <summary>
/// A month of sorties, quest rewards and ranking observations folded into the senka dashboard.
/// </summary>
public sealed class VoyageSenkaDashboardTests
{
    private static readonly TimeSpan Japan = TimeSpan.FromHours(9);

    private static DateTimeOffset Jst(int month, int day, int hour, int minute = 0) => new(2026, month, day, hour, minute, 0, Japan);

    [Fact]
    public void MonthTotalsAndReconciliationFollowTheRankingCutoffs()
    {
        VoyageRecord[] voyages =
        [
            Voyage("v1", Jst(12, 2, 10), "1-5", BattleRecord("v1-1", 1, Jst(12, 2, 10), "S", experience: 1000)),
            Voyage("v2", Jst(12, 10, 20), "7-2", BattleRecord("v2-1", 1, Jst(12, 10, 20), "A"), BattleRecord("v2-2", 2, Jst(12, 10, 20, 5), "S", isBoss: true, experience: 2000, extraOperation: 75)),
            Voyage("v3", Jst(11, 30, 21), "1-5", BattleRecord("v3-1", 1, Jst(11, 30, 21), "S", experience: 900)),
            Voyage("v4", Jst(11, 30, 22, 30), "1-5", BattleRecord("v4-1", 1, Jst(11, 30, 22, 30), "S", experience: 800)),
            Voyage("v5", Jst(12, 15, 16), "5-4", BattleRecord("v5-1", 1, Jst(12, 15, 16), "B", experience: 500)),
        ];
        var rows = voyages.SelectMany(voyage => voyage.Battles.Select(battle =>
            new VoyageJournalRowViewModel(voyage, voyage.Nodes.First(node => node.Sequence == battle.NodeSequence), battle)));
        SenkaObservation[] observations = [new(Jst(12, 11, 4), 100), new(Jst(12, 16, 16), 200), new(Jst(12, 1, 1), 999)];
        QuestSenkaReward[] rewards = [new(854, "戦果拡張任務！「Z作戦」前段作戦", Jst(12, 12, 9), 50), new(854, "前月", Jst(11, 29, 9), 350)];

        var dashboard = VoyageSenkaDashboardViewModel.CreateCurrentMonth(rows, observations, rewards, Jst(12, 20, 12));

        Assert.Equal(("2026年12月", 3, 4), (dashboard.MonthText, dashboard.SortieCount, dashboard.BattleCount));
        Assert.Equal((3500, 2.45m, 75, 77.45m, 50, 127.45m), (dashboard.HeadquartersExperience, dashboard.BattleSenka, dashboard.ExtraOperationSenka, dashboard.CalculatedSenka, dashboard.QuestSenka, dashboard.AccountedSenka));
        Assert.Equal((200, 72.55m), (dashboard.ServerSenka, dashboard.Difference));
        Assert.Equal(
            new[] { (Jst(12, 16, 14), false, 100, 0.35m, 0, 50, 49.65m), (Jst(12, 11, 2), true, 100, 2.1m, 75, 0, 22.9m) },
            dashboard.Reconciliations.Select(row => (row.Cutoff, row.IsBaseline, row.RankingIncrease, row.BattleSenka, row.ExtraOperationSenka, row.QuestSenka, row.Residual)));
    }

    [Theory]
    [InlineData(3, 30, 2)]
    [InlineData(14, 59, 2)]
    [InlineData(15, 10, 14)]
    [InlineData(2, 59, -10)]
    public void RankingSeenAtATimeReflectsPlayUpToItsCutoff(int hour, int minute, int cutoffHourFromMidnight)
    {
        var cutoff = SenkaCalculator.GetRankingCutoff(Jst(12, 16, hour, minute).ToUniversalTime());

        Assert.Equal(Jst(12, 16, 0).AddHours(cutoffHourFromMidnight), cutoff);
    }

    [Fact]
    public void MonthEndsItsSortiesAtTwentyTwoOnTheLastDay()
    {
        var period = SenkaCalculator.GetOperationPeriod(Jst(2, 28, 23, 30).ToUniversalTime());

        Assert.Equal((Jst(2, 1, 0), Jst(2, 28, 22), Jst(2, 1, 3), Jst(3, 1, 3)), (period.SortieStart, period.SortieEnd, period.RankingObservationStart, period.RankingObservationEnd));
    }
}
