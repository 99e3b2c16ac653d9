namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// The rectangle of the ship's face in its full art, in the art's pixels.
/// </summary>
public sealed record ShipFullArtPlacement(int FaceX, int FaceY, int FaceW, int FaceH);
