namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Equipment names and icon types by master equipment id, for battle lines.
/// </summary>
public interface IBattleEquipmentResolver
{
    string? ResolveEquipmentName(int equipmentId);

    int ResolveEquipmentIconType(int equipmentId);
}
