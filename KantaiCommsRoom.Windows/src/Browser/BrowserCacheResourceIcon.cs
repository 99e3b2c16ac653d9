namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// The game's resource and material icons.
/// </summary>
public enum BrowserCacheResourceIcon
{
    Fuel,
    Ammo,
    Steel,
    Bauxite,
    InstantRepair,
    InstantBuild,
    DevelopmentMaterial,
    ImprovementMaterial,
}
