namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// How a prepared update is brought into effect: not at all, or by the distribution package
/// manager applying it and restarting the app.
/// </summary>
public enum AppUpdateRestartMode
{
    /// <summary>
    /// This is the enum's zero value, so an unset mode means no restart step.
    /// </summary>
    None,
    DistributionPackage,
}
