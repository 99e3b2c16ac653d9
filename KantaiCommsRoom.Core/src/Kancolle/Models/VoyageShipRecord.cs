namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// A fleet member as it stood at the start or end of a sortie; Slot is 1-based and Warning names a
/// damage, fatigue or supply concern.
/// </summary>
public sealed record VoyageShipRecord(
    int Slot,
    int RosterId,
    int ShipId,
    string Name,
    int Level,
    int CurrentHp,
    int MaxHp,
    int Condition,
    int Fuel,
    int Ammo,
    int FuelCapacity,
    int AmmoCapacity,
    string? Warning)
{
    public int FuelPercent => Percent(Fuel, FuelCapacity);

    public int AmmoPercent => Percent(Ammo, AmmoCapacity);

    /// <summary>
    /// Integer division truncates, e.g. 17 of 35 gives 48. A capacity of zero or less gives 0, and
    /// the result is kept within 0 to 100.
    /// </summary>
    private static int Percent(int value, int capacity) =>
        capacity <= 0 ? 0 : Math.Clamp(value * 100 / capacity, 0, 100);
}
