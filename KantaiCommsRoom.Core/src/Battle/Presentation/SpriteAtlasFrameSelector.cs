namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// One frame of a game sprite atlas: the atlas image's URL path (with or without ".png") and the
/// frame's rectangle in it.
/// </summary>
public sealed record SpriteAtlasFrameSelector(string AtlasImage, BattleVisualTextureFrame Frame);
