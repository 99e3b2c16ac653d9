namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Equipment names by master equipment id, for battle lines.
/// </summary>
public interface IBattleEquipmentResolver
{
    /// <summary>
    /// This may return null, so callers must handle an equipment id with no name.
    /// </summary>
    string? ResolveEquipmentName(int equipmentId);
}
