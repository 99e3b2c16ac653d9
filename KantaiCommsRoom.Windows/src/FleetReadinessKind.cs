namespace KantaiCommsRoom.Windows;

/// <summary>
/// The colour a fleet tab's readiness label takes.
/// </summary>
public enum FleetReadinessKind
{
    Ready,
    Active,
    Warning,
    Recover,
    /// <summary>
    /// SetReadiness also uses the muted brush for any value not listed here.
    /// </summary>
    Muted,
}
