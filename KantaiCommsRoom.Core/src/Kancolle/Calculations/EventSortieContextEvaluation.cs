namespace KantaiCommsRoom.Core.Kancolle.Calculations;

/// <summary>
/// Inactive goes with IsActive false and a null AreaId.
/// </summary>
public enum EventSortieContextReason
{
    Inactive,
    EventMapListed,
}

/// <summary>
/// A value type, so that the gate can compare evaluations with ==.
/// </summary>
public readonly record struct EventSortieContextEvaluation(bool IsActive, int? AreaId, EventSortieContextReason Reason);
