namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// Where a release session starts its asynchronous work: the thread pool when live, inline under a
/// virtual clock in a replay.
/// </summary>
public interface IBattleTimelineRuntimeScheduler
{
    /// <summary>
    /// Depending on the implementation, the operation may have finished, or not yet started, when
    /// Run returns.
    /// </summary>
    void Run(Func<Task> operation);
}
