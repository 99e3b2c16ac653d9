namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// One event of a V8 execution trace, as the browser's tracing reports it (Ts and Dur in
/// microseconds).
/// </summary>
public sealed record V8ExecutionTraceEvent(
    string Name,
    string Category,
    string Phase,
    long Ts,
    long? Dur,
    int ProcessId,
    int ThreadId,
    IReadOnlyDictionary<string, string>? Args = null);
