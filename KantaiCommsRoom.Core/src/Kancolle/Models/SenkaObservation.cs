namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// The ranking points the game showed for the admiral at one time.
/// </summary>
public sealed record SenkaObservation(DateTimeOffset ObservedAt, int Senka);
