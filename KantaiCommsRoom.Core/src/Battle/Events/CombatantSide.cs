namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Friendly is the player's fleet, Friend the NPC fleet that comes to help (友軍), Enemy the enemy.
/// </summary>
public enum CombatantSide
{
    Friendly,
    /// <summary>
    /// Friend, the NPC fleet, is distinct from Friendly, the player's fleet.
    /// </summary>
    Friend,
    Enemy,
}
