namespace KantaiCommsRoom.Windows;

/// <summary>
/// Fleet names and figures as the dashboard and notices write them.
/// </summary>
public static class FleetFormat
{
    public static string ToFleetHeader(int fleetId) => $"第{fleetId}艦隊";
}
