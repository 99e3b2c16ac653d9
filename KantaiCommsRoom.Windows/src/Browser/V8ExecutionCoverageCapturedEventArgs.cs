namespace KantaiCommsRoom.Windows.Browser;

/// <summary>One poll of precise main.js coverage taken while a battle plays.</summary>
public sealed class V8ExecutionCoverageCapturedEventArgs(
    int profileId,
    string targetScope,
    string targetLabel,
    string startRouteName,
    string startKind,
    DateTimeOffset startedAt,
    long startedTimestamp,
    DateTimeOffset observedAt,
    long observedTimestamp,
    long offsetMilliseconds,
    string reason,
    IReadOnlyList<string> mainScriptCoverageFrames,
    IReadOnlyList<V8MainScriptCoverageFrame> mainScriptCoverageFrameDetails,
    IReadOnlyList<V8MainScriptCoverageFunction> mainScriptCoverageFunctions,
    string diagnosticMode,
    int coveragePollIntervalMilliseconds
) : EventArgs
{
    /// <summary>Gets the browser-side profile window identifier.</summary>
    public int ProfileId { get; } = profileId;
    /// <summary>Gets the scope of the debugged target (page or frame).</summary>
    public string TargetScope { get; } = targetScope;
    /// <summary>Gets a label of the debugged target.</summary>
    public string TargetLabel { get; } = targetLabel;
    /// <summary>Gets the API route that opened the profile window.</summary>
    public string StartRouteName { get; } = startRouteName;
    /// <summary>Gets the response kind that opened the profile window.</summary>
    public string StartKind { get; } = startKind;
    /// <summary>Gets when the profile window opened.</summary>
    public DateTimeOffset StartedAt { get; } = startedAt;
    /// <summary>Gets the Stopwatch timestamp of the window's opening.</summary>
    public long StartedTimestamp { get; } = startedTimestamp;
    /// <summary>Gets when this poll was taken.</summary>
    public DateTimeOffset ObservedAt { get; } = observedAt;
    /// <summary>Gets the Stopwatch timestamp of this poll.</summary>
    public long ObservedTimestamp { get; } = observedTimestamp;
    /// <summary>Gets the milliseconds from the window's opening to this poll.</summary>
    public long OffsetMilliseconds { get; } = offsetMilliseconds;
    /// <summary>Gets why the poll was taken (timer, stop, ...).</summary>
    public string Reason { get; } = reason;
    /// <summary>Gets the executed main.js ranges as text, most executed first.</summary>
    public IReadOnlyList<string> MainScriptCoverageFrames { get; } = mainScriptCoverageFrames;
    /// <summary>Gets the executed main.js ranges since the previous poll.</summary>
    public IReadOnlyList<V8MainScriptCoverageFrame> MainScriptCoverageFrameDetails { get; } = mainScriptCoverageFrameDetails;
    /// <summary>Gets the executed main.js functions with their ranges since the previous poll.</summary>
    public IReadOnlyList<V8MainScriptCoverageFunction> MainScriptCoverageFunctions { get; } = mainScriptCoverageFunctions;
    /// <summary>Gets the coverage mode the browser ran (block, function, ...).</summary>
    public string DiagnosticMode { get; } = diagnosticMode;
    /// <summary>Gets the poll interval in milliseconds.</summary>
    public int CoveragePollIntervalMilliseconds { get; } = coveragePollIntervalMilliseconds;
}
