/*
 * A mutable ship-roster row that notifies bindings through the SetProperty and
 * RaisePropertyChanged members it inherits from UiBindable. FromEntry creates a row and fills it
 * through UpdateFromEntry, and calling UpdateFromEntry again refreshes an existing row in place.
 * The computed texts (HpText, SpeedText, RangeText, LockText, SallyText, RemodelText) have no
 * backing field. Their source setters therefore raise an extra notification for them whenever
 * SetProperty returns true. Status is not copied from the entry but built by BuildStatus, which
 * picks the first matching condition in a fixed priority order.
 */
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Backing fields are written only through SetProperty in the property setters, so each change goes
/// through the base-class notification path.
/// </summary>
public sealed class ShipListItemViewModel : UiBindable
{
    private ImageSource? bannerImageSource;
    private int rosterId;
    private int shipId;
    private string name = string.Empty;
    private string yomi = string.Empty;
    private string typeName = string.Empty;
    private int shipTypeId;
    private int level;
    private long experience;
    private long experienceToNext;
    /// <summary>
    /// Null is passed straight through from the entry and means no next remodel level is recorded.
    /// </summary>
    private int? nextRemodelLevel;
    private int condition;
    private int currentHp;
    private int maxHp;
    private int firepower;
    private int torpedo;
    private int antiAir;
    private int armor;
    private int evasion;
    private int antiSubmarine;
    private int lineOfSight;
    private int luck;
    private int speed;
    private int range;
    private bool locked;
    private int sallyArea;
    private bool canRemodel;
    private bool canEquipDaihatsu;
    private string status = string.Empty;
    private string fleetName = string.Empty;
    private string equipmentSummary = string.Empty;

    public ImageSource? BannerImageSource
    {
        get => bannerImageSource;
        set => SetProperty(ref bannerImageSource, value);
    }

    public int RosterId
    {
        get => rosterId;
        set => SetProperty(ref rosterId, value);
    }

    public int ShipId
    {
        get => shipId;
        set => SetProperty(ref shipId, value);
    }

    public string Name
    {
        get => name;
        set => SetProperty(ref name, value);
    }

    public string Yomi
    {
        get => yomi;
        set => SetProperty(ref yomi, value);
    }

    public string TypeName
    {
        get => typeName;
        set => SetProperty(ref typeName, value);
    }

    public int ShipTypeId
    {
        get => shipTypeId;
        set => SetProperty(ref shipTypeId, value);
    }

    public int Level
    {
        get => level;
        set => SetProperty(ref level, value);
    }

    public long Experience
    {
        get => experience;
        set => SetProperty(ref experience, value);
    }

    public long ExperienceToNext
    {
        get => experienceToNext;
        set => SetProperty(ref experienceToNext, value);
    }

    public int? NextRemodelLevel
    {
        get => nextRemodelLevel;
        set => SetProperty(ref nextRemodelLevel, value);
    }

    public int Condition
    {
        get => condition;
        set => SetProperty(ref condition, value);
    }

    public int CurrentHp
    {
        get => currentHp;
        set
        {
            // HpText depends on both CurrentHp and MaxHp, so both setters raise it. Without this,
            // a binding to HpText would keep showing the old value after either number changed.
            if (SetProperty(ref currentHp, value))
            {
                RaisePropertyChanged(nameof(HpText));
            }
        }
    }

    public int MaxHp
    {
        get => maxHp;
        set
        {
            if (SetProperty(ref maxHp, value))
            {
                RaisePropertyChanged(nameof(HpText));
            }
        }
    }

    public int Firepower
    {
        get => firepower;
        set => SetProperty(ref firepower, value);
    }

    public int Torpedo
    {
        get => torpedo;
        set => SetProperty(ref torpedo, value);
    }

    public int AntiAir
    {
        get => antiAir;
        set => SetProperty(ref antiAir, value);
    }

    public int Armor
    {
        get => armor;
        set => SetProperty(ref armor, value);
    }

    public int Evasion
    {
        get => evasion;
        set => SetProperty(ref evasion, value);
    }

    public int AntiSubmarine
    {
        get => antiSubmarine;
        set => SetProperty(ref antiSubmarine, value);
    }

    public int LineOfSight
    {
        get => lineOfSight;
        set => SetProperty(ref lineOfSight, value);
    }

    public int Luck
    {
        get => luck;
        set => SetProperty(ref luck, value);
    }

    public int Speed
    {
        get => speed;
        set
        {
            // SpeedText and RangeText are formatted on read, so their notifications are raised
            // only when the numeric value actually changes.
            if (SetProperty(ref speed, value))
            {
                RaisePropertyChanged(nameof(SpeedText));
            }
        }
    }

    public int Range
    {
        get => range;
        set
        {
            if (SetProperty(ref range, value))
            {
                RaisePropertyChanged(nameof(RangeText));
            }
        }
    }

    public bool Locked
    {
        get => locked;
        set
        {
            if (SetProperty(ref locked, value))
            {
                RaisePropertyChanged(nameof(LockText));
            }
        }
    }

