/*
 * Holds the display state of one ship row for WPF binding: raw values such as level, HP,
 * condition, supply, warning, sally area, combat-readiness flags and full-art crop go in through
 * property setters. Each setter stores its value through SetProperty and, only when that call
 * reports a change, raises notifications for the computed texts, brushes and visibility flags that
 * read it. Nearly every display text depends on the placeholder test in IsPlaceholder, so the
 * setters for the fields that test reads, and for fuel and ammo, re-raise the whole group through
 * RaiseDisplayTextProperties. Setting Warning also drives the damage and evacuation overlay
 * through UpdateStatusOverlay. ApplyCombatReadiness and ApplyFullArt set related groups in one
 * call, and their Clear methods reset them. All brushes are static, shared by every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

public sealed partial class ShipRowViewModel : UiBindable
{
    private string bannerPath = string.Empty;
    private ImageSource? bannerImageSource;
    private ImageSource? fullArtImageSource;
    private int fullArtFaceX;
    private int fullArtFaceY;
    private int fullArtFaceW;
    private int fullArtFaceH;
    private string name = string.Empty;
    private int rosterId;
    private int level;
    private int currentHp;
    /// <summary>
    /// Starts at 1 rather than 0, so a new row with level 0 and HP 0 already meets the MaxHp &lt;=
    /// 1 part of IsPlaceholder and becomes a placeholder as soon as Warning is set to "未受信".
    /// </summary>
    private int maxHp = 1;
    private int condition;
    private int speed;
    private long experienceToNext;
    private int? nextRemodelLevel;
    private int fuelPercent;
    private int ammoPercent;
    private string warning = string.Empty;
    private int sallyArea;
    private ImageSource? sallyPlateSource;
    private string aircraftText = string.Empty;
    private bool hasAircraft;
    private string akashiRepairText = string.Empty;
    private string nozakiSupplyText = string.Empty;
    private string statusOverlayKey = string.Empty;
    private ImageSource? statusIconSource;
    private string statusOverlayText = string.Empty;
    /// <summary>
    /// Both overlay brushes start as the same static brushes the default branch of
    /// UpdateStatusOverlay assigns, so a new row already matches the no-status state without a call
    /// to that method.
    /// </summary>
    private Brush statusUnderlayBrush = OverlayTransparentBrush;
    private Brush statusBadgeBrush = TransparentBadgeBrush;
    private double statusUnderlayOpacity;
    private double statusLabelOpacity;
    private bool isModerateDamageOverlay;
    private bool isHeavyDamageOverlay;
    /// <summary>
    /// Starts as a shared empty array rather than null, so bindings that enumerate the slots always
    /// get a list.
    /// </summary>
    private IReadOnlyList<EquipmentSlotViewModel> equipmentSlots = Array.Empty<EquipmentSlotViewModel>();
    private bool openingAsw;
    private bool antiAirCutIn;
    private int? rocketBarrageProbability;
    private ImageSource? openingAswIconSource;
    private ImageSource? antiAirCutInIconSource;
    private ImageSource? rocketBarrageIconSource;
    private string openingAswDetail = string.Empty;
    private string antiAirCutInDetail = string.Empty;
    private string rocketBarrageDetail = string.Empty;
    /// <summary>
    /// Null means there is no contact value and hides the line (HasNightContact); 0 is a real value
    /// that ApplyCombatReadiness stores when contact is disabled.
    /// </summary>
    private double? nightContactProbability;
    private string nightContactDetail = string.Empty;
    private int weightedAntiAir;
    private int nightBattlePower;
    private int firepower;
    private int torpedo;
    private int antiAir;
    private int armor;
    private int antiSubmarine;
    private int luck;

    public ImageSource? BannerImageSource
    {
        get => bannerImageSource;
        set
        {
            // ShowAvatarFallback reads this field, so it is re-raised whenever the banner image
            // changes, including when it is cleared to null.
            if (SetProperty(ref bannerImageSource, value))
            {
                OnPropertyChanged(nameof(ShowAvatarFallback));
            }
        }
    }

    public bool ShowAvatarFallback => bannerImageSource is null;

    public string BannerPath
    {
        get => bannerPath;
        set => SetProperty(ref bannerPath, value);
    }

    public ImageSource? FullArtImageSource
    {
        get => fullArtImageSource;
        set
        {
            if (SetProperty(ref fullArtImageSource, value))
            {
                OnPropertyChanged(nameof(HasFullArt));
            }
        }
    }

    public int FullArtFaceX
    {
        get => fullArtFaceX;
        set
        {
            if (SetProperty(ref fullArtFaceX, value))
            {
                OnPropertyChanged(nameof(HasFullArt));
            }
        }
    }

    public int FullArtFaceY
    {
        get => fullArtFaceY;
        set => SetProperty(ref fullArtFaceY, value);
    }

    public int FullArtFaceW
    {
        get => fullArtFaceW;
        set
        {
            if (SetProperty(ref fullArtFaceW, value))
            {
                OnPropertyChanged(nameof(HasFullArt));
            }
        }
    }

    public int FullArtFaceH
    {
        get => fullArtFaceH;
        set
        {
            if (SetProperty(ref fullArtFaceH, value))
            {
                OnPropertyChanged(nameof(HasFullArt));
            }
        }
    }

    /// <summary>
    /// All four conditions must hold. For example, ApplyFullArt(image, 10, 20, 0, 80) leaves this
    /// false because the face width is 0. A change in placeholder state reaches this flag through
    /// RaiseDisplayTextProperties, not through the full-art setters.
    /// </summary>
    public bool HasFullArt =>
        !IsPlaceholder
        && fullArtImageSource is not null
        && fullArtFaceW > 0
        && fullArtFaceH > 0;

    public int RosterId
    {
        get => rosterId;
        set => SetProperty(ref rosterId, value);
    }

    public string Name
    {
        get => name;
        set
        {
            // AvatarText takes its first character from Name, so it is re-raised with it.
            if (SetProperty(ref name, value))
            {
                RaisePropertyChanged(nameof(AvatarText));
            }
        }
    }

    public int Level
    {
        get => level;
        set
        {
            // Level feeds LevelText and remodel readiness, and it is one of the fields
            // IsPlaceholder checks. Because of that, a change here can flip every
            // placeholder-gated text, so the whole display group is re-raised.
            if (SetProperty(ref level, value))
            {
                RaiseDisplayTextProperties();
            }
        }
    }

    public int CurrentHp
    {
        get => currentHp;
        set
        {
            // CurrentHp feeds the HP percent, text and both HP brushes, and is part of the
            // placeholder test, hence the full refresh.
            if (SetProperty(ref currentHp, value))
            {
                RaiseDisplayTextProperties();
            }
        }
    }

    public int MaxHp
    {
        get => maxHp;
        set
        {
            // MaxHp is the divisor for HpPercent and the HP brushes and part of the placeholder
            // test, hence the full refresh.
            if (SetProperty(ref maxHp, value))
            {
                RaiseDisplayTextProperties();
            }
        }
    }

    public int Condition
    {
        get => condition;
        set
        {
            // Condition feeds the cond texts, ConditionBrush, ConditionColor and ConditionSparkle,
            // all of which are in the display group.
            if (SetProperty(ref condition, value))
            {
                RaiseDisplayTextProperties();
            }
        }
    }

    public int Speed
    {
        get => speed;
        set
        {
            // Only SpeedText is re-raised here. The placeholder part of SpeedText is refreshed by
            // the other setters through RaiseDisplayTextProperties.
            if (SetProperty(ref speed, value))
            {
                RaisePropertyChanged(nameof(SpeedText));
            }
        }
    }

    public long ExperienceToNext
    {
        get => experienceToNext;
        set
        {
            if (SetProperty(ref experienceToNext, value))
            {
                RaisePropertyChanged(nameof(NextLevelText));
            }
        }
    }

    public int? NextRemodelLevel
    {
        get => nextRemodelLevel;
        set
        {
            // Readiness compares this value with Level, so Level changes reach these same three
            // properties through RaiseDisplayTextProperties.
            if (SetProperty(ref nextRemodelLevel, value))
            {
                RaisePropertyChanged(nameof(HasNextRemodelLevel));
                RaisePropertyChanged(nameof(NextRemodelText));
                RaisePropertyChanged(nameof(NextRemodelBrush));
            }
        }
    }

    public int FuelPercent
    {
        get => fuelPercent;
        set
        {
            if (SetProperty(ref fuelPercent, value))
            {
                RaiseDisplayTextProperties();
            }
        }
    }

    public int AmmoPercent
    {
        get => ammoPercent;
        set
        {
            if (SetProperty(ref ammoPercent, value))
            {
                RaiseDisplayTextProperties();
            }
        }
    }

    public string Warning
    {
        get => warning;
        set
        {
            if (SetProperty(ref warning, value))
            {
                // The overlay properties are recomputed from the new Warning first. Then the
                // display group is re-raised, because Warning is also part of the placeholder test
                // and feeds WarningText.
                UpdateStatusOverlay();
                RaiseDisplayTextProperties();
            }
        }
    }

    public int SallyArea
    {
        get => sallyArea;
        set
        {
            // Zero or a negative area hides the badge. ShowSallyPlateSource depends on the area as
            // well as the plate image, so both setters raise it.
            if (SetProperty(ref sallyArea, value))
            {
                RaisePropertyChanged(nameof(HasSallyBadge));
                RaisePropertyChanged(nameof(SallyDisplayName));
                RaisePropertyChanged(nameof(SallyBadgeText));
                RaisePropertyChanged(nameof(SallyBadgeBrush));
                RaisePropertyChanged(nameof(ShowSallyPlateSource));
            }
        }
    }

    public bool HasSallyBadge => SallyArea > 0;

    /// <summary>
    /// SallyDisplayName and SallyBadgeText make the same call on the shared resolver instance, so
    /// for a given area they return the same text.
    /// </summary>
    public string SallyDisplayName => DefaultSallyAreaLabelResolver.Instance.GetDisplayName(SallyArea);

    public string SallyBadgeText => DefaultSallyAreaLabelResolver.Instance.GetDisplayName(SallyArea);

    public Brush SallyBadgeBrush =>
        DefaultSallyAreaLabelResolver.Instance.GetBadgeBrush(SallyArea);

    public ImageSource? SallyPlateSource
    {
        get => sallyPlateSource;
        set
        {
            if (SetProperty(ref sallyPlateSource, value))
            {
                RaisePropertyChanged(nameof(HasSallyPlateSource));
                RaisePropertyChanged(nameof(ShowSallyPlateSource));
            }
        }
    }

    public bool HasSallyPlateSource => SallyPlateSource is not null;

    /// <summary>
    /// A plate shows only with a positive area and a loaded image. For example, area 0 with a plate
    /// already loaded keeps this false while HasSallyPlateSource stays true.
    /// </summary>
    public bool ShowSallyPlateSource => HasSallyBadge && SallyPlateSource is not null;

    /// <summary>
    /// 出撃海域の表示名が読み込まれたときに海域テキストだけ再描画する。
    /// </summary>
    public void RefreshSallyDisplayName()
    {
        // Only the two text properties are raised here. The area itself has not changed, so the
        // badge flag, brush and plate visibility stay as they were.
        RaisePropertyChanged(nameof(SallyDisplayName));
        RaisePropertyChanged(nameof(SallyBadgeText));
    }

    public string AircraftText
    {
        get => aircraftText;
        set => SetProperty(ref aircraftText, value);
    }

    public bool HasAircraft
    {
        get => hasAircraft;
        set => SetProperty(ref hasAircraft, value);
    }

    public string AkashiRepairText
    {
        get => akashiRepairText;
        set
        {
            // HasAkashiRepairText also depends on the placeholder state, which reaches it through
            // RaiseDisplayTextProperties. The same holds for the supply text below.
            if (SetProperty(ref akashiRepairText, value))
            {
                RaisePropertyChanged(nameof(HasAkashiRepairText));
            }
        }
    }

    public string NozakiSupplyText
    {
        get => nozakiSupplyText;
        set
        {
            if (SetProperty(ref nozakiSupplyText, value))
            {
                RaisePropertyChanged(nameof(HasNozakiSupplyText));
            }
        }
    }

    public string StatusOverlayKey
    {
        get => statusOverlayKey;
        // The status overlay properties have private setters and are assigned by
        // UpdateStatusOverlay from Warning. The key decides HasStatusOverlay, and together with
        // the icon it decides ShowStatusOverlayFallback.
        private set
        {
            if (SetProperty(ref statusOverlayKey, value))
            {
                RaisePropertyChanged(nameof(HasStatusOverlay));
                RaisePropertyChanged(nameof(ShowStatusOverlayFallback));
            }
        }
    }

    public ImageSource? StatusIconSource
    {
        get => statusIconSource;
        set
        {
            // When an overlay key is set, either the icon or the text fallback is shown, depending
            // on whether this source is null.
            if (SetProperty(ref statusIconSource, value))
            {
                RaisePropertyChanged(nameof(HasStatusIcon));
                RaisePropertyChanged(nameof(ShowStatusOverlayFallback));
            }
        }
    }

    public bool HasStatusIcon => statusIconSource is not null;

    /// <summary>
    /// Plain auto-property that raises no change notification, so a binding to it won't see later
    /// assignments.
    /// </summary>
    public ShipStatusIcon? StatusIconKind { get; set; }

    public bool ShowStatusOverlayFallback => HasStatusOverlay && statusIconSource is null;

    public string StatusOverlayText
    {
        get => statusOverlayText;
        private set => SetProperty(ref statusOverlayText, value);
    }

    public Brush StatusBadgeBrush
    {
        get => statusBadgeBrush;
        private set => SetProperty(ref statusBadgeBrush, value);
    }

    public Brush StatusUnderlayBrush
    {
        get => statusUnderlayBrush;
        private set => SetProperty(ref statusUnderlayBrush, value);
    }

    public double StatusUnderlayOpacity
    {
        get => statusUnderlayOpacity;
        private set => SetProperty(ref statusUnderlayOpacity, value);
    }

    public double StatusLabelOpacity
    {
        get => statusLabelOpacity;
        private set => SetProperty(ref statusLabelOpacity, value);
    }

    /// <summary>
    /// UpdateStatusOverlay sets at most one of the two damage flags to true. RetriggerStatusOverlay
    /// toggles whichever one is set.
    /// </summary>
    public bool IsModerateDamageOverlay
    {
        get => isModerateDamageOverlay;
        private set => SetProperty(ref isModerateDamageOverlay, value);
    }

    public bool IsHeavyDamageOverlay
    {
        get => isHeavyDamageOverlay;
        private set => SetProperty(ref isHeavyDamageOverlay, value);
    }

    public IReadOnlyList<EquipmentSlotViewModel> EquipmentSlots
    {
        get => equipmentSlots;
        set => SetProperty(ref equipmentSlots, value);
    }

    public bool OpeningAsw
    {
        get => openingAsw;
        set
        {
            // Each readiness setter re-raises its icon/fallback pair and HasCombatReadiness, which
            // ORs the three flags.
            if (SetProperty(ref openingAsw, value))
            {
                RaisePropertyChanged(nameof(ShowOpeningAswIcon));
                RaisePropertyChanged(nameof(ShowOpeningAswFallback));
                RaisePropertyChanged(nameof(HasCombatReadiness));
            }
        }
    }

    public bool AntiAirCutIn
    {
        get => antiAirCutIn;
        set
        {
            if (SetProperty(ref antiAirCutIn, value))
            {
                RaisePropertyChanged(nameof(ShowAntiAirCutInIcon));
                RaisePropertyChanged(nameof(ShowAntiAirCutInFallback));
                RaisePropertyChanged(nameof(HasCombatReadiness));
            }
        }
    }

    public int? RocketBarrageProbability
    {
        get => rocketBarrageProbability;
        set
        {
            // Null means no rocket barrage. Any number, including 0, shows the badge and appears
            // in RocketBarrageBadgeText.
            if (SetProperty(ref rocketBarrageProbability, value))
            {
                RaisePropertyChanged(nameof(HasRocketBarrage));
                RaisePropertyChanged(nameof(ShowRocketBarrageIcon));
                RaisePropertyChanged(nameof(ShowRocketBarrageFallback));
                RaisePropertyChanged(nameof(RocketBarrageBadgeText));
                RaisePropertyChanged(nameof(HasCombatReadiness));
            }
        }
    }

    public ImageSource? OpeningAswIconSource
    {
        get => openingAswIconSource;
        set
        {
            // Changing an icon source only swaps between the icon and the fallback. It does not
            // change HasCombatReadiness, which reads the flags alone.
            if (SetProperty(ref openingAswIconSource, value))
            {
                RaisePropertyChanged(nameof(ShowOpeningAswIcon));
                RaisePropertyChanged(nameof(ShowOpeningAswFallback));
            }
        }
    }

    public ImageSource? AntiAirCutInIconSource
    {
        get => antiAirCutInIconSource;
        set
        {
            if (SetProperty(ref antiAirCutInIconSource, value))
            {
                RaisePropertyChanged(nameof(ShowAntiAirCutInIcon));
                RaisePropertyChanged(nameof(ShowAntiAirCutInFallback));
            }
        }
    }

    public ImageSource? RocketBarrageIconSource
    {
        get => rocketBarrageIconSource;
        set
        {
            if (SetProperty(ref rocketBarrageIconSource, value))
            {
                RaisePropertyChanged(nameof(ShowRocketBarrageIcon));
                RaisePropertyChanged(nameof(ShowRocketBarrageFallback));
            }
        }
    }

    public string OpeningAswDetail
    {
        get => openingAswDetail;
        set => SetProperty(ref openingAswDetail, value);
    }

    public string AntiAirCutInDetail
    {
        get => antiAirCutInDetail;
        set => SetProperty(ref antiAirCutInDetail, value);
    }

    public string RocketBarrageDetail
    {
        get => rocketBarrageDetail;
        set => SetProperty(ref rocketBarrageDetail, value);
    }

    public double? NightContactProbability
    {
        get => nightContactProbability;
        set
        {
            if (SetProperty(ref nightContactProbability, value))
            {
                RaisePropertyChanged(nameof(HasNightContact));
                RaisePropertyChanged(nameof(NightContactText));
            }
        }
    }

    public string NightContactDetail
    {
        get => nightContactDetail;
        set => SetProperty(ref nightContactDetail, value);
    }

    /// <summary>
    /// 表示用の確率文字列。値が無い場合は空文字。
    /// </summary>
    public string NightContactText
    {
        get
        {
            if (nightContactProbability is null)
            {
                return string.Empty;
            }

            var value = nightContactProbability.Value;
            // The second argument tells FormatProbability that the value is exactly zero.
            // ApplyCombatReadiness stores 0 when contact is disabled by the combined main fleet,
            // and any rate that is itself 0 takes the same path.
            return NightContactDisplayText.FormatProbability(value, value == 0d);
        }
    }

    public bool HasNightContact => nightContactProbability is not null;

    /// <summary>
    /// Any of the three special-attack badges is shown; night contact has its own line.
    /// </summary>
    public bool HasCombatReadiness => OpeningAsw || AntiAirCutIn || HasRocketBarrage;

    public bool HasRocketBarrage => RocketBarrageProbability is not null;

    /// <summary>
    /// For each badge, the icon and fallback flags below are exclusive. When the badge is on,
    /// exactly one of them is true, depending on whether its icon is loaded; when it is off, both
    /// are false.
    /// </summary>
    public bool ShowOpeningAswIcon => OpeningAsw && openingAswIconSource is not null;

    public bool ShowAntiAirCutInIcon => AntiAirCutIn && antiAirCutInIconSource is not null;

    public bool ShowRocketBarrageIcon =>
        RocketBarrageProbability is not null && rocketBarrageIconSource is not null;

    public bool ShowOpeningAswFallback => OpeningAsw && openingAswIconSource is null;

    public bool ShowAntiAirCutInFallback => AntiAirCutIn && antiAirCutInIconSource is null;

    public bool ShowRocketBarrageFallback =>
        RocketBarrageProbability is not null && rocketBarrageIconSource is null;

    /// <summary>
    /// For example, a probability of 35 gives "対空噴進 35%". Null gives the bare label, but
    /// HasRocketBarrage is false in that case, so the badge stays hidden.
    /// </summary>
    public string RocketBarrageBadgeText =>
        RocketBarrageProbability is { } value
            ? $"対空噴進 {value}%"
            : "対空噴進";

    /// <summary>
    /// 加重対空値。0 は非対象。
    /// </summary>
    public int WeightedAntiAir
    {
        get => weightedAntiAir;
        set
        {
            if (SetProperty(ref weightedAntiAir, value))
            {
                RaisePropertyChanged(nameof(HasWeightedAntiAir));
            }
        }
    }

    /// <summary>
    /// 夜戦攻撃力。0 は値なし。
    /// </summary>
    public int NightBattlePower
    {
        get => nightBattlePower;
        set
        {
            if (SetProperty(ref nightBattlePower, value))
            {
                RaisePropertyChanged(nameof(HasNightBattlePower));
            }
        }
    }

    /// <summary>
    /// Only positive values count, so 0 and negative inputs both hide the weighted anti-air and
    /// night power values.
    /// </summary>
    public bool HasWeightedAntiAir => weightedAntiAir > 0;

    public bool HasNightBattlePower => nightBattlePower > 0;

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

    /// <summary>
    /// 対潜値。
    /// </summary>
    public int AntiSubmarine
    {
        get => antiSubmarine;
        set => SetProperty(ref antiSubmarine, value);
    }

    public int Luck
    {
        get => luck;
        set => SetProperty(ref luck, value);
    }

    /// <summary>
    /// Refreshed through RaiseDisplayTextProperties, since it only mirrors the placeholder state.
    /// </summary>
    public bool ShowCombatStats =>
        !IsPlaceholder;

    /// <summary>
    /// Assigns every readiness property through its own setter, so each raises notifications only
    /// when its value really changes, and a repeated call with the same arguments raises nothing.
    /// The trailing optional parameters default to "no value", so a caller that omits them clears
    /// weighted anti-air, night power and night contact.
    /// </summary>
    public void ApplyCombatReadiness(
        bool openingAswReady,
        ImageSource? openingAswIcon,
        string openingAswTip,
        bool antiAirCutInReady,
        ImageSource? antiAirCutInIcon,
        string antiAirCutInTip,
        int? rocketBarrageRate,
        ImageSource? rocketBarrageIcon,
        string rocketBarrageTip,
        int weightedAntiAirValue = 0,
        int nightBattlePowerValue = 0,
        double? nightContactRate = null,
        int nightScoutCount = 0,
        bool nightContactDisabledByCombinedMainFleet = false)
    {
        OpeningAsw = openingAswReady;
        OpeningAswIconSource = openingAswIcon;
        OpeningAswDetail = openingAswTip;
        AntiAirCutIn = antiAirCutInReady;
        AntiAirCutInIconSource = antiAirCutInIcon;
        AntiAirCutInDetail = antiAirCutInTip;
        RocketBarrageProbability = rocketBarrageRate;
        RocketBarrageIconSource = rocketBarrageIcon;
        RocketBarrageDetail = rocketBarrageTip;
        WeightedAntiAir = weightedAntiAirValue;
        NightBattlePower = nightBattlePowerValue;
        // A null rate stays null and hides the line. Otherwise the disabled flag wins: rate 0.6
        // with the flag set stores 0, and without it stores 0.6.
        NightContactProbability = nightContactRate is null
            ? null
            : (nightContactDisabledByCombinedMainFleet ? 0d : nightContactRate);
        // The detail is built from the original rate even when the stored probability was forced
        // to 0, with the scout count and disabled flag passed along. For example, rate 0.6 with
        // the flag set gives FormatDetail(0.6, count, true).
        NightContactDetail = nightContactRate is { } detailRate
            ? NightContactDisplayText.FormatDetail(detailRate, nightScoutCount, nightContactDisabledByCombinedMainFleet)
            : string.Empty;
    }

    public void ClearCombatReadiness()
    {
        // Only the nine required arguments are passed, so the optional defaults also reset
        // weighted anti-air, night power and night contact.
        ApplyCombatReadiness(false, null, string.Empty, false, null, string.Empty, null, null, string.Empty);
    }

    public void ApplyFullArt(ImageSource? source, int faceX, int faceY, int faceW, int faceH)
    {
        // The source is set before the face box, so HasFullArt can be raised several times during
        // one call as each setter reports its change.
        FullArtImageSource = source;
        FullArtFaceX = faceX;
        FullArtFaceY = faceY;
        FullArtFaceW = faceW;
        FullArtFaceH = faceH;
    }

    public void ClearFullArt()
    {
        ApplyFullArt(null, 0, 0, 0, 0);
        // FullArtKey has no notification and is not touched by ApplyFullArt, so clearing has to
        // reset it separately.
        FullArtKey = string.Empty;
    }

    /// <summary>
    /// AppliedBannerPath and FullArtKey are plain auto-properties with no change notification.
    /// AppliedBannerPath has no initializer, so it starts as null.
    /// </summary>
    public string AppliedBannerPath { get; set; }

    public string FullArtKey { get; set; } = string.Empty;

    public int HpPercent
    {
        get
        {
            // A zero or negative MaxHp returns 0 instead of dividing by it.
            if (MaxHp <= 0 || IsPlaceholder)
            {
                return 0;
            }

            // For example, 31 / 45 = 68.9 rounds to 69. Math.Round rounds midpoints to even by
            // default, so 1 / 8 = 12.5 gives 12.
            return (int)Math.Round((double)CurrentHp / MaxHp * 100.0);
        }
    }

    public string LevelText => IsPlaceholder ? "Lv --" : "Lv " + Level;

    public bool HasAkashiRepairText =>
        !IsPlaceholder && !string.IsNullOrWhiteSpace(AkashiRepairText);

    public bool HasNozakiSupplyText =>
        !IsPlaceholder && !string.IsNullOrWhiteSpace(NozakiSupplyText);

    public string HpText => IsPlaceholder ? "-- / --" : CurrentHp + " / " + MaxHp;

    public Brush HpBrush
    {
        get
        {
            if (IsPlaceholder)
            {
                return HpMutedBrush;
            }

            // Sunk or zero HP is always heavy, even before the ratio is taken.
            if (CurrentHp <= 0)
            {
                return HpHeavyBrush;
            }

            // Math.Max(1, MaxHp) keeps the divisor positive. For example, 11 / 44 = 0.25 gives the
            // heavy brush, 12 / 44 (about 0.27) gives moderate, and 23 / 44 (about 0.52) gives
            // healthy. The bar brush below uses the same thresholds, and the two must stay in
            // step.
            var ratio = (double)CurrentHp / Math.Max(1, MaxHp);
            return ratio <= 0.25 ? HpHeavyBrush : ratio <= 0.50 ? HpModerateBrush : HpHealthyBrush;
        }
    }

    public Brush HpBarBrush
    {
        get
        {
            if (IsPlaceholder)
            {
                return HpMutedBarBrush;
            }

            if (CurrentHp <= 0)
            {
                return HpHeavyBarBrush;
            }

            // Same ratio and cut-offs as HpBrush, but it picks the bar brushes instead.
            var ratio = (double)CurrentHp / Math.Max(1, MaxHp);
            return ratio <= 0.25 ? HpHeavyBarBrush : ratio <= 0.50 ? HpModerateBarBrush : HpHealthyBarBrush;
        }
    }

    public string AvatarText
    {
        get
        {
            // Trim runs first, so a name of only spaces counts as empty. The "未受信" check and the
            // ordinal "I" or "V" prefix checks also fall back to "艦".
            var text = Name.Trim();
            if (string.IsNullOrEmpty(text) ||
                text.Contains("未受信", StringComparison.Ordinal) ||
                text.StartsWith("I", StringComparison.Ordinal) ||
                text.StartsWith("V", StringComparison.Ordinal))
            {
                return "艦";
            }

            // Takes the first UTF-16 code unit of the trimmed name.
            return text.Substring(0, 1);
        }
    }

    public Brush AvatarBrush => NeutralAvatarBrush;

    public string ConditionText => IsPlaceholder ? "cond --" : "cond " + Condition;

    public string SpeedText => IsPlaceholder ? "速力 --" : "速力 " + FleetFormat.FormatFleetSpeed(Speed);

    public string NextLevelText =>
        IsPlaceholder
            ? "-- exp"
            : ExperienceToNext.ToString(CultureInfo.InvariantCulture) + " exp";

    /// <summary>
    /// The `is &gt; 0` pattern is false for null, so a missing or non-positive remodel level hides
    /// the field.
    /// </summary>
    public bool HasNextRemodelLevel => !IsPlaceholder && NextRemodelLevel is > 0;

    public string NextRemodelText
    {
        get
        {
            if (NextRemodelLevel is not > 0)
            {
                return string.Empty;
            }

            // For example, with remodel level 70, Level 75 gives "可能" and Level 50 gives "Lv 70".
            // This text is not placeholder-gated; HasNextRemodelLevel is what hides it.
            return Level >= NextRemodelLevel.Value
                ? "可能"
                : "Lv " + NextRemodelLevel.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The null-forgiving access is only reached after HasNextRemodelLevel has confirmed a positive
    /// value, because &amp;&amp; short-circuits.
    /// </summary>
    public Brush NextRemodelBrush =>
        HasNextRemodelLevel && Level >= NextRemodelLevel!.Value
            ? RemodelReadyBrush
            : RemodelNormalBrush;

    public string ConditionValueText =>
        IsPlaceholder ? "--" : Condition.ToString(CultureInfo.InvariantCulture);

    public Brush ConditionBrush
    {
        get
        {
            if (IsPlaceholder)
            {
                return CondMutedBrush;
            }

            // Arms are tested top-down. For example, 50 gives sparkle, 49 gives good, 30 gives
            // normal, and 19 or any negative value gives danger.
            return Condition switch
            {
                >= 50 => CondSparkleBrush,
                >= 40 => CondGoodBrush,
                >= 30 => CondNormalBrush,
                >= 20 => CondTiredBrush,
                _ => CondDangerBrush,
            };
        }
    }

    /// <summary>
    /// 現在の cond 値に対応する表示色。<see cref="ConditionBrush"/> が単色でない場合は白。
    /// </summary>
    public Color ConditionColor => (ConditionBrush as SolidColorBrush)?.Color ?? Colors.White;

    /// <summary>
    /// Uses the same 50 threshold as the sparkle arm of ConditionBrush.
    /// </summary>
    public bool ConditionSparkle => !IsPlaceholder && Condition >= 50;

    public string SupplyText => IsPlaceholder ? "燃 -- / 弾 --" : "燃 " + FuelPercent + "% / 弾 " + AmmoPercent + "%";

    public string FuelText => IsPlaceholder ? "燃料 --" : "燃料 " + FuelPercent + "%";

    public string AmmoText => IsPlaceholder ? "弾薬 --" : "弾薬 " + AmmoPercent + "%";

    /// <summary>
    /// Empty or whitespace-only warnings show a full-width dash instead of a blank.
    /// </summary>
    public string WarningText => string.IsNullOrWhiteSpace(Warning) ? "－" : Warning;

    public bool HasStatusOverlay => !string.IsNullOrWhiteSpace(StatusOverlayKey);

    /// <summary>
    /// All four must hold, and the warning must equal "未受信" exactly under ordinal comparison. A row
    /// at level 0 with a different warning is therefore not a placeholder.
    /// </summary>
    private bool IsPlaceholder =>
        Level <= 0 &&
        CurrentHp == 0 &&
        MaxHp <= 1 &&
        string.Equals(Warning, "未受信", StringComparison.Ordinal);

    /// <summary>
    /// Re-raises every computed property that reads IsPlaceholder, Level, HP, condition, supply,
    /// remodel or Warning. A new property that depends on any of these must be added here, or its
    /// bindings will go stale.
    /// </summary>
    private void RaiseDisplayTextProperties()
    {
        RaisePropertyChanged(nameof(LevelText));
        RaisePropertyChanged(nameof(HpPercent));
        RaisePropertyChanged(nameof(HpText));
        RaisePropertyChanged(nameof(HpBrush));
        RaisePropertyChanged(nameof(HpBarBrush));
        RaisePropertyChanged(nameof(ConditionText));
        RaisePropertyChanged(nameof(SpeedText));
        RaisePropertyChanged(nameof(NextLevelText));
        RaisePropertyChanged(nameof(HasNextRemodelLevel));
        RaisePropertyChanged(nameof(NextRemodelText));
        RaisePropertyChanged(nameof(NextRemodelBrush));
        RaisePropertyChanged(nameof(ConditionValueText));
        RaisePropertyChanged(nameof(ConditionBrush));
        RaisePropertyChanged(nameof(ConditionColor));
        RaisePropertyChanged(nameof(ConditionSparkle));
        RaisePropertyChanged(nameof(SupplyText));
        RaisePropertyChanged(nameof(FuelText));
        RaisePropertyChanged(nameof(AmmoText));
        RaisePropertyChanged(nameof(WarningText));
        RaisePropertyChanged(nameof(HasAkashiRepairText));
        RaisePropertyChanged(nameof(HasNozakiSupplyText));
        RaisePropertyChanged(nameof(ShowCombatStats));
        RaisePropertyChanged(nameof(HasFullArt));
    }

    /// <summary>
    /// 状態エフェクトを先頭から再生し直す。中/大破で状態が変化しなかった
    /// 再同期でもエフェクトを再開したいときに各行で呼ぶ。
    /// </summary>
    public void RetriggerStatusOverlay()
    {
        // Setting the flag false and then true raises two change notifications, so a binding that
        // starts the effect on the true transition sees it again. Flags that are already false are
        // left alone.
        if (isModerateDamageOverlay)
        {
            IsModerateDamageOverlay = false;
            IsModerateDamageOverlay = true;
        }

        if (isHeavyDamageOverlay)
        {
            IsHeavyDamageOverlay = false;
            IsHeavyDamageOverlay = true;
        }
    }

    private void UpdateStatusOverlay()
    {
        // The switch compares whole strings ordinally, so "未受信", an empty warning, or " 大破" with a
        // leading space all take the default branch and clear the overlay.
        switch (Warning)
        {
            // Evacuation shows a badge and underlay but sets neither damage flag, so no damage
            // effect runs.
            case "退避":
                StatusOverlayKey = "evacuated-label";
                StatusOverlayText = "退避";
                StatusBadgeBrush = EvacuatedBadgeBrush;
                StatusUnderlayBrush = EvacuatedOverlayBrush;
                StatusUnderlayOpacity = 0.5;
                StatusLabelOpacity = 0.5;
                IsModerateDamageOverlay = false;
                IsHeavyDamageOverlay = false;
                break;

            // Heavy damage sets only the heavy flag and clears the moderate one, which keeps the
            // two flags exclusive.
            case "大破":
                StatusOverlayKey = "damage-heavy-label";
                StatusOverlayText = "大破";
                StatusBadgeBrush = HeavyBadgeBrush;
                StatusUnderlayBrush = HeavyDamageOverlayBrush;
                StatusUnderlayOpacity = 0.7;
                StatusLabelOpacity = 0.75;
                IsModerateDamageOverlay = false;
                IsHeavyDamageOverlay = true;
                break;

            // Moderate damage sets only the moderate flag and clears the heavy one.
            case "中破":
                StatusOverlayKey = "damage-moderate-label";
                StatusOverlayText = "中破";
                StatusBadgeBrush = ModerateBadgeBrush;
                StatusUnderlayBrush = ModerateDamageOverlayBrush;
                StatusUnderlayOpacity = 0.5;
                StatusLabelOpacity = 0.6;
                IsModerateDamageOverlay = true;
                IsHeavyDamageOverlay = false;
                break;

            default:
                // Clears the key, which hides the overlay and its fallback, and sets both
                // opacities to 0.
                StatusOverlayKey = string.Empty;
                StatusOverlayText = string.Empty;
                StatusBadgeBrush = TransparentBadgeBrush;
                StatusUnderlayBrush = OverlayTransparentBrush;
                StatusUnderlayOpacity = 0;
                StatusLabelOpacity = 0;
                IsModerateDamageOverlay = false;
                IsHeavyDamageOverlay = false;
                break;
        }
    }

    // 行ごとに生成せず、凍結済みのブラシを全行で共有する。
    private static readonly Brush NeutralAvatarBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x2E, 0x38, 0x44);
    private static readonly Brush CondSparkleBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xF2, 0xE8, 0x5C);
    private static readonly Brush CondGoodBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x5A, 0xC8, 0x78);
    private static readonly Brush CondNormalBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x46, 0x8F, 0x5C);
    private static readonly Brush CondTiredBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xE3, 0xA8, 0x48);
    private static readonly Brush CondDangerBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xEF, 0x6B, 0x5C);
    private static readonly Brush CondMutedBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x98, 0xA6, 0xB8);
    /// <summary>
    /// The HP text brushes here and the HP bar brushes below form parallel sets that HpBrush and
    /// HpBarBrush select with the same thresholds.
    /// </summary>
    private static readonly Brush HpHealthyBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x5A, 0xC8, 0x78);
    private static readonly Brush HpModerateBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xF2, 0xC9, 0x4C);
    private static readonly Brush HpHeavyBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xEF, 0x6B, 0x5C);
    private static readonly Brush HpMutedBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x60, 0x71, 0x84);
    private static readonly Brush HpHealthyBarBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenGradient(0x4D, 0xBE, 0x70, 0x83, 0xE0, 0x99);
    private static readonly Brush HpModerateBarBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenGradient(0xDB, 0xA9, 0x3B, 0xF5, 0xD7, 0x67);
    private static readonly Brush HpHeavyBarBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenGradient(0xDF, 0x54, 0x4B, 0xF2, 0x81, 0x74);
    private static readonly Brush HpMutedBarBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenGradient(0x52, 0x62, 0x75, 0x79, 0x8A, 0x9D);
    private static readonly Brush RemodelNormalBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xDD, 0xE7, 0xF2);
    private static readonly Brush RemodelReadyBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x5A, 0xC8, 0x78);
    /// <summary>
    /// Used as the underlay in the no-status state, where StatusUnderlayOpacity is also 0.
    /// </summary>
    private static readonly Brush OverlayTransparentBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x00, 0x00, 0x00);
    private static readonly Brush ModerateDamageOverlayBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x8F, 0x1D, 0x24);
    private static readonly Brush HeavyDamageOverlayBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x4A, 0x07, 0x10);
    private static readonly Brush EvacuatedOverlayBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x30, 0x32, 0x36);
    private static readonly Brush ModerateBadgeBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xD8, 0x76, 0x2A);
    private static readonly Brush HeavyBadgeBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0xCF, 0x2D, 0x2D);
    private static readonly Brush EvacuatedBadgeBrush = KantaiCommsRoom.Windows.Common.BrushFactory.FrozenRgb(0x4A, 0x6A, 0x88);
    /// <summary>
    /// Badge brush for the no-status state, assigned by the default branch of UpdateStatusOverlay
    /// and used as the field's initial value.
    /// </summary>
    private static readonly Brush TransparentBadgeBrush = KantaiCommsRoom.Windows.Common.BrushFactory.Frozen(Colors.Transparent);
}
