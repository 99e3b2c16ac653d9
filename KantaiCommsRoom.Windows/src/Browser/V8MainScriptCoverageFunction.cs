namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// A main.js function with the ranges of it that ran since the previous coverage poll.
/// </summary>
public sealed record V8MainScriptCoverageFunction(
    string FunctionName,
    string ScriptLabel,
    string ScriptUrl,
    string ScriptId,
    int StartOffset,
    int EndOffset,
    int Count,
    IReadOnlyList<V8MainScriptCoverageRange> Ranges,
    string ScriptSha256);
