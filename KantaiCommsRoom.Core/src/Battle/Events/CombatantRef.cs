namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// One attacker or target. Slot is 1-based within its fleet.
/// </summary>
public sealed record CombatantRef(
    CombatantSide Side,
    CombatantFleetRole FleetRole,
    int Slot,
    string DisplayName,
    int? MasterShipId = null,
    int? MemberShipId = null,
    int? ShipTypeId = null,
    int? ShipClassId = null,
    string? ShipTypeName = null);
