namespace KantaiCommsRoom.Core.Battle.Timeline;

/// <summary>
/// One contract anchor: main.js ranges whose execution marks the given phase's subtask. Phase is a
/// BattlePhase name.
/// </summary>
public sealed record BattleTimelineCoverageAnchorEntry(
    string Phase,
    string AnchorId,
    string Subtask,
    IReadOnlyList<BattleTimelineCoverageRange> Ranges,
    string? SignalGroup = null);

/// <summary>
/// A range of main.js as the V8 coverage reports it.
/// </summary>
public sealed record BattleTimelineCoverageRange(int Start, int End);

/// <summary>
/// The coverage part of the animation contract: the main.js version query and hash the anchors
/// were taken from, and the anchors.
/// </summary>
public sealed record BattleTimelineCoverageContract(
    string ScriptQuery,
    string ScriptSha256,
    IReadOnlyList<BattleTimelineCoverageAnchorEntry> Anchors);
