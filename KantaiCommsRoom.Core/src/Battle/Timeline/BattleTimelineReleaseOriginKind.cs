namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// NetworkResponse is the only member, so every origin is a response's arrival.
/// </summary>
public enum BattleTimelineReleaseOriginKind
{
    /// <summary>The battle response was received from the game server.</summary>
    NetworkResponse,
}
