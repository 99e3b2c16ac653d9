/*
 * Immutable records hold a timestamped snapshot of ship entries and equipment entries, each
 * equipment entry carrying its stats, lock flag and holder.
 */
using System.Collections.Generic;

namespace KantaiCommsRoom.Core.Kancolle.Models;

/// <summary>
/// As a record, two entries with equal fields compare equal.
/// </summary>
public sealed record EquipmentInventoryEntry(
    int InstanceId,
    int EquipmentId,
    string Name,
    int CategoryId,
    string CategoryName,
    int IconType,
    int Firepower,
    int Torpedo,
    int Bombing,
    int AntiAir,
    int AntiSubmarine,
    int LineOfSight,
    int Accuracy,
    int Evasion,
    int Armor,
    int Range,
    int ImprovementLevel,
    int AircraftLevel,
    bool Locked,
    int EquippedByRosterId,
    string EquippedByShipName);

/// <summary>
/// Equality compares the two list references, not their contents.
/// </summary>
public sealed record RosterSnapshot(
    System.DateTimeOffset ObservedAt,
    IReadOnlyList<ShipRosterEntry> Ships,
    IReadOnlyList<EquipmentInventoryEntry> Equipment);
