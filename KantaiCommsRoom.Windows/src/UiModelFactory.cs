/*
 * Copies a ShipSnapshot into a ShipRowViewModel for display, turning raw counts into percentages,
 * an aircraft text, equipment slot view models with tooltips, a single warning label and combat
 * readiness indicators with icons. FromShipSnapshot creates a fresh row and hands it to
 * ApplyShipSnapshot, which can also be called again and again on an existing row. Icons come only
 * from the optional resolver callback, keyed by an int icon type; without it every icon is null.
 * The equipment slot array is replaced only when its content differs from the row's current slots,
 * so an unchanged list keeps its existing instance.
 */
namespace KantaiCommsRoom.Windows;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KantaiCommsRoom.Core.Kancolle.Models;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfBrushConverter = System.Windows.Media.BrushConverter;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfFontWeight = System.Windows.FontWeight;
using WpfThickness = System.Windows.Thickness;
using WpfMatrix = System.Windows.Media.Matrix;
using WpfRect = System.Windows.Rect;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

public static class UiModelFactory
{
    /// <summary>
    /// Icon types passed to the resolver for the OpeningAsw and AntiAirCutIn indicators; the rocket
    /// barrage icon type comes in as a parameter instead.
    /// </summary>
    private const int OpeningAswIconType = 17;
    private const int AntiAirCutInIconType = 16;

    /// <summary>
    /// showEvacuation and nightContactDisabledByCombinedMainFleet keep their false defaults here,
    /// so rows built this way never show the evacuation label.
    /// </summary>
    public static ShipRowViewModel FromShipSnapshot(
        ShipSnapshot ship,
        System.Windows.Media.ImageSource bannerImageSource,
        Func<int, System.Windows.Media.ImageSource?>? equipmentIconResolver = null,
        int rocketBarrageIconType = 0,
        System.Windows.Media.ImageSource? sallyPlateSource = null)
    {
        var row = new ShipRowViewModel();
        ApplyShipSnapshot(row, ship, bannerImageSource, equipmentIconResolver: equipmentIconResolver,
            rocketBarrageIconType: rocketBarrageIconType, sallyPlateSource: sallyPlateSource);
        return row;
    }