    public int SallyArea
    {
        get => sallyArea;
        set
        {
            if (SetProperty(ref sallyArea, value))
            {
                RaisePropertyChanged(nameof(SallyText));
            }
        }
    }

    public bool CanRemodel
    {
        get => canRemodel;
        set
        {
            if (SetProperty(ref canRemodel, value))
            {
                RaisePropertyChanged(nameof(RemodelText));
            }
        }
    }

    public bool CanEquipDaihatsu
    {
        get => canEquipDaihatsu;
        set => SetProperty(ref canEquipDaihatsu, value);
    }

    /// <summary>
    /// Shows "可" when CanRemodel is true and an empty string otherwise; the CanRemodel setter
    /// raises its notification.
    /// </summary>
    public string RemodelText => CanRemodel ? "可" : string.Empty;

    /// <summary>
    /// For example, CurrentHp 30 and MaxHp 45 give "30/45".
    /// </summary>
    public string HpText => $"{CurrentHp}/{MaxHp}";

    public string SpeedText => FleetFormat.FormatFleetSpeed(Speed);

    public string RangeText => ListLabels.Range(Range);

    public string LockText => Locked ? "🔒" : string.Empty;

    /// <summary>
    /// Read through the shared DefaultSallyAreaLabelResolver.Instance on every access. Changes
    /// inside the resolver do not set SallyArea, so they raise no notification on their own.
    /// </summary>
    public string SallyText => DefaultSallyAreaLabelResolver.Instance.GetDisplayName(SallyArea);

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public string FleetName
    {
        get => fleetName;
        set => SetProperty(ref fleetName, value);
    }

    public string EquipmentSummary
    {
        get => equipmentSummary;
        set => SetProperty(ref equipmentSummary, value);
    }

    /// <summary>
    /// Raises a SallyText notification without changing SallyArea, so bindings re-read the label
    /// from the resolver.
    /// </summary>
    public void RefreshSallyDisplayName()
    {
        RaisePropertyChanged(nameof(SallyText));
    }

    public static ShipListItemViewModel FromEntry(ShipRosterEntry entry, ImageSource? bannerImageSource)
    {
        var item = new ShipListItemViewModel();
        item.UpdateFromEntry(entry, bannerImageSource);
        return item;
    }

    /// <summary>
    /// Each setter raises notifications only on a real change, so refreshing a row with identical
    /// data stays quiet. If both HP values change, HpText is raised twice, once from each setter.
    /// </summary>
    public void UpdateFromEntry(ShipRosterEntry entry, ImageSource? bannerImageSource)
    {
        BannerImageSource = bannerImageSource;
        RosterId = entry.RosterId;
        ShipId = entry.ShipId;
        Name = entry.Name;
        Yomi = entry.Yomi;
        TypeName = entry.ShipTypeName;
        ShipTypeId = entry.ShipTypeId;
        Level = entry.Level;
        Experience = entry.Experience;
        ExperienceToNext = entry.ExperienceToNext;
        NextRemodelLevel = entry.NextRemodelLevel;
        Condition = entry.Condition;
        CurrentHp = entry.CurrentHp;
        MaxHp = entry.MaxHp;
        Firepower = entry.Firepower;
        Torpedo = entry.Torpedo;
        AntiAir = entry.AntiAir;
        Armor = entry.Armor;
        Evasion = entry.Evasion;
        AntiSubmarine = entry.AntiSubmarine;
        LineOfSight = entry.LineOfSight;
        Luck = entry.Luck;
        Speed = entry.Speed;
        Range = entry.Range;
        Locked = entry.Locked;
        SallyArea = entry.SallyArea;
        CanRemodel = entry.CanRemodel;
        CanEquipDaihatsu = entry.CanEquipDaihatsu;
        // Worked out from the entry on each update, not copied, so it reflects the current damage,
        // repair, supply and fatigue state.
        Status = BuildStatus(entry);
        FleetName = entry.FleetName;
        EquipmentSummary = entry.EquipmentSummary;
    }

    /// <summary>
    /// The first matching condition wins, so order matters. For example, a heavily damaged ship
    /// that is also in repair shows "大破", not "入渠". If nothing matches, the result is an empty
    /// string.
    /// </summary>
    private static string BuildStatus(ShipRosterEntry entry)
    {
        // Damage checks run only when MaxHp is positive. When MaxHp is 0, they are skipped and
        // evaluation falls through to the repair check.
        if (entry.MaxHp > 0)
        {
            // With a positive MaxHp, a CurrentHp of 0 or below returns "要確認" before any damage
            // state is considered.
            if (entry.CurrentHp <= 0)
            {
                return "要確認";
            }

            if (entry.IsHeavilyDamaged())
            {
                return "大破";
            }

            if (entry.IsModeratelyDamaged())
            {
                return "中破";
            }
        }

        if (entry.InRepair)
        {
            return "入渠";
        }

        if (entry.NeedsSupply())
        {
            return "補給";
        }

        if (entry.IsTired())
        {
            return "疲労";
        }

        return string.Empty;
    }
}
