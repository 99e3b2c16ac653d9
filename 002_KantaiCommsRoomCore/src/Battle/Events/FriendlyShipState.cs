namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// A player ship after a battle segment. Slot is the 0-based position in its fleet; State is the
/// damage label ("小破", "中破", "大破", ...) or empty when undamaged.
/// </summary>
public sealed record FriendlyShipState(
    string Name,
    CombatantFleetRole FleetRole,
    int Slot,
    int CurrentHp,
    int MaxHp,
    string State,
    bool Evacuated);
