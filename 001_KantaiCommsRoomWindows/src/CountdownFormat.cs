using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Timer texts for docks, expeditions and countdowns.
/// </summary>
public static class CountdownFormat
{
    /// <summary>
    /// The expedition's number and name, e.g. "02 長距離練習航海"; the number alone when the
    /// master has no name for it.
    /// </summary>
    public static string FormatExpeditionName(ExpeditionSnapshot expedition) =>
        string.IsNullOrWhiteSpace(expedition.Name) ? expedition.DisplayNo : $"{expedition.DisplayNo} {expedition.Name}";
}
