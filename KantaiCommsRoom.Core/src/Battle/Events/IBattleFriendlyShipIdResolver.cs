namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// The master ship id of the ship in a fleet's slot (0-based), for battle parsing.
/// </summary>
public interface IBattleFriendlyShipIdResolver
{
    /// <summary>
    /// Slot is 0-based here, unlike the 1-based CombatantRef.Slot, and the result may be null.
    /// </summary>
    int? ResolveFriendlyShipId(int fleetId, int slot);
}
