using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// A coverage poll goes to the battle being released, if any, and is written to the flow log
    /// and the battle log bundle either way. A poll without frame details is logged but not
    /// routed, as the replay does.
    /// </summary>
    private void OnV8ExecutionCoverageCaptured(object? sender, V8ExecutionCoverageCapturedEventArgs e)
    {
        BattleTimelineLiveReleaseSession? session;
        lock (timelineReleaseSessionGate)
        {
            // The session is read once under the lock. The work below runs on that copy outside
            // the lock, so a session replaced in the meantime still gets this poll.
            session = activeTimelineReleaseSession;
        }

        var routed = session is not null && e.MainScriptCoverageFrameDetails.Count > 0;
        // The reason is empty only when the poll is routed.
        var reason = session is null ? "no-live-session" : routed ? string.Empty : "no-coverage-frames";
        battleTimelineFlowLogWriter?.WriteCoveragePollIngress(e, session?.SnapshotCoverageIngress(), routed, reason);
        battleLogBundleWriter?.AppendV8Coverage(e, session?.BattleId, session?.SegmentId, routed, reason);
        if (routed)
        {
            // routed is true only when session is non-null.
            session!.ConsumeCoverage(e);
        }
    }

    private void OnV8ExecutionTraceCaptured(object? sender, V8ExecutionTraceCapturedEventArgs e)
    {
        BattleTimelineLiveReleaseSession? session;
        lock (timelineReleaseSessionGate)
        {
            session = activeTimelineReleaseSession;
        }

        // A trace is always appended, with a null battle id when no session is live.
        battleLogBundleWriter?.AppendV8Trace(e, session?.BattleId);
    }
}
