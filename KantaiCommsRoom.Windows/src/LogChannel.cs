namespace KantaiCommsRoom.Windows;

/// <summary>
/// Where a log line is shown: the fleet timeline, the narration (fleet communication) panel, or both.
/// </summary>
[Flags]
public enum LogChannel
{
    /// <summary>
    /// These are bit flags, so FleetTimeline | Narration (3) shows a line in both places.
    /// </summary>
    FleetTimeline = 1,
    Narration = 2,
}
