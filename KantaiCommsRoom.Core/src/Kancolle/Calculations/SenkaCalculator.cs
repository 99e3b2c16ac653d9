using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Ranking points (senka) by the game's schedule, in Japan time: the ranking is published at 03:00
/// and 15:00 and then reflects play up to 02:00 and 14:00. A month counts sorties from the 1st
/// 00:00 until 22:00 on its last day, and its rankings run from the 1st 03:00 until the next
/// month's first publication. A battle's headquarters experience is worth 0.0007 points.
/// </summary>
public static class SenkaCalculator
{
    public const decimal SenkaPerExperience = 0.0007m;
    private static readonly TimeSpan JapanOffset = TimeSpan.FromHours(9);

    public static SenkaOperationPeriod GetOperationPeriod(DateTimeOffset now)
    {
        var japanNow = now.ToOffset(JapanOffset);
        // Built in Japan time, so the month turns at Japan midnight whatever the offset of now.
        var monthStart = new DateTimeOffset(japanNow.Year, japanNow.Month, 1, 0, 0, 0, JapanOffset);
        var nextMonthStart = monthStart.AddMonths(1);
        return new SenkaOperationPeriod(
            monthStart,
            monthStart,
            nextMonthStart.AddHours(-2),
            monthStart.AddHours(3),
            nextMonthStart.AddHours(3));
    }

    /// <summary>
    /// The latest play a ranking seen at this time reflects: 02:00 for one seen from 03:00, 14:00
    /// for one seen from 15:00, and the day before's 14:00 before 03:00.
    /// </summary>
    public static DateTimeOffset GetRankingCutoff(DateTimeOffset observedAt)
    {
        var japan = observedAt.ToOffset(JapanOffset);
        var day = new DateTimeOffset(japan.Year, japan.Month, japan.Day, 0, 0, 0, JapanOffset);
        // Example: 01:30 on the 5th gives the 4th at 14:00; 10:00 on the 5th gives the 5th at
        // 02:00.
        return japan.Hour switch
        {
            >= 15 => day.AddHours(14),
            >= 3 => day.AddHours(2),
            _ => day.AddHours(-10),
        };
    }

    public static int GetHeadquartersExperience(VoyageRecord voyage) =>
        voyage.Battles.Sum(battle => Math.Max(0, battle.HeadquartersExperienceGained));

    public static decimal GetBattleSenka(VoyageRecord voyage) =>
        GetHeadquartersExperience(voyage) * SenkaPerExperience;

    public static int GetExtraOperationSenka(VoyageRecord voyage) =>
        voyage.Battles.Sum(battle => Math.Max(0, battle.ExtraOperationSenka));

    public static decimal GetTotalSenka(VoyageRecord voyage) =>
        GetBattleSenka(voyage) + GetExtraOperationSenka(voyage);
}
