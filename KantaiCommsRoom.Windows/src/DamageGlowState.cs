namespace KantaiCommsRoom.Windows;

/// <summary>
/// The glow around the game area: none, caution (moderate damage or a ship near sinking) or
/// warning (heavy damage).
/// </summary>
public enum DamageGlowState
{
    /// <summary>
    /// None is the enum's default value, so an unset state draws no glow.
    /// </summary>
    None,
    Caution,
    Warning
}
