using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Timer texts for docks, expeditions and countdowns.
/// </summary>
public static class CountdownFormat
{
    /// <summary>
    /// The last minute before completion counts as imminent.
    /// </summary>
    private static readonly TimeSpan ImminentWindow = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The expedition's number and name, e.g. "02 長距離練習航海"; the number alone when the
    /// master has no name for it.
    /// </summary>
    public static string FormatExpeditionName(ExpeditionSnapshot expedition) =>
        string.IsNullOrWhiteSpace(expedition.Name) ? expedition.DisplayNo : $"{expedition.DisplayNo} {expedition.Name}";

    /// <summary>
    /// False without a time: nothing is counting down.
    /// </summary>
    public static bool IsCountdownComplete(DateTimeOffset? completeAt) => IsCountdownComplete(completeAt, DateTimeOffset.Now);

    /// <summary>
    /// Completion includes the exact instant: when completeAt equals now, the countdown is complete
    /// and no longer imminent.
    /// </summary>
    internal static bool IsCountdownComplete(DateTimeOffset? completeAt, DateTimeOffset now) =>
        completeAt is { } at && at <= now;

    public static bool IsCountdownImminent(DateTimeOffset? completeAt) => IsCountdownImminent(completeAt, DateTimeOffset.Now);

    /// <summary>
    /// The imminent window is open at now and closed at one minute. With 60 seconds left the
    /// countdown is imminent, with 61 it is not, and at zero it is complete instead.
    /// </summary>
    internal static bool IsCountdownImminent(DateTimeOffset? completeAt, DateTimeOffset now) =>
        completeAt is { } at && at > now && at - now <= ImminentWindow;

    /// <summary>
    /// "HH:mm:ss" of the time left, seconds rounded up so it reaches 00:00:00 only at completion;
    /// "完了" from then on and "--" without a time.
    /// </summary>
    public static string FormatCountdown(DateTimeOffset? completeAt) => FormatCountdown(completeAt, DateTimeOffset.Now);

    internal static string FormatCountdown(DateTimeOffset? completeAt, DateTimeOffset now)
    {
        if (completeAt is not { } at)
        {
            return "--";
        }

        if (at <= now)
        {
            return "完了";
        }

        // Rounding up means 0.2 seconds left shows 00:00:01. Hours do not wrap at a day, so 90000
        // seconds gives "25:00:00".
        long seconds = (long)Math.Ceiling((at - now).TotalSeconds);
        return string.Create(CultureInfo.InvariantCulture, $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }

    public static string FormatAkashiRepairCountdown(DateTimeOffset completeAt) => "泊地修理 " + FormatCountdown(completeAt);

    public static string FormatNozakiSupplyCountdown(DateTimeOffset completeAt) => "野埼補給 " + FormatCountdown(completeAt);

    public static string FormatConditionEtaCountdown(DateTimeOffset recoveredAt) =>
        IsCountdownComplete(recoveredAt) ? "回復済み" : "回復 " + FormatCountdown(recoveredAt);
}
