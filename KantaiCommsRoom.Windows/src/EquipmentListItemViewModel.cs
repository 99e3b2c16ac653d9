/*
 * Two display-row types for equipment lists. EquipmentListItemViewModel describes one owned item
 * and is built from an EquipmentInventoryEntry through FromEntry. EquipmentAggregateRowViewModel
 * is filled entirely by its caller through init setters. Every property is init-only, so neither
 * type raises change notifications. The text properties are worked out again on each read from the
 * stored numbers and flags, and range labels come from ListLabels.Range.
 */
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// One row per equipment instance, keyed by InstanceId, while EquipmentId identifies the kind of
/// equipment; its values are fixed once the object initializer finishes.
/// </summary>
public sealed class EquipmentListItemViewModel
{
    public ImageSource? IconSource { get; init; }

    public int InstanceId { get; init; }

    public int EquipmentId { get; init; }

    public int IconType { get; init; }

    public string Name { get; init; } = string.Empty;

    public string CategoryName { get; init; } = string.Empty;

    public int CategoryId { get; init; }

    public int Firepower { get; init; }

    public int Torpedo { get; init; }

    public int Bombing { get; init; }

    public int AntiAir { get; init; }

    public int AntiSubmarine { get; init; }

    public int LineOfSight { get; init; }

    public int Accuracy { get; init; }

    public int Evasion { get; init; }

    public int Armor { get; init; }

    public int Range { get; init; }

    public int ImprovementLevel { get; init; }

    public int AircraftLevel { get; init; }

    /// <summary>
    /// Worked out on every read by passing the numeric Range to ListLabels.Range, so the label
    /// always matches the stored value.
    /// </summary>
    public string RangeText => ListLabels.Range(Range);

    public bool Locked { get; init; }

    /// <summary>
    /// For example, ImprovementLevel 7 gives "★7", while 0 or a negative level gives an empty
    /// string, so the cell shows nothing.
    /// </summary>
    public string ImprovementText => ImprovementLevel > 0 ? $"★{ImprovementLevel}" : string.Empty;

    public string AircraftText => AircraftLevel > 0 ? $"熟{AircraftLevel}" : string.Empty;

    public string LockText => Locked ? "🔒" : string.Empty;

    public string EquippedByShipName { get; init; } = string.Empty;

    /// <summary>
    /// An empty or whitespace-only ship name is treated as unequipped and shows "空き"; any other
    /// name is shown as it is.
    /// </summary>
    public string EquippedText => string.IsNullOrWhiteSpace(EquippedByShipName) ? "空き" : EquippedByShipName;

    /// <summary>
    /// Copies each entry field one-to-one. The icon is passed separately and defaults to null, in
    /// which case IconSource is left null.
    /// </summary>
    public static EquipmentListItemViewModel FromEntry(EquipmentInventoryEntry entry, ImageSource? iconSource = null)
    {
        return new EquipmentListItemViewModel
        {
            IconSource = iconSource,
            InstanceId = entry.InstanceId,
            EquipmentId = entry.EquipmentId,
            IconType = entry.IconType,
            Name = entry.Name,
            CategoryName = entry.CategoryName,
            CategoryId = entry.CategoryId,
            Firepower = entry.Firepower,
            Torpedo = entry.Torpedo,
            Bombing = entry.Bombing,
            AntiAir = entry.AntiAir,
            AntiSubmarine = entry.AntiSubmarine,
            LineOfSight = entry.LineOfSight,
            Accuracy = entry.Accuracy,
            Evasion = entry.Evasion,
            Armor = entry.Armor,
            Range = entry.Range,
            ImprovementLevel = entry.ImprovementLevel,
            AircraftLevel = entry.AircraftLevel,
            Locked = entry.Locked,
            EquippedByShipName = entry.EquippedByShipName
        };
    }
}

/// <summary>
/// A grouped row whose Count, EquippedShips and bonus values are all supplied by the code that
/// builds it; no factory is defined here.
/// </summary>
public sealed class EquipmentAggregateRowViewModel
{
    public ImageSource? IconSource { get; init; }

    public bool Locked { get; init; }

    public string CategoryName { get; init; } = string.Empty;

    public int CategoryId { get; init; }

    public int EquipmentId { get; init; }

    public string Name { get; init; } = string.Empty;

    public int ImprovementLevel { get; init; }

    public int AircraftLevel { get; init; }

    public int Count { get; init; }

    public int Firepower { get; init; }

    public int Torpedo { get; init; }

    public int Bombing { get; init; }

    public int AntiAir { get; init; }

    public int AntiSubmarine { get; init; }

    public int LineOfSight { get; init; }

    public int Accuracy { get; init; }

    public int Evasion { get; init; }

    public int Armor { get; init; }

    public int Range { get; init; }

    /// <summary>
    /// The bonus fields are added to the base stats for display. For example, Firepower 5 with
    /// FirepowerBonus 2 gives FirepowerDisplay 7 and IsFirepowerImproved true.
    /// </summary>
    public int FirepowerBonus { get; init; }

    public int TorpedoBonus { get; init; }

    public int LineOfSightBonus { get; init; }

    public int FirepowerDisplay => Firepower + FirepowerBonus;

    public int TorpedoDisplay => Torpedo + TorpedoBonus;

    public int LineOfSightDisplay => LineOfSight + LineOfSightBonus;

    /// <summary>
    /// Only a positive bonus counts as improved. A negative bonus still lowers the displayed value,
    /// but the flag stays false.
    /// </summary>
    public bool IsFirepowerImproved => FirepowerBonus > 0;

    public bool IsTorpedoImproved => TorpedoBonus > 0;

    public bool IsLineOfSightImproved => LineOfSightBonus > 0;

    public string LockText => Locked ? "🔒" : string.Empty;

    public string ImprovementText => ImprovementLevel > 0 ? $"★{ImprovementLevel}" : string.Empty;

    public string AircraftText => AircraftLevel > 0 ? $"熟{AircraftLevel}" : string.Empty;

    /// <summary>
    /// For example, Count 3 gives "× 3". A count of 0 still gives "× 0" instead of an empty string.
    /// </summary>
    public string CountText => $"× {Count}";

    public string RangeText => ListLabels.Range(Range);

    public string EquippedShips { get; init; } = string.Empty;
}
