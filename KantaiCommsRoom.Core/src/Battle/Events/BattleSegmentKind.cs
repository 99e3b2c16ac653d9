namespace KantaiCommsRoom.Core.Battle.Events;

/// <summary>
/// Day and Night are battle responses; Supply is the resupply that follows a base air raid or a
/// battle with no battle of its own.
/// </summary>
public enum BattleSegmentKind
{
    Day,
    Night,
    /// <summary>
    /// A Supply segment comes from a resupply, not a battle response.
    /// </summary>
    Supply,
}
