namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// One land-based air wave of a segment: the base it flew from and the damage it dealt in total.
/// </summary>
public sealed record BattleAirBaseAssault(int Wave, int BaseId, int TotalDamage);
