namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Names of ships, friendly or enemy, by master ship id, for battle lines.
/// </summary>
public interface IBattleNameResolver
{
    /// <summary>
    /// This may return null, so callers must handle a master id with no name.
    /// </summary>
    string? ResolveShipName(int masterShipId);
}
