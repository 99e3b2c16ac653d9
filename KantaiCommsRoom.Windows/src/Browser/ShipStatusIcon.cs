namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// The game's status icons a ship row can show over its banner.
/// </summary>
public enum ShipStatusIcon
{
    /// <summary>
    /// Values run from 0 to 5 in this order; reordering renumbers them.
    /// </summary>
    Evacuated,
    Repair,
    Expedition,
    HeavyDamage,
    ModerateDamage,
    LightDamage,
}
