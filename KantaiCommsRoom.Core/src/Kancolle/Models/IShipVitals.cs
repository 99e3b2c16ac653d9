namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// The hit points, condition and supply state shared by fleet ships and roster entries.
/// </summary>
public interface IShipVitals
{
    int CurrentHp { get; }

    int MaxHp { get; }

    int Condition { get; }

    int Fuel { get; }

    int Ammo { get; }

    int FuelCapacity { get; }

    int AmmoCapacity { get; }
}

/// <summary>
/// The damage checks use integer multiplication, so there is no rounding. With MaxHp 31, HP 7 is
/// heavy (28 ≤ 31) and HP 8 is not. A MaxHp of 0 never counts as damaged.
/// </summary>
public static class ShipVitalsExtensions
{
    /// <summary>
    /// Heavy damage: at most a quarter of the maximum HP left.
    /// </summary>
    public static bool IsHeavilyDamaged(this IShipVitals ship) =>
        ship.MaxHp > 0 && ship.CurrentHp * 4 <= ship.MaxHp;

    /// <summary>
    /// Moderate damage or worse: at most half of the maximum HP left.
    /// </summary>
    public static bool IsModeratelyDamaged(this IShipVitals ship) =>
        ship.MaxHp > 0 && ship.CurrentHp * 2 <= ship.MaxHp;

    /// <summary>
    /// Light damage or worse: at most three quarters of the maximum HP left.
    /// </summary>
    public static bool IsLightlyDamaged(this IShipVitals ship) =>
        ship.MaxHp > 0 && ship.CurrentHp * 4 <= ship.MaxHp * 3;

    /// <summary>
    /// Either fuel or ammo below capacity is enough.
    /// </summary>
    public static bool NeedsSupply(this IShipVitals ship) =>
        ship.Fuel < ship.FuelCapacity || ship.Ammo < ship.AmmoCapacity;

    /// <summary>
    /// Condition 29 is tired; 30 is not.
    /// </summary>
    public static bool IsTired(this IShipVitals ship) => ship.Condition < 30;
}
