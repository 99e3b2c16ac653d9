/*
 * View models for a fleet-tab display. FleetTabViewModel holds one fleet's text, flags and
 * numbers, and its setters also raise change notifications for the computed properties that depend
 * on them. CombinedFleetSummaryViewModel computes its warning flags from its Fleets list each time
 * they are read, but it does not watch the fleets, so callers must invoke RefreshFleetWarnings
 * after a child flag changes. SortieFleetSectionViewModel pairs a fleet id with a
 * FleetTabViewModel. EnemyPreviewShipViewModel derives HP text, a percentage, a bar brush and a
 * damage label with chip colours from CurrentHp and MaxHp.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using KantaiCommsRoom.Core.Battle.Events;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows;

public sealed partial class FleetTabViewModel : UiBindable
{
    /// <summary>
    /// Static brushes, so every fleet tab shares the same five instances. SetReadiness picks among
    /// them, and readinessBrush starts as the Ready one.
    /// </summary>
    private static readonly Brush ReadinessReadyBrush = BrushFactory.FrozenHex("#8FE08A");
    private static readonly Brush ReadinessActiveBrush = BrushFactory.FrozenHex("#9CEBFA");
    private static readonly Brush ReadinessWarningBrush = BrushFactory.FrozenHex("#F0B560");
    private static readonly Brush ReadinessRecoverBrush = BrushFactory.FrozenHex("#E6D26A");
    private static readonly Brush ReadinessMutedBrush = BrushFactory.FrozenHex("#7C8896");

    /// <summary>
    /// Backing fields for the flag and number properties. The string-valued backing fields, with
    /// their initial display text, are declared at the end of the class.
    /// </summary>
    private bool needsSupply;
    private bool hasSupplyWarning;
    private bool hasHeavyDamageWarning;
    private bool hasSallyWarning;
    private bool isStrikingForce;
    private bool hasAirPower;
    private int airPowerBasic;
    private int airPowerMin;
    private int airPowerMax;
    private bool hasSearchScore;
    private double branchWeight1;
    private double branchWeight2;
    private double branchWeight3;
    private double branchWeight4;
    private double shipLineOfSight;
    private double equipmentLineOfSight;
    private double admiralPenalty;
    private double emptySlotBonus;
    private int? transportPoint;
    private double? nightContactProbability;
    private bool hasFleetStats;
    private int totalFirepower;
    private int totalTorpedo;
    private int totalAntiAir;
    private int totalAntiSubmarine;
    private int totalEvasion;
    private int totalArmor;
    private int totalHp;
    private int totalLineOfSight;
    private int fleetAntiAir;

    public int FleetId { get; set; }
    public string Header { get => header; set => SetProperty(ref header, value); }
    public string Name { get => name; set => SetProperty(ref name, value); }
    public ObservableCollection<ShipRowViewModel> Ships { get; } = [];
    public string ExpeditionText { get => expeditionText; set => SetProperty(ref expeditionText, value); }
    public string SpeedText { get => speedText; set => SetProperty(ref speedText, value); }
    public string AirPowerText { get => airPowerText; set => SetProperty(ref airPowerText, value); }
    public string AirPowerDetailText { get => airPowerDetailText; set => SetProperty(ref airPowerDetailText, value); }
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }
    public string SearchDetailText { get => searchDetailText; set => SetProperty(ref searchDetailText, value); }
    public string ConditionEtaText { get => conditionEtaText; set => SetProperty(ref conditionEtaText, value); }
    public string ConditionEtaToolTip { get => conditionEtaToolTip; set => SetProperty(ref conditionEtaToolTip, value); }
    public bool NeedsSupply { get => needsSupply; set => SetProperty(ref needsSupply, value); }
    public bool HasSupplyWarning { get => hasSupplyWarning; set => SetProperty(ref hasSupplyWarning, value); }
    public bool HasHeavyDamageWarning { get => hasHeavyDamageWarning; set => SetProperty(ref hasHeavyDamageWarning, value); }
    public bool HasSallyWarning { get => hasSallyWarning; set => SetProperty(ref hasSallyWarning, value); }
    public bool IsStrikingForce { get => isStrikingForce; set => SetProperty(ref isStrikingForce, value); }
    /// <summary>
    /// Fixed to false here. CombinedFleetSummaryViewModel exposes the same name returning true, so
    /// the two types can be told apart by this property.
    /// </summary>
    public bool IsCombinedFleet => false;
    public IReadOnlyList<SallyBadgeViewModel> SallyBadges
    {
        get => sallyBadges;
        // The setter is private, so only RefreshSallyBadges can replace the list. It re-raises the
        // two computed badge properties only when SetProperty reports a new value.
        private set
        {
            if (SetProperty(ref sallyBadges, value))
            {
                RaisePropertyChanged(nameof(HasSallyBadges));
                RaisePropertyChanged(nameof(SallyDisplayText));
            }
        }
    }
    public bool HasSallyBadges => SallyBadges.Count > 0;
    /// <summary>
    /// Joins the badge names with "、". An empty badge list yields an empty string.
    /// </summary>
    public string SallyDisplayText => string.Join("、", SallyBadges.Select(static badge => badge.DisplayName));

    /// <summary>
    /// Rebuilds the badges from each ship's SallyArea in Ships order. If the result matches the
    /// current list, the current list is kept, so bindings see no change notification.
    /// </summary>
    public void RefreshSallyBadges(Func<int, ImageSource?>? plateSourceResolver = null)
    {
        IReadOnlyList<SallyBadgeViewModel> next = SallyBadgeViewModel.FromAreas(Ships.Select(static ship => ship.SallyArea), plateSourceResolver: plateSourceResolver);
        // The comparison is positional and checks each pair's DisplayName by ordinal and its
        // PlateSource by reference. The same badges in a new order count as a change. So does a
        // resolver that returns a fresh ImageSource instance on each call, which replaces the list
        // every time.
        if (SallyBadges.Count == next.Count &&
            SallyBadges.Zip(next).All(static pair =>
                string.Equals(pair.First.DisplayName, pair.Second.DisplayName, StringComparison.Ordinal) &&
                ReferenceEquals(pair.First.PlateSource, pair.Second.PlateSource)))
        {
            return;
        }

        SallyBadges = next;
    }
    public string ReadinessText { get => readinessText; set => SetProperty(ref readinessText, value); }
    public Brush ReadinessBrush { get => readinessBrush; set => SetProperty(ref readinessBrush, value); }

    /// <summary>
    /// Sets the text and maps the kind to one of the shared brushes. Any kind not listed, including
    /// an undefined enum value, gets the muted brush.
    /// </summary>
    public void SetReadiness(string text, FleetReadinessKind kind)
    {
        ReadinessText = text;
        ReadinessBrush = kind switch
        {
            FleetReadinessKind.Ready => ReadinessReadyBrush,
            FleetReadinessKind.Active => ReadinessActiveBrush,
            FleetReadinessKind.Warning => ReadinessWarningBrush,
            FleetReadinessKind.Recover => ReadinessRecoverBrush,
            _ => ReadinessMutedBrush,
        };
    }
    public bool HasAirPower { get => hasAirPower; set => SetProperty(ref hasAirPower, value); }
    public int AirPowerBasic { get => airPowerBasic; set => SetProperty(ref airPowerBasic, value); }
    public int AirPowerMin { get => airPowerMin; set => SetProperty(ref airPowerMin, value); }
    public int AirPowerMax { get => airPowerMax; set => SetProperty(ref airPowerMax, value); }
    public bool HasSearchScore { get => hasSearchScore; set => SetProperty(ref hasSearchScore, value); }
    /// <summary>
    /// The four branch weights and the line-of-sight parts are stored and notified one by one.
    /// Setting them does not rewrite SearchText or SearchDetailText; those are assigned separately.
    /// </summary>
    public double BranchWeight1 { get => branchWeight1; set => SetProperty(ref branchWeight1, value); }
    public double BranchWeight2 { get => branchWeight2; set => SetProperty(ref branchWeight2, value); }
    public double BranchWeight3 { get => branchWeight3; set => SetProperty(ref branchWeight3, value); }
    public double BranchWeight4 { get => branchWeight4; set => SetProperty(ref branchWeight4, value); }
    public double ShipLineOfSight { get => shipLineOfSight; set => SetProperty(ref shipLineOfSight, value); }
    public double EquipmentLineOfSight { get => equipmentLineOfSight; set => SetProperty(ref equipmentLineOfSight, value); }
    public double AdmiralPenalty { get => admiralPenalty; set => SetProperty(ref admiralPenalty, value); }
    public double EmptySlotBonus { get => emptySlotBonus; set => SetProperty(ref emptySlotBonus, value); }
    public int? TransportPoint
    {
        get => transportPoint;
        set
        {
            // Re-raises HasTransportPoint and TransportPointText, since both are computed from
            // this value.
            if (SetProperty(ref transportPoint, value))
            {
                RaisePropertyChanged(nameof(HasTransportPoint));
                RaisePropertyChanged(nameof(TransportPointText));
            }
        }
    }
    /// <summary>
    /// The pattern is false for both null and negative values. For example, -1 hides the value with
    /// empty text, while 0 shows "0".
    /// </summary>
    public bool HasTransportPoint => TransportPoint is >= 0;
    /// <summary>
    /// Uses the invariant culture, so the digits never carry culture-specific formatting.
    /// </summary>
    public string TransportPointText => HasTransportPoint ? TransportPoint!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
    public double? NightContactProbability
    {
        get => nightContactProbability;
        set
        {
            // Re-raises the two computed night-contact properties when the probability changes.
            if (SetProperty(ref nightContactProbability, value))
            {
                RaisePropertyChanged(nameof(HasNightContact));
                RaisePropertyChanged(nameof(NightContactText));
            }
        }
    }
    public string NightContactDetail { get => nightContactDetail; set => SetProperty(ref nightContactDetail, value); }
    public bool HasNightContact => NightContactProbability is not null;
    /// <summary>
    /// Null gives empty text. Otherwise FormatProbability receives the value and a second argument
    /// that is true exactly when the probability is 0.
    /// </summary>
    public string NightContactText => NightContactProbability is { } probability
        ? NightContactDisplayText.FormatProbability(probability, probability == 0)
        : string.Empty;
    public bool HasFleetStats { get => hasFleetStats; set => SetProperty(ref hasFleetStats, value); }
    public int TotalFirepower { get => totalFirepower; set => SetProperty(ref totalFirepower, value); }
    public int TotalTorpedo { get => totalTorpedo; set => SetProperty(ref totalTorpedo, value); }
    public int TotalAntiAir { get => totalAntiAir; set => SetProperty(ref totalAntiAir, value); }
    public int TotalAntiSubmarine { get => totalAntiSubmarine; set => SetProperty(ref totalAntiSubmarine, value); }
    public int TotalEvasion { get => totalEvasion; set => SetProperty(ref totalEvasion, value); }
    public int TotalArmor { get => totalArmor; set => SetProperty(ref totalArmor, value); }
    public int TotalHp { get => totalHp; set => SetProperty(ref totalHp, value); }
    public int TotalLineOfSight { get => totalLineOfSight; set => SetProperty(ref totalLineOfSight, value); }
    public int FleetAntiAir
    {
        get => fleetAntiAir;
        set
        {
            // Only a real change re-raises HasFleetAntiAir.
            if (SetProperty(ref fleetAntiAir, value))
                RaisePropertyChanged(nameof(HasFleetAntiAir));
        }
    }

    /// <summary>
    /// True only for positive values, so 0 and negatives both hide the fleet anti-air display.
    /// </summary>
    public bool HasFleetAntiAir => fleetAntiAir > 0;

    /// <summary>
    /// Initial display values shown until callers assign fleet data.
    /// </summary>
    private string header = string.Empty;
    private string name = string.Empty;
    private string expeditionText = "待機";
    private string speedText = "速力 --";
    private string airPowerText = "制空 --";
    private string airPowerDetailText = "制空 basic -- / min -- / max --";
    private string searchText = "索敵 --";
    private string searchDetailText = "索敵(33式) 係数1 -- / 係数2 -- / 係数3 -- / 係数4 --";
    private string conditionEtaText = "--";
    private string conditionEtaToolTip = "cond 49 到達予定は未受信です";
    private IReadOnlyList<SallyBadgeViewModel> sallyBadges = [];
    private string readinessText = "準備完了";
    /// <summary>
    /// Matches the default readinessText. Static fields are initialised before instance fields, so
    /// this is never null.
    /// </summary>
    private Brush readinessBrush = ReadinessReadyBrush;
    private string nightContactDetail = string.Empty;
}

/// <summary>
/// The four warning flags are true when any fleet in Fleets has that flag; an empty list makes them
/// all false. IsStrikingForce is fixed to false.
/// </summary>
public sealed class CombinedFleetSummaryViewModel : UiBindable
{
    public string Title { get => title; set => SetProperty(ref title, value); }
    /// <summary>
    /// Init-only, with a default that is kept unless the caller supplies another value at
    /// construction.
    /// </summary>
    public string Header { get; init; } = "連合艦隊";
    public string TransportText
    {
        get => transportText;
        set
        {
            // Re-raises HasTransport, which is false for null, empty or whitespace-only text.
            if (SetProperty(ref transportText, value))
                RaisePropertyChanged(nameof(HasTransport));
        }
    }
    public bool HasTransport => !string.IsNullOrWhiteSpace(TransportText);
    public IReadOnlyList<FleetTabViewModel> Fleets
    {
        get => fleets;
        set
        {
            // Assigning a new list re-raises the aggregate flags at once. Changes to a flag inside
            // one fleet need an explicit RefreshFleetWarnings call.
            if (SetProperty(ref fleets, value))
                RefreshFleetWarnings();
        }
    }
    public bool NeedsSupply => Fleets.Any(static fleet => fleet.NeedsSupply);
    public bool HasSupplyWarning => Fleets.Any(static fleet => fleet.HasSupplyWarning);
    public bool HasHeavyDamageWarning => Fleets.Any(static fleet => fleet.HasHeavyDamageWarning);
    public bool HasSallyWarning => Fleets.Any(static fleet => fleet.HasSallyWarning);
    public bool IsStrikingForce => false;
    public bool IsCombinedFleet => true;

    private string title = string.Empty;
    private string transportText = string.Empty;
    private IReadOnlyList<FleetTabViewModel> fleets = [];

    /// <summary>
    /// Only raises notifications. The values themselves are recomputed by Any over Fleets when
    /// bindings read them.
    /// </summary>
    public void RefreshFleetWarnings()
    {
        RaisePropertyChanged(nameof(NeedsSupply));
        RaisePropertyChanged(nameof(HasSupplyWarning));
        RaisePropertyChanged(nameof(HasHeavyDamageWarning));
        RaisePropertyChanged(nameof(HasSallyWarning));
    }
}

/// <summary>
/// Pairs a fleet id with its tab view model. Fleet starts as null despite its non-nullable type, so
/// it must be assigned before anything dereferences it.
/// </summary>
public sealed class SortieFleetSectionViewModel : UiBindable
{
    public int FleetId { get => fleetId; set => SetProperty(ref fleetId, value); }
    public FleetTabViewModel Fleet { get => fleet; set => SetProperty(ref fleet, value); }

    private int fleetId;
    private FleetTabViewModel fleet = null!;
}

/// <summary>
/// Identity fields are init-only. Only the HP values and the banner image change after
/// construction, and every HP-derived property is recomputed on read.
/// </summary>
public sealed class EnemyPreviewShipViewModel : UiBindable
{
    /// <summary>
    /// Gradient brushes for the HP bar, one per band chosen in HpBarBrush.
    /// </summary>
    private static readonly Brush HpHealthyBarBrush = BrushFactory.FrozenGradient(77, 190, 112, 131, 224, 153);
    private static readonly Brush HpLightDamageBarBrush = BrushFactory.FrozenGradient(230, 194, 60, 244, 217, 106);
    private static readonly Brush HpModerateBarBrush = BrushFactory.FrozenGradient(217, 139, 52, 240, 176, 82);
    private static readonly Brush HpHeavyBarBrush = BrushFactory.FrozenGradient(223, 84, 75, 242, 129, 116);
    private static readonly Brush HpSunkBarBrush = BrushFactory.FrozenGradient(82, 98, 117, 121, 138, 157);
    /// <summary>
    /// Solid chip backgrounds, keyed by the damage label in DamageStateBackground.
    /// </summary>
    private static readonly Brush DamageChipLightBrush = BrushFactory.FrozenRgb(230, 194, 60);
    private static readonly Brush DamageChipModerateBrush = BrushFactory.FrozenRgb(217, 139, 52);
    private static readonly Brush DamageChipHeavyBrush = BrushFactory.FrozenRgb(224, 75, 68);
    private static readonly Brush DamageChipSunkBrush = BrushFactory.FrozenRgb(82, 98, 117);
    /// <summary>
    /// Dark text for the 小破 and 中破 chips, white text for the others.
    /// </summary>
    private static readonly Brush DamageChipDarkTextBrush = BrushFactory.FrozenRgb(26, 26, 26);
    private static readonly Brush DamageChipLightTextBrush = BrushFactory.FrozenRgb(255, 255, 255);

    private ImageSource? bannerImageSource;
    private int currentHp;
    private int maxHp;

    public string Name { get; init; } = string.Empty;
    public int Slot { get; init; }
    public string FleetRoleLabel { get; init; } = string.Empty;
    public CombatantFleetRole FleetRole { get; init; }
    public string SlotLabel { get; init; } = string.Empty;
    public string? BannerPath { get; init; }
    public int CurrentHp
    {
        get => currentHp;
        set
        {
            // Either HP setter re-raises all eight derived properties through
            // RaiseHpPropertiesChanged.
            if (SetProperty(ref currentHp, value))
                RaiseHpPropertiesChanged();
        }
    }
    public int MaxHp
    {
        get => maxHp;
        set
        {
            if (SetProperty(ref maxHp, value))
                RaiseHpPropertiesChanged();
        }
    }
    public bool HasFleetRoleLabel => !string.IsNullOrWhiteSpace(FleetRoleLabel);
    /// <summary>
    /// When MaxHp is 0 or less, HasHp is false, HpPercent is 0 and HpText shows "--/--".
    /// </summary>
    public bool HasHp => MaxHp > 0;
    /// <summary>
    /// Rounds before clamping, and Math.Round uses round-half-to-even by default. For example,
    /// 37/50 gives 74, 1/8 gives 12.5 and rounds to 12, and 60/50 gives 120, clamped to 100.
    /// </summary>
    public int HpPercent => MaxHp <= 0 ? 0 : Math.Clamp((int)Math.Round(CurrentHp * 100d / MaxHp), 0, 100);
    public string HpText => MaxHp <= 0 ? "--/--" : CurrentHp.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + MaxHp.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Bands on the rounded percent: 76 and up, 51 to 75, 26 to 50, 1 to 25, and 0.
    /// DamageStateLabel uses the exact ratio instead, so the two can differ near a boundary. For
    /// example, 101/400 rounds to 25 and gets the heavy bar, while its ratio of 0.2525 gives 中破.
    /// </summary>
    public Brush HpBarBrush => HpPercent switch
    {
        > 75 => HpHealthyBarBrush,
        > 50 => HpLightDamageBarBrush,
        > 25 => HpModerateBarBrush,
        > 0 => HpHeavyBarBrush,
        _ => HpSunkBarBrush,
    };
    /// <summary>
    /// Checks run in order: no MaxHp gives empty text, CurrentHp of 0 or less gives 撃沈, and the
    /// ratio thresholds are inclusive. For example, 30/40 = 0.75 gives 小破, and anything above 0.75
    /// gives no label.
    /// </summary>
    public string DamageStateLabel => MaxHp <= 0
        ? string.Empty
        : CurrentHp <= 0
            ? "撃沈"
            : ((double)CurrentHp / MaxHp) switch
            {
                <= 0.25 => "大破",
                <= 0.50 => "中破",
                <= 0.75 => "小破",
                _ => string.Empty,
            };
    public bool HasDamageStateLabel => DamageStateLabel.Length > 0;
    /// <summary>
    /// Matches on the exact label strings produced by DamageStateLabel, so the two must stay in
    /// sync. An empty label gets a transparent background.
    /// </summary>
    public Brush DamageStateBackground => DamageStateLabel switch
    {
        "小破" => DamageChipLightBrush,
        "中破" => DamageChipModerateBrush,
        "大破" => DamageChipHeavyBrush,
        "撃沈" => DamageChipSunkBrush,
        _ => Brushes.Transparent,
    };
    public Brush DamageStateForeground => DamageStateLabel is "小破" or "中破"
        ? DamageChipDarkTextBrush
        : DamageChipLightTextBrush;
    /// <summary>
    /// Set independently of BannerPath; nothing in this class loads the image from the path.
    /// </summary>
    public ImageSource? BannerImageSource { get => bannerImageSource; set => SetProperty(ref bannerImageSource, value); }

    /// <summary>
    /// Raised from both HP setters, because every one of these names reads CurrentHp or MaxHp.
    /// </summary>
    private void RaiseHpPropertiesChanged()
    {
        RaisePropertyChanged(nameof(HasHp));
        RaisePropertyChanged(nameof(HpPercent));
        RaisePropertyChanged(nameof(HpText));
        RaisePropertyChanged(nameof(HpBarBrush));
        RaisePropertyChanged(nameof(DamageStateLabel));
        RaisePropertyChanged(nameof(HasDamageStateLabel));
        RaisePropertyChanged(nameof(DamageStateBackground));
        RaisePropertyChanged(nameof(DamageStateForeground));
    }
}
