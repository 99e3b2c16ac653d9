namespace KantaiCommsRoom.Core.Battle.Timeline;

public enum BattleTimelineReleaseOriginKind
{
    /// <summary>The battle response was received from the game server.</summary>
    NetworkResponse,

    /// <summary>No response time was known; the release session started the clock itself.</summary>
    SessionStart,
}
