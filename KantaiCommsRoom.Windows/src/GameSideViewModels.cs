/*
 * View models that a WPF side panel binds to, covering equipment slots, quest rows, expedition
 * lists, fleet choices and detail, and dock and air base rows. The plain classes use init-only
 * properties and work out their display values on read, so they are built once with final data.
 * The UiBindable-derived classes store state in backing fields and update it through SetProperty.
 * When SetProperty reports a change, they also raise notifications for any computed property that
 * depends on that field, so the view re-reads it. Brushes and colour chips are static and shared
 * by every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows;

/// <summary>装備スロット 1 枠ぶんの表示。</summary>
public sealed class EquipmentSlotViewModel
{
    /// <summary>
    /// Created once per type and shared by every slot, so building many slot rows adds no brushes.
    /// </summary>
    private static readonly Brush FilledBrush = BrushFactory.FrozenRgb(86, 199, 218);
    private static readonly Brush ExFilledBrush = BrushFactory.FrozenRgb(90, 200, 120);
    private static readonly Brush EmptyBrush = BrushFactory.FrozenRgb(60, 71, 84);

    public string Name { get; init; } = string.Empty;
    public bool IsFilled { get; init; }
    public bool IsExSlot { get; init; }
    public int ImprovementLevel { get; init; }
    /// <summary>機種別熟練度の ★ 相当（艦載機のみ。0 は非表示）。</summary>
    public int AircraftLevel { get; init; }
    public string ToolTipText { get; init; } = string.Empty;
    public int AircraftCount { get; init; }
    public int IconType { get; init; }

    /// <summary>装備アイコン。装備 ID が解決できる時だけ。</summary>
    public ImageSource? IconSource { get; init; }

    /// <summary>
    /// Emptiness is checked before the extra-slot flag, so an empty extra slot still gets
    /// EmptyBrush and never the green extra-slot colour.
    /// </summary>
    public Brush MarkerBrush =>
        !IsFilled ? EmptyBrush : IsExSlot ? ExFilledBrush : FilledBrush;

    public double MarkerOpacity => IsFilled ? 1.0 : 0.35;
    public bool HasIcon => IconSource is not null;
    public bool ShowExBadge => IsExSlot;

    public string DisplayName => IsFilled ? Name : "（空きスロット）";
    /// <summary>
    /// Every Has* flag below requires IsFilled, so leftover numbers on an empty slot are never
    /// shown. For example, an ImprovementLevel of 4 on a filled slot gives "★4".
    /// </summary>
    public bool HasImprovement => IsFilled && ImprovementLevel > 0;
    public string ImprovementText => HasImprovement ? "★" + ImprovementLevel : string.Empty;

    public bool HasAircraftLevel => IsFilled && AircraftLevel > 0;
    public string AircraftLevelText => HasAircraftLevel ? "熟練" + AircraftLevel : string.Empty;

    public bool HasAircraftCount => IsFilled && AircraftCount > 0;
    public string AircraftCountText => HasAircraftCount ? "搭載" + AircraftCount : string.Empty;

    /// <summary>
    /// True when at least one of improvement, proficiency or aircraft count would produce text, so
    /// the view can hide the whole second line otherwise.
    /// </summary>
    public bool HasDetailLine => HasImprovement || HasAircraftLevel || HasAircraftCount;
}

/// <summary>
/// Only IsExpanded raises change notifications; every other settable property here is a plain
/// auto-property, so those values must be set before the row is bound or the view will not see
/// later edits.
/// </summary>
public sealed class QuestRowViewModel : UiBindable
{
    private bool isExpanded;
    /// <summary>
    /// Builds a non-searchable row with zero progress to fill a list slot before real quest data
    /// exists; the badge defaults to the waiting word.
    /// </summary>
    public static QuestRowViewModel Placeholder(string name, string badge = "待機") => new()
    {
        Name = name,
        Badge = badge,
        ProgressPercent = 0,
        CanSearch = false
    };

    public string Name { get; set; } = string.Empty;
    public int QuestId { get; set; }
    public string Marker { get; set; } = string.Empty;
    public string Badge { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public bool HasMarker => !string.IsNullOrWhiteSpace(Marker);
    public bool HasStatusText => !string.IsNullOrWhiteSpace(StatusText);
    public bool IsCompleted { get; set; }
    public int ProgressPercent { get; set; }
    /// <summary>サーバーが返した進捗だけのパーセント。数値の内訳では上書きしない。</summary>
    public int ServerProgressPercent { get; set; }
    public string DetailText { get; set; } = string.Empty;

    public IReadOnlyList<QuestProgressRowViewModel> ProgressRows { get; set; } =
        System.Array.Empty<QuestProgressRowViewModel>();

    /// <summary>必要艦隊表示。</summary>
    public IReadOnlyList<FleetRequirementLine> FleetRequirementLines { get; set; } =
        System.Array.Empty<FleetRequirementLine>();

    /// <summary>出撃系の海域一覧（たとえば「1-6 / 4-2 いずれかへの出撃」）。</summary>
    public IReadOnlyList<string> MapRequirementLines { get; set; } = System.Array.Empty<string>();

    public IReadOnlyList<QuestHoldLineViewModel> HoldGateLines { get; set; } =
        System.Array.Empty<QuestHoldLineViewModel>();

    public bool HasProgressRows => ProgressRows.Count > 0;
    public bool HasFleetRequirements => FleetRequirementLines.Count > 0;

    /// <summary>進捗表がないときだけ、海域出撃の条件として補助表示する（進捗表があれば重複するため）。</summary>
    public bool HasMapRequirements => MapRequirementLines.Count > 0 && ProgressRows.Count == 0;
    public bool HasHoldGate => HoldGateLines.Count > 0;

    /// <summary>
    /// Requires at least one line, because All on an empty list would return true and would mark a
    /// quest with no gate as satisfied.
    /// </summary>
    public bool HoldGateSatisfied =>
        HoldGateLines.Count > 0 && HoldGateLines.All(line => line.Satisfied);

    public IReadOnlyList<QuestRewardRowViewModel> RewardRows { get; set; } =
        System.Array.Empty<QuestRewardRowViewModel>();

    public IReadOnlyList<QuestRewardSelectGroupViewModel> SelectRewardGroups { get; set; } =
        System.Array.Empty<QuestRewardSelectGroupViewModel>();

    public bool HasRewardRows => RewardRows.Count > 0;
    public bool HasSelectRewardGroups => SelectRewardGroups.Count > 0;
    public bool HasAnyReward => HasRewardRows || HasSelectRewardGroups;
    public bool CanSearch { get; set; } = true;
    public string Category { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public string SearchText { get; set; } = string.Empty;
    public bool HasPeriod => !string.IsNullOrWhiteSpace(Period);
    /// <summary>
    /// When Category is blank, the marker text is used as the label, while the chip colour still
    /// falls back to the neutral chip.
    /// </summary>
    public string CategoryLabel => string.IsNullOrWhiteSpace(Category) ? Marker : Category;
    public bool IsLimited { get; set; }
    /// <summary>
    /// Category chips use the same colour for background and border with white text; the progress
    /// chips below use a dark background, a lighter border and a tinted foreground.
    /// </summary>
    private static readonly (Brush Bg, Brush Border, Brush Fg) NeutralChip =
        Chip(70, 86, 106, 70, 86, 106, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) CompositionChip =
        Chip(87, 101, 196, 87, 101, 196, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) SortieChip =
        Chip(181, 64, 58, 181, 64, 58, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) ExerciseChip =
        Chip(90, 158, 79, 90, 158, 79, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) ExpeditionChip =
        Chip(79, 134, 196, 79, 134, 196, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) SupplyChip =
        Chip(63, 156, 156, 63, 156, 156, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) ArsenalChip =
        Chip(192, 138, 61, 192, 138, 61, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) RemodelChip =
        Chip(154, 95, 176, 154, 95, 176, 255, 255, 255);
    private static readonly (Brush Bg, Brush Border, Brush Fg) CompleteProgressChip =
        Chip(38, 53, 42, 78, 122, 90, 184, 232, 196);
    private static readonly (Brush Bg, Brush Border, Brush Fg) HighProgressChip =
        Chip(47, 58, 38, 94, 122, 69, 214, 232, 168);
    private static readonly (Brush Bg, Brush Border, Brush Fg) MidProgressChip =
        Chip(58, 51, 38, 122, 106, 69, 242, 217, 168);
    private static readonly (Brush Bg, Brush Border, Brush Fg) LowProgressChip =
        Chip(38, 48, 63, 78, 106, 138, 184, 204, 242);
    private static readonly (Brush Bg, Brush Border, Brush Fg) IdleProgressChip =
        Chip(42, 47, 54, 74, 83, 94, 174, 186, 198);

    /// <summary>進捗バーの塗りつぶし。通常バーと達成バーで配色を分ける。</summary>
    private static readonly Brush ProgressFillNormalBrush =
        BrushFactory.FrozenGradient(47, 159, 176, 69, 208, 227);
    private static readonly Brush ProgressFillCompleteBrush =
        BrushFactory.FrozenGradient(77, 190, 112, 131, 224, 153);
    // 達成数ベースのパーセント。HasCount（回数型クエスト）はサーバーの ProgressPercent を使わない。
    public int BarPercent
    {
        get
        {
            // A completed quest always shows a full bar, whatever its counts or server percent
            // say.
            if (IsCompleted)
            {
                return 100;
            }

            // For count-type quests the percent comes from the counts. For example, 3 of 4 gives
            // 75, a null current gives 0, and 5 of 4 gives 125, which is clamped to 100. The
            // null-forgiving Value cannot fail or divide by zero, because HasCount guarantees
            // ProgressRequired is positive. Math.Round uses round-half-to-even by default, so 1 of
            // 8 (12.5) gives 12.
            return HasCount
                ? Math.Clamp((int)Math.Round(100d * ProgressCurrent.GetValueOrDefault() / ProgressRequired!.Value), 0, 100)
                : Math.Clamp(ProgressPercent, 0, 100);
        }
    }

    /// <summary>
    /// The bar switches to the green gradient only on IsCompleted, not when BarPercent reaches 100
    /// from counts.
    /// </summary>
    public Brush ProgressFillBrush => IsCompleted ? ProgressFillCompleteBrush : ProgressFillNormalBrush;

    public bool HasDetailText => !string.IsNullOrWhiteSpace(DetailText);

    /// <summary>展開中はホバー表示を出さない。</summary>
    public bool IsExpanded
    {
        get => isExpanded;
        set
        {
            // HoverContent depends on IsExpanded, so it is announced only when the flag actually
            // changes.
            if (SetProperty(ref isExpanded, value))
            {
                OnPropertyChanged(nameof(HoverContent));
            }
        }
    }

    /// <summary>
    /// Returns the row itself as hover content while collapsed, and null while expanded, so no
    /// tooltip appears over an open row.
    /// </summary>
    public object? HoverContent => IsExpanded ? null : this;
    public string DescriptionText => HasDetailText ? DetailText : "説明文は未受信です";
    public int? ProgressCurrent { get; set; }
    public int? ProgressRequired { get; set; }
    /// <summary>
    /// The property pattern is false for null, zero and negative values, which keeps the count
    /// texts and BarPercent away from an empty or zero denominator.
    /// </summary>
    public bool HasCount => ProgressRequired is > 0;
    public bool ShowStatusWord => !HasCount;
    /// <summary>
    /// Both count texts are empty for non-count quests; the view shows StatusWord in their place.
    /// </summary>
    public string CountCurrentText =>
        HasCount ? ProgressCurrent.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : string.Empty;
    public string CountMaxText =>
        HasCount ? "/" + ProgressRequired!.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
    public string StatusWord => IsCompleted ? "達成" : Badge;
    public Brush MarkerBackground => CategoryChip(Category).Bg;
    public Brush MarkerBorderBrush => CategoryChip(Category).Border;
    public Brush MarkerForeground => CategoryChip(Category).Fg;
    /// <summary>
    /// The badge colour is driven by ProgressPercent, not BarPercent, so a count quest's badge can
    /// differ from its bar fill.
    /// </summary>
    public Brush BadgeBackground => ProgressChip().Bg;
    public Brush BadgeBorderBrush => ProgressChip().Border;
    public Brush BadgeForeground => ProgressChip().Fg;

    public string ServerBadgeText => StatusText;
    /// <summary>
    /// The separate server badge appears only for count quests whose server-reported percent is at
    /// least 50; it shows StatusText, coloured by that server percent.
    /// </summary>
    public bool ShowServerBadge => HasCount && ServerProgressPercent >= 50;
    public Brush ServerBadgeBackground => ProgressChipFor(ServerProgressPercent).Bg;
    public Brush ServerBadgeBorderBrush => ProgressChipFor(ServerProgressPercent).Border;
    public Brush ServerBadgeForeground => ProgressChipFor(ServerProgressPercent).Fg;

    /// <summary>
    /// The switch matches exact category strings. Any other value, including an empty one, falls
    /// through to the neutral chip.
    /// </summary>
    private static (Brush Bg, Brush Border, Brush Fg) CategoryChip(string category) =>
        category switch
        {
            "出撃" => SortieChip,
            "演習" => ExerciseChip,
            "遠征" => ExpeditionChip,
            "補給" => SupplyChip,
            "工廠" => ArsenalChip,
            "改装" => RemodelChip,
            "編成" => CompositionChip,
            _ => NeutralChip
        };

    /// <summary>
    /// Completion takes precedence over the percent, so a completed quest with a stale
    /// ProgressPercent of 0 still gets the complete chip.
    /// </summary>
    private (Brush Bg, Brush Border, Brush Fg) ProgressChip() =>
        IsCompleted
            ? CompleteProgressChip
            : ProgressChipFor(ProgressPercent);

    /// <summary>
    /// The thresholds run from the top down: 100 or more is complete, 80–99 high, 50–79 mid, 1–49
    /// low, and 0 or negative idle. For example, 65 gives the mid chip.
    /// </summary>
    private static (Brush Bg, Brush Border, Brush Fg) ProgressChipFor(int percent) =>
        percent switch
        {
            >= 100 => CompleteProgressChip,
            >= 80 => HighProgressChip,
            >= 50 => MidProgressChip,
            > 0 => LowProgressChip,
            _ => IdleProgressChip
        };

    /// <summary>
    /// Creates three new brushes on each call. It is called only from the static field initializers
    /// above, so each chip is built once per process.
    /// </summary>
    private static (Brush Bg, Brush Border, Brush Fg) Chip(
        byte backgroundRed,
        byte backgroundGreen,
        byte backgroundBlue,
        byte borderRed,
        byte borderGreen,
        byte borderBlue,
        byte foregroundRed,
        byte foregroundGreen,
        byte foregroundBlue) =>
        (
            BrushFactory.FrozenRgb(backgroundRed, backgroundGreen, backgroundBlue),
            BrushFactory.FrozenRgb(borderRed, borderGreen, borderBlue),
            BrushFactory.FrozenRgb(foregroundRed, foregroundGreen, foregroundBlue)
        );
}

public sealed class QuestProgressRowViewModel
{
    public string Label { get; init; } = string.Empty;
    public int Current { get; init; }
    public int Required { get; init; }
    /// <summary>
    /// Formats with the invariant culture, giving a fixed form such as "3 / 4" regardless of the
    /// user's locale.
    /// </summary>
    public string ValueText => Current.ToString(CultureInfo.InvariantCulture) + " / "
        + Required.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A required count of zero never counts as complete, even when Current is zero as well.
    /// </summary>
    public bool IsComplete => Required > 0 && Current >= Required;
}

public sealed class QuestHoldLineViewModel
{
    public string Text { get; init; } = string.Empty;
    public bool Satisfied { get; init; }
}

public sealed class QuestRewardRowViewModel
{
    public string Text { get; init; } = string.Empty;
    public string StockText { get; init; } = string.Empty;
    public bool HasStock => !string.IsNullOrEmpty(StockText);

    /// <summary>解決できる場合だけ、艦船／装備／アイテムのアイコンを入れる。</summary>
    public ImageSource? IconSource { get; init; }

    public bool HasIcon => IconSource is not null;
    public bool CanSearch { get; init; }
    public string SearchName { get; init; } = string.Empty;
}

public sealed class QuestRewardSelectGroupViewModel
{
    public string Label { get; init; } = string.Empty;
    public IReadOnlyList<QuestRewardRowViewModel> Options { get; init; }
        = System.Array.Empty<QuestRewardRowViewModel>();

    /// <summary>
    /// Lets the view hide a select group whose option list is empty.
    /// </summary>
    public bool HasOptions => Options.Count > 0;
}

public sealed class ExpeditionAreaGroupViewModel
{
    public string AreaName { get; init; } = string.Empty;

    public IReadOnlyList<ExpeditionSideItemViewModel> Expeditions { get; init; }
        = System.Array.Empty<ExpeditionSideItemViewModel>();

    /// <summary>
    /// The count is computed on read; since Expeditions is init-only, it cannot go stale.
    /// </summary>
    public string CountText => Expeditions.Count.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// One reward filter toggle; its icon can arrive after construction, which is why IconSource has a
/// notifying setter.
/// </summary>
public sealed class ExpeditionSideRewardFilterViewModel : UiBindable
{
    private bool isSelected;
    private ImageSource? iconSource;

    public BrowserCacheResourceIcon IconKey { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string ToolTip { get; init; } = string.Empty;

    public ImageSource? IconSource
    {
        get => iconSource;
        set
        {
            // ShowIcon and ShowFallback are exact complements derived from IconSource, so both
            // must be raised whenever the icon changes.
            if (SetProperty(ref iconSource, value))
            {
                RaisePropertyChanged(nameof(ShowIcon));
                RaisePropertyChanged(nameof(ShowFallback));
            }
        }
    }

    public bool ShowIcon => IconSource is not null;
    public bool ShowFallback => IconSource is null;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}

/// <summary>
/// One expedition in the side list. The two readiness flags reflect the currently selected fleet
/// and are changed only through SetSelectedFleetReadiness.
/// </summary>
public sealed class ExpeditionSideItemViewModel : UiBindable
{
    private bool isSelected;
    private bool isSelectedFleetSuccessReady;
    private bool isSelectedFleetGreatSuccessReady;
    public int Id { get; init; }
    public string DisplayId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string DurationText { get; init; } = "--";
    public string RewardSummary { get; init; } = string.Empty;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }

    public bool IsSelectedFleetSuccessReady
    {
        get => isSelectedFleetSuccessReady;
        private set
        {
            // The visibility flag, the readiness word and the tooltip all read this flag, so each
            // is re-raised on a change.
            if (SetProperty(ref isSelectedFleetSuccessReady, value))
            {
                RaisePropertyChanged(nameof(ShowSelectedFleetReadiness));
                RaisePropertyChanged(nameof(SelectedFleetReadinessText));
                RaisePropertyChanged(nameof(ToolTipText));
            }
        }
    }

    public bool IsSelectedFleetGreatSuccessReady
    {
        get => isSelectedFleetGreatSuccessReady;
        private set
        {
            if (SetProperty(ref isSelectedFleetGreatSuccessReady, value))
            {
                RaisePropertyChanged(nameof(ShowSelectedFleetReadiness));
                RaisePropertyChanged(nameof(SelectedFleetReadinessText));
                RaisePropertyChanged(nameof(ToolTipText));
            }
        }
    }

    /// <summary>
    /// Visibility depends only on the success flag, so the readiness word is shown only when that
    /// flag is true.
    /// </summary>
    public bool ShowSelectedFleetReadiness => IsSelectedFleetSuccessReady;

    /// <summary>
    /// Great success takes precedence over success. The text is empty only when both flags are
    /// false.
    /// </summary>
    public string SelectedFleetReadinessText =>
        IsSelectedFleetGreatSuccessReady
            ? "大成功"
            : IsSelectedFleetSuccessReady ? "成功" : string.Empty;

    /// <summary>
    /// The selected-fleet line is appended only when there is a readiness word, so an unready
    /// expedition's tooltip has just the two base lines.
    /// </summary>
    public string ToolTipText =>
        string.IsNullOrEmpty(SelectedFleetReadinessText)
            ? $"{DisplayId} {Name} / {DurationText}\n{RewardSummary}"
            : $"{DisplayId} {Name} / {DurationText}\n{RewardSummary}\n選択艦隊: {SelectedFleetReadinessText}";

    /// <summary>
    /// Each assignment raises its own notifications, so changing both flags produces two rounds of
    /// updates for the dependent properties.
    /// </summary>
    public void SetSelectedFleetReadiness(bool successReady, bool greatSuccessReady)
    {
        IsSelectedFleetSuccessReady = successReady;
        IsSelectedFleetGreatSuccessReady = greatSuccessReady;
    }
}

public sealed class ExpeditionFleetChoiceViewModel : UiBindable
{
    private bool isSelected;
    private ImageSource? bannerImageSource;
    public int FleetId { get; init; }
    /// <summary>旗艦バナー画像のキャッシュ上のパス（画像がないとき・読込中は AvatarText で代用する）。</summary>
    public string? BannerPath { get; init; }
    public ImageSource? BannerImageSource
    {
        get => bannerImageSource;
        set
        {
            // The fallback avatar is visible exactly while no banner image is loaded, so it is
            // re-raised with every image change.
            if (SetProperty(ref bannerImageSource, value))
            {
                RaisePropertyChanged(nameof(ShowAvatarFallback));
            }
        }
    }

    public bool ShowAvatarFallback => BannerImageSource is null;

    /// <summary>
    /// Takes at most the first two characters of the flagship name, so a one-character name is used
    /// whole. When the name is blank, the header text is used instead.
    /// </summary>
    public string AvatarText =>
        string.IsNullOrWhiteSpace(FlagshipName)
            ? Header
            : FlagshipName.Substring(0, Math.Min(2, FlagshipName.Length));

    public bool CanRunSelectedExpedition { get; init; }
    public bool CanGreatSuccessSelectedExpedition { get; init; }
    public string Header { get; init; } = string.Empty;
    public string FleetName { get; init; } = string.Empty;
    public string FlagshipName { get; init; } = string.Empty;

    /// <summary>「{艦隊名}{旗艦名}」（旗艦名のみ灰色）を連結した文字列。</summary>
    public string FleetTitleText { get; init; } = string.Empty;
    public string LevelText { get; init; } = string.Empty;

    /// <summary>艦隊の疲労度表示（「-5」／「整備済」）。</summary>
    public string ConditionText { get; init; } = string.Empty;

    /// <summary>左列の出撃中表示（連合艦隊は「出撃中（主隊）」／「出撃中（随伴）」）。出撃中でなければ無文字。</summary>
    public string StatusText { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to fully opaque; a caller can pass a lower value to dim a fleet's banner.
    /// </summary>
    public double BannerOpacity { get; init; } = 1.0;

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}

/// <summary>選択した遠征の詳細。</summary>
public sealed class ExpeditionSideDetailViewModel : UiBindable
{
    /// <summary>
    /// These initial texts are what the detail pane shows before any expedition or fleet is chosen;
    /// the setters replace them later.
    /// </summary>
    private string title = "遠征を選択";
    private string metaText = "遠征マスタ読込待機";
    private string selectedFleetText = "艦隊未選択";
    private string description = "上の一覧から遠征を選択してください。";
    /// <summary>
    /// Lists start as empty arrays rather than null, so bindings and Count checks never see null
    /// until a caller assigns one.
    /// </summary>
    private IReadOnlyList<QuestRewardRowViewModel> successRewardRows =
        System.Array.Empty<QuestRewardRowViewModel>();
    private IReadOnlyList<QuestRewardRowViewModel> greatSuccessRewardRows =
        System.Array.Empty<QuestRewardRowViewModel>();
    private IReadOnlyList<ExpeditionConditionLineViewModel> successConditionRows =
        System.Array.Empty<ExpeditionConditionLineViewModel>();
    private IReadOnlyList<ExpeditionConditionLineViewModel> greatSuccessConditionRows =
        System.Array.Empty<ExpeditionConditionLineViewModel>();
    private IReadOnlyList<string> warningRows = System.Array.Empty<string>();

    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    public string MetaText
    {
        get => metaText;
        set => SetProperty(ref metaText, value);
    }

    public string SelectedFleetText
    {
        get => selectedFleetText;
        set => SetProperty(ref selectedFleetText, value);
    }

    public string Description
    {
        get => description;
        set => SetProperty(ref description, value);
    }

    /// <summary>成功報酬の行。該当しない成功度は空配列。</summary>
    public IReadOnlyList<QuestRewardRowViewModel> SuccessRewardRows
    {
        get => successRewardRows;
        set => SetProperty(ref successRewardRows, value);
    }

    public IReadOnlyList<QuestRewardRowViewModel> GreatSuccessRewardRows
    {
        get => greatSuccessRewardRows;
        set => SetProperty(ref greatSuccessRewardRows, value);
    }

    public IReadOnlyList<ExpeditionConditionLineViewModel> SuccessConditionRows
    {
        get => successConditionRows;
        set => SetProperty(ref successConditionRows, value);
    }

    public IReadOnlyList<ExpeditionConditionLineViewModel> GreatSuccessConditionRows
    {
        get => greatSuccessConditionRows;
        set => SetProperty(ref greatSuccessConditionRows, value);
    }

    /// <summary>注記が 1 件以上あるときは行として出す。</summary>
    public IReadOnlyList<string> WarningRows
    {
        get => warningRows;
        set
        {
            if (SetProperty(ref warningRows, value))
            {
                // HasWarnings is derived from WarningRows, so it is raised together with a new
                // list. Mutating a list in place would not notify the view.
                RaisePropertyChanged(nameof(HasWarnings));
            }
        }
    }

    public bool HasWarnings => WarningRows.Count > 0;
}

public sealed class ExpeditionConditionLineViewModel
{
    public string Text { get; init; } = string.Empty;
    /// <summary>大成功の旗艦Lvのような条件で「艦隊で満たしているか」を ✓／✗ で示す。</summary>
    public bool Satisfied { get; init; }

    /// <summary>警告の行は ✓／✗ の代わりに「!」を出す。</summary>
    public bool IsWarning { get; init; }

    /// <summary>
    /// A warning line always shows "!", whatever Satisfied holds; otherwise the mark follows
    /// Satisfied.
    /// </summary>
    public string MarkText => IsWarning ? "!" : Satisfied ? "✓" : "✗";
}

public sealed class DockRowViewModel : UiBindable
{
    /// <summary>
    /// Values that callers can assign to LabelIconKey; the view is expected to map them to icons.
    /// </summary>
    public const string RepairDockIconKey = "dock-bath";
    public const string ConstructionDockIconKey = "dock-wrench";

    private string label = string.Empty;
    private string labelText = string.Empty;
    private string labelIconKey = string.Empty;
    private string value = string.Empty;
    private string countdown = string.Empty;
    private bool isPendingConstructionResult;
    private bool isImminent;
    private bool isCompleted;
    private bool isStrikingForce;
    private bool isCombinedFleet;

    public string Label
    {
        get => label;
        set => SetProperty(ref label, value);
    }

    public string LabelText
    {
        get => labelText;
        set => SetProperty(ref labelText, value);
    }

    public string LabelIconKey
    {
        get => labelIconKey;
        set
        {
            if (SetProperty(ref labelIconKey, value))
            {
                // The icon's visibility depends on the key, so it is re-raised whenever the key
                // changes.
                RaisePropertyChanged(nameof(HasLabelIcon));
            }
        }
    }

    public bool HasLabelIcon => !string.IsNullOrWhiteSpace(LabelIconKey);

    public string Value
    {
        get => value;
        // The field must be written as this.value here, because inside the setter the name value
        // refers to the incoming parameter.
        set => SetProperty(ref this.value, value);
    }

    public string Countdown
    {
        get => countdown;
        set => SetProperty(ref countdown, value);
    }

    /// <summary>
    /// This flag and the ones below raise only their own change; no computed property depends on
    /// them.
    /// </summary>
    public bool IsPendingConstructionResult
    {
        get => isPendingConstructionResult;
        set => SetProperty(ref isPendingConstructionResult, value);
    }

    public bool IsImminent
    {
        get => isImminent;
        set => SetProperty(ref isImminent, value);
    }

    public bool IsCompleted
    {
        get => isCompleted;
        set => SetProperty(ref isCompleted, value);
    }

    /// <summary>出撃元の艦隊が機動部隊の行だけ強調する。</summary>
    public bool IsStrikingForce
    {
        get => isStrikingForce;
        set => SetProperty(ref isStrikingForce, value);
    }

    /// <summary>出撃元の艦隊が連合艦隊の行だけ強調する。</summary>
    public bool IsCombinedFleet
    {
        get => isCombinedFleet;
        set => SetProperty(ref isCombinedFleet, value);
    }
}

/// <summary>
/// One air base row made of three independently notifying strings, so each can be updated in place
/// while bound.
/// </summary>
public sealed class AirBaseRowViewModel : UiBindable
{
    private string label = string.Empty;
    private string value = string.Empty;
    private string detail = string.Empty;

    public string Label
    {
        get => label;
        set => SetProperty(ref label, value);
    }

    public string Value
    {
        get => value;
        // As in the dock row, this.value names the field, because value here is the setter
        // parameter.
        set => SetProperty(ref this.value, value);
    }

    public string Detail
    {
        get => detail;
        set => SetProperty(ref detail, value);
    }
}
