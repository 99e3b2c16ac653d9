namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// One equipment slot of a ship; an empty slot has InstanceId 0 and an empty name. CategoryId is
/// the master's equipment category (api_type[2]).
/// </summary>
public sealed record EquipmentSlotSnapshot(
    int InstanceId,
    int EquipmentId,
    string Name,
    int IconType,
    int ImprovementLevel,
    int AircraftLevel,
    int AircraftCount,
    bool IsExSlot,
    int CategoryId = 0)
{
    /// <summary>
    /// Emptiness rests on InstanceId alone; Name and EquipmentId are not checked.
    /// </summary>
    public bool IsEmpty => InstanceId <= 0;
}
