using System.Globalization;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Names the full art a ship row shows: the ship and whether it is the damaged variant.
/// </summary>
public static class ShipFullArtDisplayKey
{
    /// <summary>
    /// Gives keys such as "183:damaged". IsForShip matches the "183:" prefix, so the colon keeps
    /// ship 18 from matching ship 183.
    /// </summary>
    public static string Create(int shipId, bool moderatelyDamaged) =>
        string.Create(CultureInfo.InvariantCulture, $"{shipId}:{(moderatelyDamaged ? "damaged" : "normal")}");

    /// <summary>
    /// True for either variant of the ship.
    /// </summary>
    public static bool IsForShip(string? key, int shipId) =>
        key is not null && key.StartsWith(string.Create(CultureInfo.InvariantCulture, $"{shipId}:"), StringComparison.Ordinal);
}
