using KantaiCommsRoom.Core.Battle.Timeline;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// The shared master (kcr_common): battle presentation rules and visual selectors, the battle
/// animation contract's coverage part, and area names.
/// </summary>
public sealed record KcrCommonDocument(
    string DataVersion,
    string SourceContentHash,
    string MainJsSha256,
    BattlePresentationRules BattlePresentationRules,
    BattleVisualSelectors BattleVisualSelectors,
    BattleTimelineCoverageContract? BattleTimelineCoverage = null,
    IReadOnlyDictionary<int, string>? SallyAreaNames = null,
    IReadOnlyDictionary<int, string>? EventAreaNames = null);
