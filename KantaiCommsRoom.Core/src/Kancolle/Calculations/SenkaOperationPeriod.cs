namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// One month of the ranking: sorties between SortieStart and SortieEnd count toward it, and the
/// rankings published between RankingObservationStart and RankingObservationEnd show it. All
/// bounds are start-inclusive, end-exclusive.
/// </summary>
public sealed record SenkaOperationPeriod(
    DateTimeOffset MonthStart,
    DateTimeOffset SortieStart,
    DateTimeOffset SortieEnd,
    DateTimeOffset RankingObservationStart,
    DateTimeOffset RankingObservationEnd);
