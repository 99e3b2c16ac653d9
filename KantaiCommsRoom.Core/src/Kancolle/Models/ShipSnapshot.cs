/*
 * Holds one ship's state as a positional record that implements IShipVitals; record equality
 * compares the list members by reference, so two snapshots whose slot values match but sit in
 * separate lists are not equal.
 */
namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// Every parameter from ShipTypeId on is optional, so a caller that omits one gets 0, null or
/// false, which reads the same as a real zero or false.
/// </summary>
public sealed record ShipSnapshot(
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
    int Speed,
    string ShipTypeName,
    int LoS,
    string BannerPath,
    IReadOnlyList<int> OnSlots,
    IReadOnlyList<EquipmentSlotSnapshot> EquipmentSlots,
    bool InRepair,
    bool Evacuated,
    int ShipTypeId = 0,
    int ShipClassId = 0,
    long ExperienceToNext = 0,
    int? NextRemodelLevel = null,
    ShipCombatReadiness? CombatReadiness = null,
    int Firepower = 0,
    int Torpedo = 0,
    int AntiAir = 0,
    int Armor = 0,
    int SallyArea = 0,
    IReadOnlyList<int>? MaxOnSlots = null,
    bool Locked = false,
    int AntiSubmarine = 0,
    int Luck = 0,
    int Evasion = 0) : IShipVitals;
