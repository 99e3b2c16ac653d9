namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Which fleet of a side a combatant is in; the escort is the second fleet of a combined fleet.
/// </summary>
public enum CombatantFleetRole
{
    Main,
    Escort,
    /// <summary>
    /// This alias shares Escort's value; parsing either name yields Escort.
    /// </summary>
    SecondFleet = Escort,
}
