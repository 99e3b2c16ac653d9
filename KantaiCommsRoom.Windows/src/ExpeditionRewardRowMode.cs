namespace KantaiCommsRoom.Windows;

/// <summary>
/// Catalog lists every reward; Success and GreatSuccess list what that outcome brings.
/// </summary>
public enum ExpeditionRewardRowMode
{
    /// <summary>
    /// Catalog is the default value, so an unset mode lists every reward.
    /// </summary>
    Catalog,
    Success,
    GreatSuccess,
}
