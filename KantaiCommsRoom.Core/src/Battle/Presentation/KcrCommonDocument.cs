using KantaiCommsRoom.Core.Battle.Timeline;

namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// The shared master (kcr_common): battle presentation rules and visual selectors, the battle
/// animation contract's coverage part, area names, and where the sally-area plates (by sally area)
/// and the map cell markers (by cell colour) sit in the game's sprite atlases.
/// </summary>
public sealed record KcrCommonDocument(
    string DataVersion,
    string SourceContentHash,
    string MainJsSha256,
    BattlePresentationRules BattlePresentationRules,
    BattleVisualSelectors BattleVisualSelectors,
    BattleTimelineCoverageContract? BattleTimelineCoverage = null,
    IReadOnlyDictionary<int, string>? SallyAreaNames = null,
    IReadOnlyDictionary<int, string>? EventAreaNames = null,
    IReadOnlyDictionary<int, SpriteAtlasFrameSelector>? SallyAreaPlateFrames = null,
    IReadOnlyDictionary<int, SpriteAtlasFrameSelector>? MapCellMarkers = null);
