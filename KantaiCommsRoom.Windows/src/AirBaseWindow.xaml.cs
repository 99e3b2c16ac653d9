/*
 * Shows land-based air squadron snapshots as area tabs, each holding base cards with squadron rows
 * and warning chips. SetAirBases runs on the UI thread, drops bases whose BaseId is not positive,
 * and groups the rest by AreaId, sorting both areas and bases by id. For each area it reuses the
 * existing tab when the image resolver is the same instance and AirBaseSnapshotsEqual finds no
 * change; otherwise it rebuilds the tab through BuildCard, BuildSquadron and AddWarnings. It then
 * reconciles the tab list, caches the new snapshots for the next comparison, and restores the
 * selected area. Closing only hides the window unless CloseForShutdown was called, and the static
 * helpers turn snapshot values into display text and frozen brushes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows
{
    /// <summary>
    /// 基地航空隊管理ウィンドウ。
    /// 海域・基地ごとに航空隊の状態を表示する。
    /// </summary>
    public partial class AirBaseWindow : global::Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Set only by CloseForShutdown; while it is false, OnClosing cancels every close request
        /// and hides the window, so the same instance can be shown again.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Snapshots from the previous SetAirBases call, keyed by area id, used to decide whether
        /// an area tab can be reused. It is cleared and refilled on every update, so areas that
        /// vanished are not compared later.
        /// </summary>
        private readonly Dictionary<int, AirBaseSnapshot[]> areaSnapshots =
            new Dictionary<int, AirBaseSnapshot[]>();
        /// <summary>
        /// Resolver from the previous call, compared by reference. A different instance forces
        /// every area to rebuild, because the icons on existing cards were loaded through the old
        /// resolver.
        /// </summary>
        private Browser.GameImageResolver? lastImages;

        public AirBaseWindow()
        {
            InitializeComponent();
            TopmostToggle.Initialize(this, TopmostToggleButton);
            // Makes the window its own binding source, so the XAML binds straight to Areas.
            DataContext = this;
        }

        /// <summary>海域ごとの基地タブ。</summary>
        public ObservableCollection<AirBaseAreaViewModel> Areas { get; } =
            new ObservableCollection<AirBaseAreaViewModel>();

        /// <summary>
        /// 基地航空隊一覧を差し替える。バックグラウンドスレッドから
        /// 呼ばれた場合は、ここでUIスレッドへ戻して行を再構築する。
        /// </summary>
        public void SetAirBases(
            IReadOnlyList<AirBaseSnapshot> airBases,
            Browser.GameImageResolver images)
        {
            // Dispatcher.Invoke is synchronous, so a background caller blocks until the rebuild
            // finishes. The re-entrant call then passes CheckAccess and takes the normal path.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetAirBases(airBases, images));
                return;
            }

            // Read before Areas changes, because reconciliation may swap out the selected view
            // model. Null when nothing is selected.
            int? previousAreaId = (AreaTabs.SelectedItem as AirBaseAreaViewModel)?.AreaId;
            bool imagesChanged = !ReferenceEquals(lastImages, images);
            lastImages = images;

            (int AreaId, AirBaseSnapshot[] Snapshots)[] groups = airBases
                .Where(airBase => airBase.BaseId > 0)
                .GroupBy(airBase => airBase.AreaId)
                .OrderBy(group => group.Key)
                .Select(group => (group.Key, group
                    .OrderBy(airBase => airBase.BaseId)
                    .ToArray()))
                .ToArray();

            // Assumes Areas holds at most one entry per AreaId; ToDictionary throws on a duplicate
            // key. The distinct GroupBy keys used to build each list keep this true.
            Dictionary<int, AirBaseAreaViewModel> existingByAreaId = Areas
                .ToDictionary(area => area.AreaId);
            var rebuilt = new List<AirBaseAreaViewModel>(groups.Length);
            // Groups arrive sorted, e.g. bases (area 7, id 2), (area 7, id 1), (area 6, id 1)
            // become [(6, [1]), (7, [1, 2])]. The rebuilt list therefore follows area order.
            foreach ((int areaId, AirBaseSnapshot[] snapshots) in groups)
            {
                // 構造に変化がない更新では海域タブを再構築しない。
                if (!imagesChanged
                    && existingByAreaId.TryGetValue(areaId, out AirBaseAreaViewModel? existing)
                    && areaSnapshots.TryGetValue(areaId, out AirBaseSnapshot[]? previous)
                    && AirBaseSnapshotsEqual(previous, snapshots))
                {
                    // The same object is kept, so its tab content and card bindings stay
                    // untouched.
                    rebuilt.Add(existing);
                    continue;
                }

                // The area name comes from the first base only; names on the other bases are
                // ignored.
                var area = new AirBaseAreaViewModel
                {
                    AreaId = areaId,
                    AreaText = FormatAreaText(
                        areaId, snapshots.FirstOrDefault()?.AreaName)
                };
                foreach (AirBaseSnapshot airBase in snapshots)
                    area.Bases.Add(BuildCard(airBase, images));
                rebuilt.Add(area);
            }
            // Brings Areas in line with the rebuilt list through the shared tab helper. Reused
            // view models are the same objects that are already in Areas.
            Common.AreaTabSelection.Reconcile(Areas, rebuilt);

            // Refilled after reconciliation, including areas that were reused. The next comparison
            // therefore always runs against the latest arrays.
            areaSnapshots.Clear();
            foreach ((int areaId, AirBaseSnapshot[] snapshots) in groups)
                areaSnapshots[areaId] = snapshots;

            // The hint and the tab strip are toggled as opposites, so exactly one of them is
            // visible.
            EmptyHint.Visibility = Areas.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            AreaTabs.Visibility = Areas.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Selection is restored only when there is something to select, and Resolve is given
            // the area id captured before the update.
            if (Areas.Count > 0)
                AreaTabs.SelectedItem = Common.AreaTabSelection.Resolve(
                    Areas, previousAreaId, area => area.AreaId);
        }

        /// <summary>
        /// Compares two base lists in order, which works because SetAirBases always passes them
        /// sorted by BaseId. A count mismatch fails at once. For each pair, the array members are
        /// first copied from current into previous so that record equality checks only the scalar
        /// members. Each array is then checked element by element, with null target lists treated
        /// as empty. Example: if only one squadron's aircraft count changed, the normalized records
        /// are equal but SequenceEqual on Squadrons fails.
        /// </summary>
        internal static bool AirBaseSnapshotsEqual(IReadOnlyList<AirBaseSnapshot> left,
            IReadOnlyList<AirBaseSnapshot> right)
        {
            if (left.Count != right.Count)
                return false;
            for (int index = 0; index < left.Count; index++)
            {
                AirBaseSnapshot previous = left[index];
                AirBaseSnapshot current = right[index];
                // 配列は参照比較になるため差し替えたうえで、要素ごとに別途比較する。
                AirBaseSnapshot normalized = previous with
                {
                    Squadrons = current.Squadrons,
                    ReachableTargets = current.ReachableTargets,
                    StrikeTargets = current.StrikeTargets
                };
                // The with-expression and the != operator mean AirBaseSnapshot is a record.
                // Without the normalization, arrays with identical contents would compare unequal
                // by reference.
                if (normalized != current ||
                    !previous.Squadrons.SequenceEqual(current.Squadrons) ||
                    !(previous.ReachableTargets ?? Array.Empty<AirBaseTargetSnapshot>()).SequenceEqual(
                        current.ReachableTargets ?? Array.Empty<AirBaseTargetSnapshot>()) ||
                    !(previous.StrikeTargets ?? Array.Empty<AirBaseTargetSnapshot>()).SequenceEqual(
                        current.StrikeTargets ?? Array.Empty<AirBaseTargetSnapshot>()))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The flag must be set before Close, because Close raises Closing synchronously and
        /// OnClosing reads the flag there.
        /// </summary>
        public void CloseForShutdown()
        {
            allowClose = true;
            Close();
        }

        /// <summary>
        /// A normal close is turned into Hide, which keeps the view models and the cached snapshots
        /// alive.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (allowClose)
                return;
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// 基地 1 枚分の表示用データを作る。
        /// </summary>
        internal static AirBaseCardViewModel BuildCard(AirBaseSnapshot airBase,
            Browser.GameImageResolver? images)
        {
            // The base's fighter power is the sum over its squadrons; high altitude scales the
            // air-defense sum by the number of rocket interceptors.
            int fighterPower = airBase.Squadrons.Sum(squadron => squadron.FighterPower);
            // Minimum and maximum sums are kept separately, so the card can show a range.
            int fighterPowerMin = airBase.Squadrons.Sum(squadron => squadron.FighterPowerMin);
            int defense = airBase.Squadrons.Sum(squadron => squadron.DefenseFighterPower);
            int defenseMin = airBase.Squadrons.Sum(squadron => squadron.DefenseFighterPowerMin);
            // Only squadrons in the normal state count as rocket interceptors, so redeploying or
            // empty slots do not raise the high-altitude value.
            int rocketInterceptors = airBase.Squadrons.Count(squadron =>
                squadron.State == AirBaseSquadronSnapshot.StateNormal &&
                AirBaseFighterPowerCalculator.IsRocketInterceptor(squadron.EquipmentId));
            // Air defense alone shows the defense and high-altitude lines; both lines are computed
            // for every action but collapsed otherwise.
            bool airDefense = airBase.ActionKind == AirBaseSnapshot.ActionAirDefense;
            // Null target lists become empty, for which FormatTargets returns an empty string, and
            // that collapses the row below.
            string strikeTargets = FormatTargets("目標", airBase.StrikeTargets ?? Array.Empty<AirBaseTargetSnapshot>());
            string reachableTargets = FormatTargets("到達", airBase.ReachableTargets ?? Array.Empty<AirBaseTargetSnapshot>());

            // A blank name falls back to the base id, e.g. BaseId 2 gives 第2基地航空隊. HpText needs
            // both HP values, and HpVisibility also requires MaxHp above zero, so text such as HP
            // 0/0 can be set but stays hidden. Action kinds not listed show --.
            var card = new AirBaseCardViewModel
            {
                Name = string.IsNullOrWhiteSpace(airBase.Name) ? $"第{airBase.BaseId}基地航空隊" : airBase.Name,
                ActionText = airBase.ActionKind switch
                {
                    AirBaseSnapshot.ActionStandby => "待機",
                    AirBaseSnapshot.ActionSortie => "出撃",
                    AirBaseSnapshot.ActionAirDefense => "防空",
                    AirBaseSnapshot.ActionRetreat => "退避",
                    4 => "休息",
                    _ => "--"
                },
                ActionBrush = ResolveActionBrush(airBase.ActionKind),
                DistanceText = FormatDistance(airBase),
                HpText = airBase is { CurrentHp: { } currentHp, MaxHp: { } maxHp }
                    ? $"HP {currentHp}/{maxHp}"
                    : string.Empty,
                HpVisibility = airBase is { CurrentHp: not null, MaxHp: > 0 }
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                FighterPowerText = FormatAirPower("出撃", fighterPowerMin, fighterPower),
                DefenseFighterPowerText = FormatAirPower("防空", defenseMin, defense),
                DefenseFighterPowerVisibility = airDefense ? Visibility.Visible : Visibility.Collapsed,
                HighAltitudeFighterPowerText = FormatAirPower("高高度",
                    AirBaseFighterPowerCalculator.HighAltitude(defenseMin, rocketInterceptors),
                    AirBaseFighterPowerCalculator.HighAltitude(defense, rocketInterceptors)),
                HighAltitudeFighterPowerVisibility = airDefense ? Visibility.Visible : Visibility.Collapsed,
                StrikeTargetsText = strikeTargets,
                StrikeTargetsVisibility = string.IsNullOrEmpty(strikeTargets)
                    ? Visibility.Collapsed
                    : Visibility.Visible,
                ReachableTargetsText = reachableTargets,
                ReachableTargetsVisibility = string.IsNullOrEmpty(reachableTargets)
                    ? Visibility.Collapsed
                    : Visibility.Visible
            };

            // Empty slots get no row; they are counted in the warning chips instead.
            foreach (AirBaseSquadronSnapshot squadron in airBase.Squadrons
                         .Where(squadron => squadron.State != 0))
                card.Squadrons.Add(BuildSquadron(squadron, images));

            // Fatigue and supply counts include only squadrons in the normal state. Condition 2
            // counts as fatigued and 3 or more as very tired, and a squadron is unsupplied when it
            // has fewer aircraft than its maximum. Redeploying and empty (State 0) slots are
            // counted separately.
            AddWarnings(
                card,
                airBase,
                fatigued: airBase.Squadrons.Count(squadron =>
                    squadron.State == AirBaseSquadronSnapshot.StateNormal && squadron.Condition == 2),
                veryTired: airBase.Squadrons.Count(squadron =>
                    squadron.State == AirBaseSquadronSnapshot.StateNormal && squadron.Condition >= 3),
                unsupplied: airBase.Squadrons.Count(squadron =>
                    squadron.State == AirBaseSquadronSnapshot.StateNormal &&
                    squadron.AircraftCount < squadron.MaxAircraftCount),
                relocating: airBase.Squadrons.Count(squadron =>
                    squadron.State == AirBaseSquadronSnapshot.StateRedeploying),
                empty: airBase.Squadrons.Count(squadron => squadron.State == 0));
            return card;
        }

        /// <summary>
        /// 航空隊 1 行分の表示用データを作る。
        /// </summary>
        internal static AirBaseSquadronCardViewModel BuildSquadron(AirBaseSquadronSnapshot squadron,
            Browser.GameImageResolver? images)
        {
            // Examples: 15 of 18 shows 15/18; maximum 0 with 4 aircraft shows 4; both 0 show --.
            string countText = squadron.MaxAircraftCount > 0
                ? $"{squadron.AircraftCount}/{squadron.MaxAircraftCount}"
                : squadron.AircraftCount > 0
                    ? squadron.AircraftCount.ToString()
                    : "--";

            // Parts are added in a fixed order and only for positive values, then joined. Example:
            // proficiency 7, distance 5 and no fighter power give 熟練7 ・ 航続5; if nothing applies,
            // the sub line is collapsed.
            var detailParts = new List<string>(capacity: 6);
            if (squadron.Proficiency > 0)
                detailParts.Add($"熟練{squadron.Proficiency}");
            if (squadron.AircraftDistance > 0)
                detailParts.Add($"航続{squadron.AircraftDistance}");
            if (squadron.FighterPower > 0)
                detailParts.Add(FormatAirPower("出撃", squadron.FighterPowerMin,
                    squadron.FighterPower));
            if (squadron.DefenseFighterPower > 0)
                detailParts.Add(FormatAirPower("防空", squadron.DefenseFighterPowerMin,
                    squadron.DefenseFighterPower));
            // The state text is shown only while the squadron is redeploying.
            if (squadron.State == AirBaseSquadronSnapshot.StateRedeploying)
                detailParts.Add(squadron.StateText);
            string subText = string.Join(" ・ ", detailParts);

            // The icon loads only for a positive EquipmentId and is null without a resolver. The
            // count turns orange when aircraft are missing, the icon is dimmed while redeploying,
            // and the condition badge appears only in the normal state.
            return new AirBaseSquadronCardViewModel
            {
                Icon = squadron.EquipmentId > 0
                    ? images?.LoadEquipmentRewardIcon(squadron.EquipmentId)
                    : null,
                Name = squadron.EquipmentName,
                CountText = countText,
                CountBrush = squadron.MaxAircraftCount > 0 &&
                    squadron.AircraftCount < squadron.MaxAircraftCount
                        ? BrushFromRgb(240, 179, 90)
                        : BrushFromRgb(203, 211, 222),
                IconOpacity = squadron.State == AirBaseSquadronSnapshot.StateRedeploying
                    ? 0.55
                    : 1.0,
                ConditionText = FormatConditionText(squadron.Condition),
                ConditionBrush = ResolveConditionBrush(squadron.Condition),
                ConditionForeground = ResolveConditionForeground(squadron.Condition),
                ConditionVisibility = squadron.State == AirBaseSquadronSnapshot.StateNormal
                    ? Visibility.Visible
                    : Visibility.Collapsed,
                SubText = subText,
                SubVisibility = string.IsNullOrEmpty(subText)
                    ? Visibility.Collapsed
                    : Visibility.Visible
            };
        }

        /// <summary>
        /// Chips are added in display order. A very-tired count suppresses the plain fatigue chip,
        /// and any action other than sortie or air defense, standby and retreat included, adds the
        /// unset-action chip. The ready chip appears only when nothing else was added.
        /// </summary>
        private static void AddWarnings(
            AirBaseCardViewModel card,
            AirBaseSnapshot airBase,
            int fatigued,
            int veryTired,
            int unsupplied,
            int relocating,
            int empty)
        {
            if (veryTired > 0)
                card.Warnings.Add(Chip($"赤疲労 {veryTired}", 201, 74, 74, darkText: false));
            else if (fatigued > 0)
                card.Warnings.Add(Chip($"疲労 {fatigued}", 229, 159, 69));
            if (unsupplied > 0)
                card.Warnings.Add(Chip($"補給 {unsupplied}", 224, 197, 90));
            if (relocating > 0)
                card.Warnings.Add(Chip($"配置転換 {relocating}", 184, 154, 230));
            if (empty > 0)
                card.Warnings.Add(Chip($"空スロット {empty}", 138, 147, 160, darkText: false));
            if (airBase.ActionKind is not
                (AirBaseSnapshot.ActionSortie or AirBaseSnapshot.ActionAirDefense))
                card.Warnings.Add(Chip("行動未設定", 138, 147, 160, darkText: false));
            if (card.Warnings.Count == 0)
                card.Warnings.Add(Chip("準備完了", 122, 217, 143));

            // By this point the list holds at least one chip, because the ready chip fills an
            // otherwise empty list, so this always yields Visible.
            card.WarningVisibility = card.Warnings.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Examples: distance 7 with base 5 and bonus 2 gives 行動範囲 7 (5+2); bonus 0 gives 行動範囲 7;
        /// distance 0 or less gives 行動範囲 --.
        /// </summary>
        private static string FormatDistance(AirBaseSnapshot airBase)
        {
            if (airBase.Distance <= 0)
                return "行動範囲 --";
            if (airBase.BonusDistance <= 0 || airBase.BaseDistance <= 0)
                return $"行動範囲 {airBase.Distance}";
            return $"行動範囲 {airBase.Distance} " +
                $"({airBase.BaseDistance}+{airBase.BonusDistance})";
        }

        /// <summary>
        /// Shows a range only when the minimum is positive and differs from the maximum, e.g. 出撃
        /// 180～195; min 0 or min equal to max shows only the maximum, and a maximum of 0 or less
        /// shows --.
        /// </summary>
        private static string FormatAirPower(string label, int min, int max)
        {
            if (max <= 0)
                return $"{label} --";
            return min > 0 && min != max
                ? $"{label} {min}～{max}"
                : $"{label} {max}";
        }

        /// <summary>
        /// Lists at most maxTargets nodes and adds a node's distance only when it is positive.
        /// Example: 10 targets with the default of 8 show eight labels followed by ほか2. A null or
        /// empty list gives an empty string, which callers use to collapse the row.
        /// </summary>
        private static string FormatTargets(
            string label, IReadOnlyList<AirBaseTargetSnapshot> targets, int maxTargets = 8)
        {
            if (targets == null || targets.Count <= 0)
                return string.Empty;
            string[] shown = targets.Take(maxTargets)
                .Select(target => target.Distance is > 0
                    ? $"{target.NodeLabel}({target.Distance})"
                    : target.NodeLabel)
                .ToArray();
            string extra = targets.Count > maxTargets
                ? $" ほか{targets.Count - maxTargets}"
                : string.Empty;
            return $"{label} {string.Join(", ", shown)}{extra}";
        }

        /// <summary>
        /// Negative conditions fall through to --.
        /// </summary>
        private static string FormatConditionText(int condition) => condition switch
        {
            0 => "高揚",
            1 => "通常",
            2 => "橙疲労",
            >= 3 => "赤疲労",
            _ => "--"
        };

        /// <summary>
        /// Negative conditions share the brush used for condition 1.
        /// </summary>
        private static System.Windows.Media.Brush ResolveConditionBrush(int condition) => condition switch
        {
            0 => BrushFromRgb(122, 217, 143),
            1 => BrushFromRgb(59, 74, 88),
            2 => BrushFromRgb(229, 159, 69),
            >= 3 => BrushFromRgb(201, 74, 74),
            _ => BrushFromRgb(59, 74, 88)
        };

        /// <summary>
        /// White text is used for conditions 1 and 3 or more, and dark text for 0, 2 and negative
        /// values.
        /// </summary>
        private static System.Windows.Media.Brush ResolveConditionForeground(int condition)
        {
            bool darkText = condition is not (1 or >= 3);
            return darkText
                ? BrushFromRgb(14, 17, 22)
                : System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Dark text is the default, so callers pass darkText: false only for the darker chip
        /// backgrounds.
        /// </summary>
        private static AirBaseChipViewModel Chip(
            string text,
            byte red,
            byte green,
            byte blue,
            bool darkText = true)
        {
            return new AirBaseChipViewModel
            {
                Text = text,
                Background = BrushFromRgb(red, green, blue),
                Foreground = darkText
                    ? BrushFromRgb(14, 17, 22)
                    : System.Windows.Media.Brushes.White
            };
        }

        /// <summary>
        /// A non-blank area name always wins; otherwise an area id of 0 or less is labeled as an
        /// unassigned base.
        /// </summary>
        private static string FormatAreaText(int areaId, string? areaName)
        {
            if (!string.IsNullOrWhiteSpace(areaName))
                return areaName;
            return areaId > 0 ? $"海域 {areaId}" : "未配置の基地";
        }

        /// <summary>
        /// Freezing makes the brush immutable, which lets WPF share it across threads and skip
        /// change tracking; every brush built in this window goes through here.
        /// </summary>
        private static System.Windows.Media.Brush BrushFromRgb(byte red, byte green, byte blue)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Any action kind not listed, including unknown values, gets gray.
        /// </summary>
        private static System.Windows.Media.Brush ResolveActionBrush(int actionKind)
        {
            System.Windows.Media.Color color = actionKind switch
            {
                AirBaseSnapshot.ActionSortie =>
                    System.Windows.Media.Color.FromRgb(226, 138, 75),
                AirBaseSnapshot.ActionAirDefense =>
                    System.Windows.Media.Color.FromRgb(90, 160, 224),
                AirBaseSnapshot.ActionRetreat =>
                    System.Windows.Media.Color.FromRgb(216, 196, 85),
                AirBaseSnapshot.ActionStandby =>
                    System.Windows.Media.Color.FromRgb(122, 217, 143),
                _ => System.Windows.Media.Color.FromRgb(138, 147, 160)
            };
            // Rebuilt through BrushFromRgb so the result is frozen like every other brush here.
            return BrushFromRgb(color.R, color.G, color.B);
        }

        private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
        {
            TopmostToggle.Toggle(this, TopmostToggleButton);
        }
    }

    /// <summary>海域ごとの基地航空隊群。</summary>
    public sealed class AirBaseAreaViewModel
    {
        /// <summary>海域ID。選択の再照合に使う。</summary>
        public int AreaId { get; set; }

        /// <summary>表示用の海域名。</summary>
        public string AreaText { get; set; } = String.Empty;

        /// <summary>
        /// Cards are added in ascending BaseId order, as grouped by SetAirBases.
        /// </summary>
        public ObservableCollection<AirBaseCardViewModel> Bases { get; } =
            new ObservableCollection<AirBaseCardViewModel>();
    }

    /// <summary>基地カード 1 枚分の表示データ。</summary>
    public sealed class AirBaseCardViewModel
    {
        public String Name { get; set; } = String.Empty;
        public String ActionText { get; set; } = String.Empty;
        public System.Windows.Media.Brush ActionBrush { get; set; } =
            System.Windows.Media.Brushes.Gray;
        public String DistanceText { get; set; } = String.Empty;
        public String HpText { get; set; } = String.Empty;
        public Visibility HpVisibility { get; set; } = Visibility.Collapsed;
        public String FighterPowerText { get; set; } = String.Empty;
        public String DefenseFighterPowerText { get; set; } = String.Empty;
        public Visibility DefenseFighterPowerVisibility { get; set; } = Visibility.Collapsed;
        public String HighAltitudeFighterPowerText { get; set; } = String.Empty;
        public Visibility HighAltitudeFighterPowerVisibility { get; set; } = Visibility.Collapsed;
        public String StrikeTargetsText { get; set; } = String.Empty;
        public Visibility StrikeTargetsVisibility { get; set; } = Visibility.Collapsed;
        public String ReachableTargetsText { get; set; } = String.Empty;
        public Visibility ReachableTargetsVisibility { get; set; } = Visibility.Collapsed;
        /// <summary>
        /// AddWarnings always sets this after filling the chip list.
        /// </summary>
        public Visibility WarningVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Filled by AddWarnings in its fixed order, holding either warning chips or the single
        /// ready chip.
        /// </summary>
        public ObservableCollection<AirBaseChipViewModel> Warnings { get; } =
            new ObservableCollection<AirBaseChipViewModel>();

        /// <summary>
        /// Holds rows only for occupied slots; empty slots appear only in the warning count.
        /// </summary>
        public ObservableCollection<AirBaseSquadronCardViewModel> Squadrons { get; } =
            new ObservableCollection<AirBaseSquadronCardViewModel>();
    }

    /// <summary>航空隊 1 行分の表示データ。</summary>
    public sealed class AirBaseSquadronCardViewModel
    {
        /// <summary>
        /// Null when the equipment id is not positive or when no resolver was given.
        /// </summary>
        public System.Windows.Media.ImageSource? Icon { get; set; }
        public String Name { get; set; } = String.Empty;
        public String CountText { get; set; } = String.Empty;
        public System.Windows.Media.Brush CountBrush { get; set; } =
            System.Windows.Media.Brushes.White;
        public double IconOpacity { get; set; } = 1;
        public String ConditionText { get; set; } = String.Empty;
        public System.Windows.Media.Brush ConditionBrush { get; set; } =
            System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush ConditionForeground { get; set; } =
            System.Windows.Media.Brushes.White;
        /// <summary>
        /// Visible only for squadrons in the normal state, so redeploying rows show no condition
        /// badge.
        /// </summary>
        public Visibility ConditionVisibility { get; set; } = Visibility.Collapsed;
        public String SubText { get; set; } = String.Empty;
        public Visibility SubVisibility { get; set; } = Visibility.Collapsed;
    }

    /// <summary>警告チップの文言と色。</summary>
    public sealed class AirBaseChipViewModel
    {
        /// <summary>
        /// Texts end in a count, e.g. 補給 2, except for the unset-action chip and the ready chip.
        /// </summary>
        public String Text { get; set; } = String.Empty;
        public System.Windows.Media.Brush Background { get; set; } =
            System.Windows.Media.Brushes.Gray;
        public System.Windows.Media.Brush Foreground { get; set; } =
            System.Windows.Media.Brushes.White;
    }
}
