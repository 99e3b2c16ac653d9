namespace KantaiCommsRoom.Windows;

/// <summary>
/// The time a fleet's condition is expected to have recovered.
/// </summary>
public sealed record ConditionRecoveryTargetState(int FleetId, DateTimeOffset Target);
