namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// The phase title (telop) the game shows for a phase, found by its atlas image and frame.
/// </summary>
public sealed record BattleVisualPhaseTelopSelector(
    string Phase,
    string AtlasImage,
    string AtlasVersion,
    BattleVisualTextureFrame? Frame);

/// <summary>
/// The battle textures the PIXI probe looks for: the MISS display and the phase titles.
/// </summary>
public sealed record BattleVisualSelectors(
    string MissDisplayTextureKey,
    BattleVisualTextureFrame? MissDisplayTextureFrame,
    IReadOnlyList<BattleVisualPhaseTelopSelector> PhaseTelops);
