using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Fleet names and figures as the dashboard and notices write them.
/// </summary>
public static class FleetFormat
{
    public static string ToFleetHeader(int fleetId) => $"第{fleetId}艦隊";

    /// <summary>
    /// The striking force (遊撃部隊) is the third fleet formed with seven ships.
    /// </summary>
    public static bool IsStrikingForce(int fleetId, FleetSnapshot? fleet) => fleetId == 3 && fleet?.Ships.Count == 7;
}
