using System.Collections.ObjectModel;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;
using static KantaiCommsRoom.Tests.Core.FleetSnapshots;

namespace KantaiCommsRoom.Tests.Windows;

public sealed class HarborTimerTextTests
{
    private static readonly DateTimeOffset CompleteAt = new(2026, 12, 13, 12, 0, 0, TimeSpan.FromHours(9));

    [Theory]
    [InlineData(-3601.0, "01:00:01", false, false)]
    [InlineData(-59.2, "00:01:00", true, false)]
    [InlineData(0.0, "完了", false, true)]
    public void CountdownTextsEitherSideOfCompletion(double secondsFromCompletion, string text, bool imminent, bool complete)
    {
        var now = CompleteAt.AddSeconds(secondsFromCompletion);

        Assert.Equal(text, CountdownFormat.FormatCountdown(CompleteAt, now));
        Assert.Equal(imminent, CountdownFormat.IsCountdownImminent(CompleteAt, now));
        Assert.Equal(complete, CountdownFormat.IsCountdownComplete(CompleteAt, now));
    }

    [Fact]
    public void NoTimeIsNeitherCountingNorComplete()
    {
        Assert.Equal("--", CountdownFormat.FormatCountdown(null, CompleteAt));
        Assert.False(CountdownFormat.IsCountdownComplete(null, CompleteAt));
    }

    [Fact]
    public void TimerRowsShowDocksAndExpeditionsWithTheirLabels()
    {
        var now = DateTimeOffset.Now;
        var repairDocks = new ObservableCollection<DockRowViewModel>();
        var constructionDocks = new ObservableCollection<DockRowViewModel>();
        var expeditions = new ObservableCollection<DockRowViewModel>();
        var completed = new Dictionary<int, CompletedExpeditionDisplay> { [3] = new("海上護衛任務"), [4] = new("東京急行") };
        var view = new HarborTimersView(repairDocks, constructionDocks, expeditions, completed, () => false);
        var expedition = new ExpeditionSnapshot(5, "05", "海上護衛任務", now.AddHours(1));
        var snapshot = Harbor(now,
            [Fleet(1, null), Fleet(2, null), Fleet(3, null), Fleet(4, expedition, Ship(9, "睦月"))],
            repairDocks:
            [
                new DockSnapshot(1, 1, string.Empty, "長良", now.AddMinutes(-1), 12),
                new DockSnapshot(2, 0, "空き", string.Empty, null),
            ]);

        view.Update(snapshot, combinedFleetType: 1);

        Assert.Equal(new[] { "長良", "空き", "未受信", "未受信" }, repairDocks.Select(row => row.Value));
        Assert.Equal(new[] { "完了", "--", "--", "--" }, repairDocks.Select(row => row.Countdown));
        Assert.True(repairDocks[0].IsCompleted);
        Assert.Equal(new[] { "連合艦隊", "海上護衛任務", "05 海上護衛任務" }, expeditions.Select(row => row.Value));
        Assert.Equal(new[] { "--", "完了", }, expeditions.Take(2).Select(row => row.Countdown));
        Assert.False(expeditions[2].IsCompleted);
        // Fleet 4 departed again, so its old result is forgotten.
        Assert.Equal(new[] { 3 }, completed.Keys);
    }
}
