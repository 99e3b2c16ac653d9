namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// An enemy ship after a battle segment. Slot is 1-based within its fleet.
/// </summary>
public sealed record EnemyShipState(
    string Name,
    CombatantFleetRole FleetRole,
    int Slot,
    int? MasterShipId,
    int CurrentHp,
    int MaxHp);
