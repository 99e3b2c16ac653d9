namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// One main.js range that ran since the previous coverage poll: Delta is how many more times it ran,
/// Count its total.
/// </summary>
public sealed record V8MainScriptCoverageFrame(
    string FunctionName,
    string ScriptLabel,
    int StartOffset,
    int EndOffset,
    int Delta,
    int Count,
    string ScriptUrl,
    string ScriptId,
    string ScriptSha256);
