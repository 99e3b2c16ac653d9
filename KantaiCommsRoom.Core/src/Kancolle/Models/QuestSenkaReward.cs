namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// Ranking points a cleared quest paid out.
/// </summary>
public sealed record QuestSenkaReward(int QuestId, string QuestName, DateTimeOffset ObservedAt, int Senka);