    public static void ApplyShipSnapshot(
        ShipRowViewModel row,
        ShipSnapshot ship,
        System.Windows.Media.ImageSource bannerImageSource,
        bool showEvacuation = false,
        Func<int, System.Windows.Media.ImageSource?>? equipmentIconResolver = null,
        int rocketBarrageIconType = 0,
        System.Windows.Media.ImageSource? sallyPlateSource = null,
        bool nightContactDisabledByCombinedMainFleet = false)
    {
        row.BannerImageSource = bannerImageSource;
        row.BannerPath = ship.BannerPath;
        row.RosterId = ship.RosterId;
        row.Name = ship.Name;
        row.Level = ship.Level;
        row.CurrentHp = ship.CurrentHp;
        row.MaxHp = ship.MaxHp;
        row.Condition = ship.Condition;
        row.Speed = ship.Speed;
        row.ExperienceToNext = ship.ExperienceToNext;
        row.NextRemodelLevel = ship.NextRemodelLevel;
        // Example: 7 fuel of 15 capacity is 46.67 percent, rounded to 47.
        row.FuelPercent = Percent(ship.Fuel, ship.FuelCapacity);
        row.AmmoPercent = Percent(ship.Ammo, ship.AmmoCapacity);
        row.SallyArea = ship.SallyArea;
        // The plate image is set only for a positive sally area; otherwise it is cleared even when
        // a source was passed.
        row.SallyPlateSource = ship.SallyArea > 0 ? sallyPlateSource : null;
        row.AircraftText = BuildAircraftText(ship.OnSlots, ship.MaxOnSlots);
        // A null MaxOnSlots counts as having no aircraft maximums, so only current counts decide
        // in that case.
        row.HasAircraft = ship.OnSlots.Any(slot => slot > 0) || ship.MaxOnSlots?.Any(slot => slot > 0) == true;
        var equipmentSlots = ship.EquipmentSlots.Select(slot =>
            ToEquipmentSlot(slot, equipmentIconResolver))
            .ToArray();
        // EquipmentSlotsEqual compares the displayed fields and compares icons by reference, so
        // the collection is reassigned only when something differs.
        if (!EquipmentSlotsEqual(row.EquipmentSlots, equipmentSlots))
        {
            row.EquipmentSlots = equipmentSlots;
        }
        // Both texts are reset to empty on every call, whatever they held before.
        row.AkashiRepairText = string.Empty;
        row.NozakiSupplyText = string.Empty;
        row.Warning = BuildWarning(ship, showEvacuation);
        // A null CombatReadiness falls back to ShipCombatReadiness.None.
        var readiness = ship.CombatReadiness ?? ShipCombatReadiness.None;
        // An icon is requested only when its indicator applies: OpeningAsw or AntiAirCutIn true,
        // or a rocket barrage probability present with a positive rocketBarrageIconType; otherwise
        // null is passed.
        row.ApplyCombatReadiness(
            readiness.OpeningAsw,
            readiness.OpeningAsw ? equipmentIconResolver?.Invoke(OpeningAswIconType) : null,
            readiness.OpeningAswDetail,
            readiness.AntiAirCutIn,
            readiness.AntiAirCutIn ? equipmentIconResolver?.Invoke(AntiAirCutInIconType) : null,
            readiness.AntiAirCutInDetail,
            readiness.RocketBarrageProbability,
            readiness.RocketBarrageProbability.HasValue && rocketBarrageIconType > 0
                ? equipmentIconResolver?.Invoke(rocketBarrageIconType)
                : null,
            readiness.RocketBarrageDetail,
            readiness.WeightedAntiAir,
            readiness.NightBattlePower,
            readiness.NightContactProbability,
            readiness.NightScoutCount,
            nightContactDisabledByCombinedMainFleet);
        row.Firepower = ship.Firepower;
        row.Torpedo = ship.Torpedo;
        row.AntiAir = ship.AntiAir;
        row.Armor = ship.Armor;
        row.AntiSubmarine = ship.AntiSubmarine;
        row.Luck = ship.Luck;
    }

    /// <summary>
    /// Returns "-" when both lists are empty and joins the current counts when there are no
    /// maximums. Otherwise a slot is written as on/max only where max is positive and differs from
    /// on. Example: on [18,0,12] and max [18,4,12] give "18/0/4/12", because only the middle slot
    /// differs.
    /// </summary>
    private static string BuildAircraftText(
        IReadOnlyList<int> onSlots,
        IReadOnlyList<int>? maxOnSlots)
    {
        var maxCount = maxOnSlots?.Count ?? 0;
        var count = Math.Max(onSlots.Count, maxCount);
        if (count == 0)
        {
            return "-";
        }
        if (maxOnSlots is null || maxCount == 0)
        {
            return string.Join("/", onSlots);
        }

        var hasVisibleMaximum = false;
        for (var index = 0; index < count; index++)
        {
            // An index past the end of either list reads as zero, so the shorter list is padded up
            // to the longer one's length.
            var on = index < onSlots.Count ? onSlots[index] : 0;
            var max = index < maxOnSlots.Count ? maxOnSlots[index] : 0;
            hasVisibleMaximum |= max > 0 && on != max;
        }
        // With every slot at its maximum, only the current counts are joined.
        if (!hasVisibleMaximum)
        {
            return string.Join("/", onSlots);
        }

        return string.Join("/", Enumerable.Range(0, count).Select(index =>
        {
            var on = index < onSlots.Count ? onSlots[index] : 0;
            var max = index < maxOnSlots.Count ? maxOnSlots[index] : 0;
            return max > 0 && on != max
                ? on.ToString(CultureInfo.InvariantCulture)
                    + "/"
                    + max.ToString(CultureInfo.InvariantCulture)
                : on.ToString(CultureInfo.InvariantCulture);
        }));
    }

