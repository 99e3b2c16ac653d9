namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Which sections of a battle response the parser read, which it saw but did not read, and which
/// it does not know.
/// </summary>
public sealed record BattleSegmentCompleteness(
    bool IsComplete,
    IReadOnlyList<string> ParsedSections,
    IReadOnlyList<string> PresentButUnparsedSections,
    IReadOnlyList<string> UnsupportedSections,
    IReadOnlyList<string> Warnings);
