namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// The player's fleets as the harbor last showed them, for battle parsing.
/// </summary>
public interface IBattleFleetContextResolver
{
    int ResolveCombinedFleetType();

    /// <summary>
    /// fleetId is the player's fleet number, not an index.
    /// </summary>
    IReadOnlyList<int> GetFleetShipRosterIds(int fleetId);
}
