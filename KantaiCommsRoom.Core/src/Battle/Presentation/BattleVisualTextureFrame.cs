namespace KantaiCommsRoom.Core.Battle.Presentation;

/// <summary>
/// A frame inside a texture atlas, in pixels.
/// </summary>
public sealed record BattleVisualTextureFrame(int X, int Y, int Width, int Height);
