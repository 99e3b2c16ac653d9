using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Fleet names and figures as the dashboard and notices write them.
/// </summary>
public static class FleetFormat
{
    public static string ToFleetHeader(int fleetId) => $"第{fleetId}艦隊";

    /// <summary>
    /// The short form placeholder rows put before the slot number, e.g. "1" in "1-3 未受信".
    /// </summary>
    public static string ToFleetShortHeader(int fleetId) => fleetId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The compact form badges and avatars use, e.g. "第2".
    /// </summary>
    public static string ToFleetBadgeHeader(int fleetId) => $"第{fleetId}";

    /// <summary>
    /// Type 0 and any unknown type fall back to the generic "連合艦隊".
    /// </summary>
    public static string ToCombinedFleetHeader(int combinedFleetType) => combinedFleetType switch
    {
        1 => "空母機動部隊",
        2 => "水上打撃部隊",
        3 => "輸送護衛部隊",
        _ => "連合艦隊",
    };

    /// <summary>
    /// Only the third fleet can be the striking force, and only the striking force holds a seventh
    /// ship.
    /// </summary>
    public static bool IsStrikingForce(int fleetId, FleetSnapshot? fleet) =>
        fleetId == 3 && fleet is { Ships.Count: >= 7 };

    /// <summary>
    /// A combined fleet joins fleets 1 and 2 while its type is above 0.
    /// </summary>
    public static bool IsInCombinedFleet(int fleetId, int combinedFleetType) =>
        combinedFleetType > 0 && fleetId is 1 or 2;

    /// <summary>
    /// Upper bounds are exclusive: 5 is 低速, 10 is 高速, 15 is 高速+, and 20 or more is 最速. Zero or
    /// below shows "--".
    /// </summary>
    public static string FormatFleetSpeed(int speed) => speed switch
    {
        <= 0 => "--",
        < 10 => "低速",
        < 15 => "高速",
        < 20 => "高速+",
        _ => "最速",
    };

    /// <summary>
    /// Invariant culture keeps the digits the same whatever the user's locale.
    /// </summary>
    public static string FormatAirPower(int airPower) =>
        string.Create(CultureInfo.InvariantCulture, $"制空 {airPower}");

    /// <summary>
    /// The null form matches the placeholder FleetTabViewModel starts with.
    /// </summary>
    public static string FormatAirPowerDetail(FleetSnapshot? fleet) =>
        fleet is null
            ? "制空 basic -- / min -- / max --"
            : string.Create(CultureInfo.InvariantCulture, $"制空 basic {fleet.AirPowerBasic} / min {fleet.AirPower} / max {fleet.AirPowerMax}");

    /// <summary>
    /// The headline takes branch weight 1.
    /// </summary>
    public static string FormatSearchScore(SearchScoreSnapshot? score) =>
        score is null
            ? "索敵 --"
            : string.Create(CultureInfo.InvariantCulture, $"索敵 {score.BranchWeight1:0.00}");

    /// <summary>
    /// Each weight is shown with two decimals, so 12.3 prints as "12.30".
    /// </summary>
    public static string FormatSearchScoreDetail(SearchScoreSnapshot? score) =>
        score is null
            ? "索敵(33式) 係数1 -- / 係数2 -- / 係数3 -- / 係数4 --"
            : string.Create(
                CultureInfo.InvariantCulture,
                $"索敵(33式) 係数1 {score.BranchWeight1:0.00} / 係数2 {score.BranchWeight2:0.00} / 係数3 {score.BranchWeight3:0.00} / 係数4 {score.BranchWeight4:0.00}");

    /// <summary>
    /// Ranks outside 1 to 10, including 0, show "--".
    /// </summary>
    public static string FormatAdmiralRank(int rank) => rank switch
    {
        1 => "元帥",
        2 => "大将",
        3 => "中将",
        4 => "少将",
        5 => "大佐",
        6 => "中佐",
        7 => "新米中佐",
        8 => "少佐",
        9 => "中堅少佐",
        10 => "新米少佐",
        _ => "--",
    };

    /// <summary>
    /// A great success brings 1.5 times the resources, rounded down.
    /// </summary>
    public static string FormatExpeditionResourceValue(int value, bool greatSuccess) =>
        (greatSuccess ? value * 3 / 2 : value).ToString(CultureInfo.InvariantCulture);
}
