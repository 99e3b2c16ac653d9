namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// The ship type of a master ship id, for battle lines.
/// </summary>
public interface IBattleShipMasterResolver
{
    /// <summary>
    /// This may return null, and the result is a ship type id, not a name.
    /// </summary>
    int? ResolveShipTypeId(int masterShipId);
}
