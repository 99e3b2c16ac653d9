namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// A player ship after a battle segment. Slot is the 1-based position in its fleet, as in
/// CombatantRef; State is the damage label ("小破", "中破", "大破", "撃沈") or empty when undamaged.
/// </summary>
public sealed record FriendlyShipState(
    string Name,
    CombatantFleetRole FleetRole,
    int Slot,
    int CurrentHp,
    int MaxHp,
    string State,
    bool Evacuated);
