using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows;
using static KantaiCommsRoom.Tests.Voyages.VoyageTestData;

namespace KantaiCommsRoom.Tests.Voyages;

/// <summary>
/// The journal's row filter over rows of several ranks, maps and dates.
/// </summary>
public sealed class VoyageJournalFilterTests
{
    // Local noon, so the rows an hour earlier fall on the same local date in any time zone.
    private static readonly DateTimeOffset Now = new(new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Local));

    /// <summary>
    /// Battle a-2 has the lowercase rank "a" and still matches the "A" filter. Voyage d has no
    /// battles, so its one row has no battle.
    /// </summary>
    private static readonly VoyageJournalRowViewModel[] Rows =
    [
        .. RowsOf(Voyage("a", Now.AddHours(-1), "1-1", BattleRecord("a-1", 1, Now.AddHours(-1), "S"), BattleRecord("a-2", 2, Now.AddMinutes(-50), "a", isBoss: true, drop: "雪風"))),
        .. RowsOf(Voyage("b", Now.AddDays(-2), "1-1", BattleRecord("b-1", 1, Now.AddDays(-2), "B"))),
        .. RowsOf(Voyage("c", Now.AddDays(-5), "2-3", BattleRecord("c-1", 1, Now.AddDays(-5), "S", isBoss: true))),
        .. RowsOf(Voyage("d", Now.AddDays(-10), "2-3")),
    ];

    [Theory]
    [InlineData("すべて", "すべて", "すべて", VoyageDateRange.AllDates, "すべて", "a-1 a-2 b-1 c-1 d-")]
    [InlineData("S", "すべて", "すべて", VoyageDateRange.AllDates, "すべて", "a-1 c-1")]
    [InlineData("A", "ボス戦のみ", "すべて", VoyageDateRange.AllDates, "すべて", "a-2")]
    [InlineData("すべて", "通常戦のみ", "すべて", VoyageDateRange.AllDates, "すべて", "a-1 b-1")]
    [InlineData("すべて", "すべて", "ドロップなし", VoyageDateRange.Last3Days, "すべて", "a-1 b-1")]
    [InlineData("すべて", "すべて", "すべて", VoyageDateRange.Last7Days, "2-3", "c-1")]
    [InlineData("すべて", "すべて", "すべて", VoyageDateRange.Today, "すべて", "a-1 a-2")]
    public void RowsMatchTheChosenFilters(string rank, string boss, string drop, VoyageDateRange range, string map, string expected)
    {
        var filter = new VoyageJournalFilter { Rank = rank, Boss = boss, Drop = drop, DateRange = range, Map = map };

        // A row is named by voyage id and battle number, and a row without a battle ends in a bare
        // dash.
        Assert.Equal(expected, string.Join(" ", Rows.Where(row => filter.Matches(row, Now)).Select(row => row.VoyageId + "-" + row.Battle?.BattleId.Split('-')[1])));
    }

    [Fact]
    public void CustomRangeTakesBothEndDatesWhole()
    {
        var filter = new VoyageJournalFilter
        {
            DateRange = VoyageDateRange.Custom,
            StartDate = Now.AddDays(-5).ToLocalTime().Date,
            EndDate = Now.AddDays(-2).ToLocalTime().Date,
        };

        Assert.Equal(new[] { "b", "c" }, Rows.Where(row => filter.Matches(row, Now)).Select(row => row.VoyageId));
        Assert.True(filter.IsActive);
    }

    private static IEnumerable<VoyageJournalRowViewModel> RowsOf(VoyageRecord voyage) =>
        voyage.Nodes.Select(node => new VoyageJournalRowViewModel(voyage, node, voyage.Battles.FirstOrDefault(battle => battle.NodeSequence == node.Sequence)));
}
