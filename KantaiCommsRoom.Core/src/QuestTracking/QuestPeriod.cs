using System.Globalization;

namespace KantaiCommsRoom.Core.QuestTracking;

/// <summary>
/// The game's quest periods, which turn over at 05:00 Japan time: daily, weekly on Monday, monthly on
/// the 1st, quarterly on the 1st of March, June, September and December, yearly on the 1st of the
/// quest's reset month. The key names the period a time falls in.
/// </summary>
internal static class QuestPeriod
{
    private static readonly TimeSpan JapanOffset = TimeSpan.FromHours(9);
    private static readonly TimeSpan ResetHour = TimeSpan.FromHours(5);

    /// <summary>
    /// Any other periodicity, "once" included, gives an empty key for every time, so its counters
    /// all share one period and are never reset.
    /// </summary>
    public static string Key(string periodicity, DateTimeOffset at, int yearlyResetMonth)
    {
        // Shifting by the offset and the reset hour makes every period start at midnight.
        var day = DateOnly.FromDateTime(at.ToOffset(JapanOffset).Subtract(ResetHour).DateTime);
        // A time up to 04:59 Japan time still counts as the day before. Weekly steps back to
        // Monday: (DayOfWeek + 6) % 7 is 0 for Monday and 6 for Sunday.
        return periodicity switch
        {
            "daily" => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "weekly" => "W" + day.AddDays(-(((int)day.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "monthly" => day.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            "quarterly" => "Q" + StartOfCycle(day, 3, 3).ToString("yyyy-MM", CultureInfo.InvariantCulture),
            "yearly" => "Y" + StartOfCycle(day, yearlyResetMonth, 12).ToString("yyyy-MM", CultureInfo.InvariantCulture),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The first day of the cycle of the given length in months that contains the day, where cycles
    /// start in firstMonth.
    /// </summary>
    private static DateOnly StartOfCycle(DateOnly day, int firstMonth, int lengthInMonths)
    {
        // C# % keeps the sign of the dividend, so the length is added before the second modulo.
        // Quarterly in February: ((2 - 3) % 3 + 3) % 3 = 2, so the cycle began two months back.
        var monthsSinceStart = ((day.Month - firstMonth) % lengthInMonths + lengthInMonths) % lengthInMonths;
        // AddMonths crosses the year, so February minus two months is December of the previous
        // year.
        return new DateOnly(day.Year, day.Month, 1).AddMonths(-monthsSinceStart);
    }
}