    /// <summary>
    /// An empty slot is marked unfilled and gets no icon, even when a resolver is given.
    /// </summary>
    private static EquipmentSlotViewModel ToEquipmentSlot(
        EquipmentSlotSnapshot slot,
        Func<int, System.Windows.Media.ImageSource?>? iconResolver) =>
        new()
        {
            IsFilled = !slot.IsEmpty,
            IsExSlot = slot.IsExSlot,
            Name = slot.Name,
            ImprovementLevel = slot.ImprovementLevel,
            AircraftLevel = slot.AircraftLevel,
            AircraftCount = slot.AircraftCount,
            IconType = slot.IconType,
            IconSource = slot.IsEmpty ? null : iconResolver?.Invoke(slot.IconType),
            ToolTipText = BuildEquipmentToolTip(slot)
        };

    /// <summary>
    /// Counts must match first; then each position compares every displayed field, with names and
    /// tooltips compared ordinally.
    /// </summary>
    private static bool EquipmentSlotsEqual(
        IReadOnlyList<EquipmentSlotViewModel> current,
        IReadOnlyList<EquipmentSlotViewModel> next)
    {
        if (current.Count != next.Count)
        {
            return false;
        }
        for (var index = 0; index < current.Count; index++)
        {
            var left = current[index];
            var right = next[index];
            if (left.IsFilled != right.IsFilled
                || left.IsExSlot != right.IsExSlot
                || !string.Equals(left.Name, right.Name, StringComparison.Ordinal)
                || left.ImprovementLevel != right.ImprovementLevel
                || left.AircraftLevel != right.AircraftLevel
                || left.AircraftCount != right.AircraftCount
                || left.IconType != right.IconType
                || !ReferenceEquals(left.IconSource, right.IconSource)
                || !string.Equals(left.ToolTipText, right.ToolTipText, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The ex-slot prefix always comes first. An empty slot gets a fixed label and nothing more;
    /// otherwise the name is followed by the improvement level, aircraft level and aircraft count,
    /// each only when positive. Example: improvement 3, aircraft level 0 and count 0 give the name
    /// plus " ★3".
    /// </summary>
    private static string BuildEquipmentToolTip(EquipmentSlotSnapshot slot)
    {
        var exPrefix = slot.IsExSlot ? "[補強] " : string.Empty;
        if (slot.IsEmpty)
        {
            return exPrefix + "（空きスロット）";
        }
        var text = exPrefix + slot.Name;
        if (slot.ImprovementLevel > 0)
        {
            text += $" ★{slot.ImprovementLevel}";
        }
        if (slot.AircraftLevel > 0)
        {
            text += $" 熟練{slot.AircraftLevel}";
        }
        if (slot.AircraftCount > 0)
        {
            text += $" 搭載{slot.AircraftCount}";
        }
        return text;
    }

    /// <summary>
    /// Clamped to 0..100, so a value above capacity shows 100; a zero or negative max gives 0
    /// rather than dividing by zero.
    /// </summary>
    private static int Percent(int value, int max) =>
        max > 0 ? Math.Clamp((int)Math.Round(value / (double)max * 100), 0, 100) : 0;

    /// <summary>
    /// Returns exactly one label, the first that applies in this order: evacuation (only with
    /// showEvacuation), repair, HP at or below zero, heavy damage, moderate damage, supply,
    /// fatigue, then the sally area name, else empty. A heavily damaged ship under repair therefore
    /// shows only the repair label.
    /// </summary>
    private static string BuildWarning(ShipSnapshot ship, bool showEvacuation)
    {
        if (showEvacuation && ship.Evacuated)
        {
            return "退避";
        }
        if (ship.InRepair)
        {
            return "入渠";
        }
        if (ship.CurrentHp <= 0)
        {
            return "要確認";
        }
        if (ship.IsHeavilyDamaged())
        {
            return "大破";
        }
        if (ship.IsModeratelyDamaged())
        {
            return "中破";
        }
        if (ship.NeedsSupply())
        {
            return "補給";
        }
        if (ship.IsTired())
        {
            return "疲労";
        }
        // At the lowest priority, a positive sally area shows its display name from the shared
        // resolver instance.
        return ship.SallyArea is > 0
            ? DefaultSallyAreaLabelResolver.Instance.GetDisplayName(ship.SallyArea)
            : string.Empty;
    }
}
