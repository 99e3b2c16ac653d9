namespace KantaiCommsRoom.Windows.Browser;

/// <summary>Represents captured backend V8 execution trace data emitted by the browser shell.</summary>
public sealed class V8ExecutionTraceCapturedEventArgs(
    int profileId,
    string startRouteName,
    string startKind,
    DateTimeOffset startedAt,
    long startedTimestamp,
    string stopRouteName,
    string stopKind,
    DateTimeOffset stoppedAt,
    long stoppedTimestamp,
    bool tracingAvailable,
    string unavailableReason,
    int droppedEventCount,
    IReadOnlyList<V8ExecutionTraceEvent> events
) : EventArgs
{
    /// <summary>Gets the browser-side tracing profile identifier.</summary>
    public int ProfileId { get; } = profileId;
    ///<summary>Gets the start event's browser-page __RouteName value.</summary>
    public string StartRouteName { get; } = startRouteName;
    ///<summary>Gets the start event kind.</summary>
    public string StartKind { get; } = startKind;
    ///<summary>Gets when the start event was recorded.</summary>
    public DateTimeOffset StartedAt { get; } = startedAt;
    ///<summary>Gets the high-resolution Stopwatch timestamp for the start event.</summary>
    public long StartedTimestamp { get; } = startedTimestamp;
    ///<summary>Gets the stop event's browser-page __RouteName value.</summary>
    public string StopRouteName { get; } = stopRouteName;
    ///<summary>Gets the stop event kind.</summary>
    public string StopKind { get; } = stopKind;
    ///<summary>Gets when the stop event was recorded.</summary>
    public DateTimeOffset StoppedAt { get; } = stoppedAt;
    ///<summary>Gets the high-resolution Stopwatch timestamp for the stop event.</summary>
    public long StoppedTimestamp { get; } = stoppedTimestamp;
    ///<summary>Gets whether V8 Runtime.Tracing was available.</summary>
    public bool TracingAvailable { get; } = tracingAvailable;
    ///<summary>Gets a reason tracing was unavailable, when applicable.</summary>
    public string UnavailableReason { get; } = unavailableReason;
    ///<summary>Gets the number of V8 trace events dropped by the browser session.</summary>
    public int DroppedEventCount { get; } = droppedEventCount;
    ///<summary>Gets captured trace events from Runtime.tracingComplete.</summary>
    public IReadOnlyList<V8ExecutionTraceEvent> Events { get; } = events;
}
