/*
 * Fills a fleet tab's night-contact fields. It takes the readiness of each ship that has a
 * night-contact probability, combines those probabilities with NightContactProbabilityEstimator,
 * sums their night-scout counts and writes the results as invariant-culture text.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Formats the night-contact estimate for display.
/// </summary>
internal static class NightContactDisplayText
{
    public static void ApplyFleet(
        FleetTabViewModel tab,
        FleetSnapshot? fleet,
        bool disabledByCombinedMainFleet)
    {
        ArgumentNullException.ThrowIfNull(tab);

        // Ships without readiness fall back to ShipCombatReadiness.None before the filter. A null
        // fleet, or no ship with a probability, clears the tab to null and empty text.
        var shipReadiness = fleet?.Ships
            .Select(ship => ship.CombatReadiness ?? ShipCombatReadiness.None)
            .Where(readiness => readiness.NightContactProbability.HasValue)
            .ToArray()
            ?? [];
        if (shipReadiness.Length == 0)
        {
            tab.NightContactProbability = null;
            tab.NightContactDetail = string.Empty;
            return;
        }

        double fleetProbability = NightContactProbabilityEstimator.Combine(
            shipReadiness.Select(item => item.NightContactProbability!.Value));
        int nightScoutCount = shipReadiness.Sum(item => item.NightScoutCount);
        // When disabled, the shown probability is forced to 0, and FormatDetail ignores the
        // computed value it still receives.
        tab.NightContactProbability = disabledByCombinedMainFleet ? 0 : fleetProbability;
        tab.NightContactDetail = FormatDetail(
            fleetProbability,
            nightScoutCount,
            disabledByCombinedMainFleet);
    }

    /// <summary>
    /// Prints at most one decimal place, so 12.34 shows as 12.3 and 42 as 42; the disabled case is
    /// a plain 0%.
    /// </summary>
    public static string FormatProbability(
        double probability,
        bool disabledByCombinedMainFleet = false) =>
        disabledByCombinedMainFleet
            ? "0%"
            : string.Create(CultureInfo.InvariantCulture, $"推定 {probability:0.#}%");

    public static string FormatDetail(
        double probability,
        int nightScoutCount,
        bool disabledByCombinedMainFleet = false)
    {
        return disabledByCombinedMainFleet
            ? "夜間触接 0%（連合第一艦隊では発動しません。第二艦隊への装備が必要です）"
            : string.Create(
                CultureInfo.InvariantCulture,
                $"夜間触接 推定 {probability:0.#}%（夜偵{nightScoutCount}機）");
    }
}
