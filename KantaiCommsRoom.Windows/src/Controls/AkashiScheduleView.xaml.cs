/*
 * Shows improvement recipes in a filterable grid, one row per equipment–recipe pair, built from a
 * master document, name maps and an image resolver. Each setter stores its input on the UI thread
 * and calls Rebuild, which throws away all rows and makes new ones, so the setters can arrive in
 * any order and the grid shows whatever has been supplied so far. Weekday toggle buttons and a
 * token search box feed FilterRow through the default collection view, and every filter change
 * refreshes that view and the status text. Favorites are held as a set of equipment ids, copied
 * onto rows and written to SQLite once LoadFavoritesAsync has supplied the storage.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows.Controls;

public partial class AkashiScheduleView : UserControl
{
    /// <summary>
    /// Indexed by DayOfWeek value, where 0 is Sunday; the Days arrays and the weekday button tags
    /// use the same index.
    /// </summary>
    private static readonly string[] WeekdayLabels = ["日", "月", "火", "水", "木", "金", "土"];

    private AkashiMasterDocument? master;
    private AkashiNameMaps nameMaps = AkashiNameMaps.Empty;
    private HashSet<int> favoriteEquipmentIds = [];
    private GameImageResolver? images;
    private ImageSource? devMatIcon;
    private ImageSource? screwIcon;
    /// <summary>
    /// -1 means no weekday filter and 0–6 selects one day; the constructor sets it to the current
    /// game weekday.
    /// </summary>
    private int dayFilter = -1;
    /// <summary>
    /// Kept trimmed and lower-cased so it can be compared ordinally against each row's lower-cased
    /// SearchText.
    /// </summary>
    private string searchText = string.Empty;
    /// <summary>
    /// Stays null until LoadFavoritesAsync runs; favorite toggles before that change only the
    /// in-memory set.
    /// </summary>
    private SqliteStorage? storage;

    public ObservableCollection<AkashiRowViewModel> Rows { get; } = [];

    public AkashiScheduleView()
    {
        InitializeComponent();
        // The filter is attached to the default view of Rows, so grid bindings that use that view
        // are filtered too.
        RowsView = CollectionViewSource.GetDefaultView(Rows);
        RowsView.Filter = FilterRow;
        // Set before the buttons are built so the first highlight marks today.
        dayFilter = CurrentKanColleWeekday();
        BuildWeekdayButtons();
        DataContext = this;
    }

    /// <summary>
    /// SQLite から永続化済みのお気に入りを読み込む。
    /// （リロード・ツール再起動でも状態を保持）
    /// </summary>
    public async Task LoadFavoritesAsync(SqliteStorage recordStorage)
    {
        if (!Dispatcher.CheckAccess())
        {
            // InvokeAsync of an async lambda gives a task whose result is the inner load task, so
            // both awaits are needed to wait for the load to finish.
            await await Dispatcher.InvokeAsync(() => LoadFavoritesAsync(recordStorage)).Task;
            return;
        }

        storage = recordStorage;
        var fromDb = await recordStorage.GetAkashiFavoriteEquipmentIdsAsync();
        // Replaces the set instead of merging into it, so only the ids held in storage remain
        // favorites.
        favoriteEquipmentIds = [.. fromDb];
        // Rows that already exist are updated in place; rows built later read the set in BuildRow.
        foreach (var row in Rows)
        {
            row.IsFavorite = favoriteEquipmentIds.Contains(row.EquipmentId);
        }

        // Refresh re-applies filtering and sorting, which can depend on the favorite state.
        RowsView.Refresh();
    }

    private static int CurrentKanColleWeekday()
    {
        // The game day is counted at UTC+9 with its boundary at 05:00. For example, Tuesday 03:00
        // at UTC+9 rolls back to Monday and returns 1.
        var kancolleNow = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(9));
        if (kancolleNow.Hour < 5)
        {
            kancolleNow = kancolleNow.AddDays(-1);
        }

        return (int)kancolleNow.DayOfWeek;
    }

    public ICollectionView RowsView { get; }

    public void SetMaster(AkashiMasterDocument? document)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Each setter switches to the UI thread synchronously before it touches state or rows.
            Dispatcher.Invoke(() => SetMaster(document));
            return;
        }

        master = document;
        Rebuild();
    }

    public void SetNameMaps(AkashiNameMaps? maps)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetNameMaps(maps));
            return;
        }

        nameMaps = maps ?? AkashiNameMaps.Empty;
        Rebuild();
    }

    public void SetImageResolver(GameImageResolver? resolver)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetImageResolver(resolver));
            return;
        }

        images = resolver;
        // Both icons are resolved once here and shared by every stage view model; Rebuild then
        // gives existing rows the new icons.
        devMatIcon = images?.ResolveResourceIcon(BrowserCacheResourceIcon.DevelopmentMaterial);
        screwIcon = images?.ResolveResourceIcon(BrowserCacheResourceIcon.ImprovementMaterial);
        Rebuild();
    }

    // ---------- data -> rows ----------

    private void Rebuild()
    {
        // Row data is init-only, so a change of names, icons or master needs new row instances
        // rather than edits.
        Rows.Clear();

        if (master is not null)
        {
            foreach (var equipment in master.AkashiImprovements)
            {
                // Each recipe gets its own row, so an equipment with several recipes shows several
                // rows with the same EquipmentId.
                foreach (var recipe in equipment.Recipes)
                {
                    Rows.Add(BuildRow(equipment, recipe));
                }
            }
        }

        RowsView.Refresh();
        UpdateStatus();
    }

    private AkashiRowViewModel BuildRow(AkashiEquipment equipment, AkashiRecipe recipe)
    {
        var equipmentName = nameMaps.ResolveEquipmentName(equipment.EquipmentId);
        var iconType = nameMaps.ResolveEquipmentIconType(equipment.EquipmentId);

        // Union of the weekdays of all conditions, with values outside 0–6 ignored. For example,
        // conditions with {1,3} and {3,5} mark Monday, Wednesday and Friday.
        var days = new bool[7];
        var conditionParts = new List<string>();
        foreach (var condition in recipe.Conditions)
        {
            foreach (var weekday in condition.Weekdays)
            {
                if (weekday is >= 0 and < 7) days[weekday] = true;
            }

            var ship = condition.SecretaryShipIds.Count == 0
                ? "（艦指定なし）"
                : string.Join("・", condition.SecretaryShipIds.Select(nameMaps.ResolveShipName));
            // Weekdays are sorted and out-of-range values dropped. For example, ships A and B with
            // days {3,1} give "A・B（月水）".
            var occasions = condition.Weekdays.Count == 0
                ? "-"
                : string.Concat(condition.Weekdays.OrderBy(d => d).Where(d => d is >= 0 and < 7).Select(d => WeekdayLabels[d]));
            conditionParts.Add($"{ship}（{occasions}）");
        }

        // Empty when there is no conversion target; HasConvertName and the context menu item
        // depend on this.
        var convertName = recipe.ConvertToEquipmentId is int convertId
            ? nameMaps.ResolveEquipmentName(convertId)
            : string.Empty;

        return new AkashiRowViewModel
        {
            EquipmentId = equipment.EquipmentId,
            EquipmentName = equipmentName,
            EquipmentIcon = images?.ResolveEquipmentIcon(iconType),
            IsFavorite = favoriteEquipmentIds.Contains(equipment.EquipmentId),
            ConvertName = convertName,
            ConditionsText = conditionParts.Count > 0 ? string.Join("\n", conditionParts) : "--",
            Days = days,
            ReviewStatus = equipment.Review?.Status ?? string.Empty,
            ReviewText = FormatReview(equipment.Review?.Status),
            P1 = BuildStage(recipe.Cost?.Star0to5),
            P2 = BuildStage(recipe.Cost?.Star6to9),
            Conv = BuildStage(recipe.Cost?.StarMax),
            SearchText = $"{equipment.EquipmentId} {equipmentName} {convertName} {string.Join(" ", conditionParts)}".ToLowerInvariant(),
        };
    }

    private AkashiStageViewModel BuildStage(AkashiStage? stage)
    {
        // A missing stage still gets both icons, and its visibility flags show the placeholder in
        // place of the cost cells.
        if (stage is null)
        {
            return new AkashiStageViewModel
            {
                HasStage = false,
                StageVisibility = Visibility.Collapsed,
                MissingVisibility = Visibility.Visible,
                DevMatIcon = devMatIcon,
                ScrewIcon = screwIcon,
            };
        }

        var consumeParts = new List<string>();
        foreach (var consume in stage.ConsumeEquipments)
        {
            consumeParts.Add($"{nameMaps.ResolveEquipmentName(consume.EquipmentId)}×{consume.Count}");
        }

        foreach (var item in stage.ConsumeItems)
        {
            // Items used only at a given star level get a prefix, as in "★6 name×2".
            var atStar = item.AtStar is int s ? $"★{s} " : string.Empty;
            consumeParts.Add($"{atStar}{nameMaps.ResolveUseItemName(item.UseItemId)}×{item.Count}");
        }

        return new AkashiStageViewModel
        {
            HasStage = true,
            StageVisibility = Visibility.Visible,
            MissingVisibility = Visibility.Collapsed,
            DevMatIcon = devMatIcon,
            ScrewIcon = screwIcon,
            DevNormal = stage.DevMat.ToString(CultureInfo.InvariantCulture),
            DevCertain = stage.DevMatCertain.ToString(CultureInfo.InvariantCulture),
            ScrewNormal = stage.Screw.ToString(CultureInfo.InvariantCulture),
            ScrewCertain = stage.ScrewCertain.ToString(CultureInfo.InvariantCulture),
            ConsumeText = consumeParts.Count > 0 ? "+ " + string.Join(", ", consumeParts) : string.Empty,
        };
    }

    /// <summary>
    /// "partial" and "needsReview" show the same label; null or any other status shows "--".
    /// </summary>
    private static string FormatReview(string? status) => status switch
    {
        "verified" => "確定",
        "partial" => "要確認",
        "needsReview" => "要確認",
        _ => "--",
    };

    /// <summary>
    /// Only IsFavorite can change and notify; every other value is fixed at construction, which is
    /// why Rebuild makes new rows.
    /// </summary>
    public sealed class AkashiRowViewModel : INotifyPropertyChanged
    {
        public required int EquipmentId { get; init; }
        public required string EquipmentName { get; init; }
        public required ImageSource? EquipmentIcon { get; init; }
        private bool isFavorite;
        public required bool IsFavorite
        {
            get => isFavorite;
            set
            {
                // The early return lets OnToggleFavoriteClick set the same value on every matching
                // row without raising duplicate notifications.
                if (isFavorite == value)
                {
                    return;
                }

                isFavorite = value;
                // The three computed properties depend on isFavorite, so their change is raised
                // too and their bindings update.
                OnPropertyChanged(nameof(IsFavorite));
                OnPropertyChanged(nameof(FavoriteText));
                OnPropertyChanged(nameof(FavoriteSortKey));
                OnPropertyChanged(nameof(FavoriteMenuText));
            }
        }
        public string FavoriteText => IsFavorite ? "★" : string.Empty;
        /// <summary>
        /// An ascending sort on this key puts favorites first.
        /// </summary>
        public int FavoriteSortKey => IsFavorite ? 0 : 1;
        public string FavoriteMenuText => IsFavorite ? "お気に入りから削除" : "お気に入りに追加";
        public required string ConvertName { get; init; }
        public bool HasConvertName => !string.IsNullOrWhiteSpace(ConvertName);
        public required string ConditionsText { get; init; }
        public required bool[] Days { get; init; }
        public required string ReviewStatus { get; init; }
        public required string ReviewText { get; init; }
        public required AkashiStageViewModel P1 { get; init; }
        public required AkashiStageViewModel P2 { get; init; }
        public required AkashiStageViewModel Conv { get; init; }
        public required string SearchText { get; init; }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// StageVisibility and MissingVisibility are always set as opposites, so exactly one of the two
    /// parts shows.
    /// </summary>
    public sealed class AkashiStageViewModel
    {
        public bool HasStage { get; init; }
        public Visibility StageVisibility { get; init; }
        public Visibility MissingVisibility { get; init; }
        public ImageSource? DevMatIcon { get; init; }
        public ImageSource? ScrewIcon { get; init; }
        public string DevNormal { get; init; } = string.Empty;
        public string DevCertain { get; init; } = string.Empty;
        public string ScrewNormal { get; init; } = string.Empty;
        public string ScrewCertain { get; init; } = string.Empty;
        public string ConsumeText { get; init; } = string.Empty;
    }

    // ---------- toolbar ----------

    private void BuildWeekdayButtons()
    {
        // The "all" button's tag of -1 matches the no-filter value of dayFilter.
        var all = new ToggleButton { Content = "全", Tag = -1, Style = (Style)FindResource("AkashiWeekdayButtonStyle") };
        all.Click += OnWeekdayClick;
        WeekdayPanel.Children.Add(all);

        for (var i = 0; i < WeekdayLabels.Length; i++)
        {
            var button = new ToggleButton
            {
                Content = WeekdayLabels[i],
                Tag = i,
                Style = (Style)FindResource("AkashiWeekdayButtonStyle"),
            };
            button.Click += OnWeekdayClick;
            WeekdayPanel.Children.Add(button);
        }

        HighlightWeekday();
    }

    private void OnWeekdayClick(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton button && button.Tag is int day)
        {
            // The clicked button's Tag becomes the filter, so each button selects its own day or
            // all days.
            dayFilter = day;
            HighlightWeekday();
            RowsView.Refresh();
            UpdateStatus();
        }
    }

    private void HighlightWeekday()
    {
        foreach (var child in WeekdayPanel.Children)
        {
            if (child is ToggleButton button && button.Tag is int day)
            {
                // Every button is set again from dayFilter, which makes the toggles exclusive. A
                // click on the checked button unchecks it, and this line checks it again.
                button.IsChecked = day == dayFilter;
            }
        }
    }

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        // The search is applied only on Enter or the search button, not on each keystroke.
        if (e.Key == Key.Enter)
        {
            ApplySearch();
        }
    }

    private void OnSearchClick(object sender, RoutedEventArgs e) => ApplySearch();

    private void ApplySearch()
    {
        ApplySearchText(SearchBox.Text);
    }

    private void ApplySearchText(string text)
    {
        SearchBox.Text = text;
        searchText = SearchBox.Text.Trim().ToLowerInvariant();
        RowsView.Refresh();
        UpdateStatus();
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e)
    {
        dayFilter = -1;
        SearchBox.Text = string.Empty;
        searchText = string.Empty;
        HighlightWeekday();
        RowsView.Refresh();
        UpdateStatus();
    }

    private bool FilterRow(object item)
    {
        if (item is not AkashiRowViewModel row)
        {
            return false;
        }

        // The row is hidden when a day is selected and the row has no recipe on that day.
        if (dayFilter >= 0 && !row.Days[dayFilter])
        {
            return false;
        }

        if (!string.IsNullOrEmpty(searchText))
        {
            // All tokens must match, in any order. For example, "a b" needs both "a" and "b"
            // somewhere in the row's SearchText.
            var tokens = searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!tokens.All(token => row.SearchText.Contains(token, StringComparison.Ordinal)))
            {
                return false;
            }
        }

        return true;
    }

    private void UpdateStatus()
    {
        // Counts the rows that pass the current filter by enumerating the view.
        var visible = RowsView.Cast<object>().Count();
        var dayLabel = dayFilter >= 0 ? $" ({WeekdayLabels[dayFilter]}曜)" : string.Empty;
        StatusText.Text = master is null
            ? "マスター未取得"
            : $"表示 {visible} / 全 {Rows.Count} 分岐{dayLabel}";

        // The empty panel shows when there are no rows or every row is filtered out. Its text
        // tells three cases apart: no master, a master with no recipes, or filters that exclude
        // every row.
        EmptyStatePanel.Visibility = Rows.Count == 0 || visible == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyStateText.Text = master is null
            ? "改修マスターが取得できていません（ログイン後に再取得されます）"
            : Rows.Count == 0 ? "改修データがありません" : "条件に一致する改修がありません";
    }

    private void OnScheduleGridPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to its grid row; right-clicks outside a row are left
        // to the default handling.
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row?.DataContext is not AkashiRowViewModel viewModel)
        {
            return;
        }

        // The row is selected before the menu opens so the selection matches the menu's row, and
        // Handled stops the default right-click handling.
        row.IsSelected = true;
        ScheduleGrid.SelectedItem = viewModel;
        row.Focus();

        var menu = CreateRowContextMenu(viewModel);
        menu.PlacementTarget = row;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// A new menu is built on each click, so the favorite header shows the current state, and every
    /// item carries the row as DataContext for TryGetMenuRow.
    /// </summary>
    private ContextMenu CreateRowContextMenu(AkashiRowViewModel row)
    {
        var searchEquipment = new MenuItem { Header = "装備名で Google 検索", DataContext = row };
        searchEquipment.Click += OnSearchEquipmentNameClick;

        var searchConvert = new MenuItem
        {
            Header = "改修先装備名で Google 検索",
            DataContext = row,
            IsEnabled = row.HasConvertName,
        };
        searchConvert.Click += OnSearchConvertNameClick;

        var toggleFavorite = new MenuItem { Header = row.FavoriteMenuText, DataContext = row };
        toggleFavorite.Click += OnToggleFavoriteClick;

        var menu = new ContextMenu { DataContext = row };
        menu.Items.Add(searchEquipment);
        menu.Items.Add(searchConvert);
        menu.Items.Add(new Separator());
        menu.Items.Add(toggleFavorite);
        return menu;
    }

    private void OnSearchEquipmentNameClick(object sender, RoutedEventArgs e)
    {
        if (TryGetMenuRow(sender, out var row))
        {
            ExternalSearchLauncher.OpenGoogleSearch($"艦これ {row.EquipmentName}", "明石改修 装備名");
        }
    }

    private void OnSearchConvertNameClick(object sender, RoutedEventArgs e)
    {
        if (TryGetMenuRow(sender, out var row) && row.HasConvertName)
        {
            ExternalSearchLauncher.OpenGoogleSearch($"艦これ {row.ConvertName}", "明石改修 改修先装備名");
        }
    }

    private async void OnToggleFavoriteClick(object sender, RoutedEventArgs e)
    {
        if (!TryGetMenuRow(sender, out var row))
        {
            return;
        }

        // The clicked row is flipped first, then the set, then every other row with the same
        // equipment id, so all recipes of one equipment keep the same flag.
        row.IsFavorite = !row.IsFavorite;
        if (row.IsFavorite)
        {
            _ = favoriteEquipmentIds.Add(row.EquipmentId);
        }
        else
        {
            _ = favoriteEquipmentIds.Remove(row.EquipmentId);
        }

        foreach (var equipmentRow in Rows.Where(item => item.EquipmentId == row.EquipmentId))
        {
            equipmentRow.IsFavorite = row.IsFavorite;
        }

        // SQLite に即時保存
        if (storage is not null)
        {
            // The write runs after the in-memory state and the rows have changed, so the grid
            // already shows the new state while it runs.
            await storage.SetAkashiFavoriteEquipmentAsync(row.EquipmentId, row.IsFavorite);
        }

        // Refresh re-applies filtering and sorting to the changed favorite flags.
        RowsView.Refresh();
    }

    private static bool TryGetMenuRow(object sender, out AkashiRowViewModel row)
    {
        // Stays null when the method returns false, so callers use row only on true.
        row = null!;
        if (sender is FrameworkElement { DataContext: AkashiRowViewModel viewModel })
        {
            row = viewModel;
            return true;
        }

        return false;
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            // Climbs the visual tree one parent at a time and returns null when it passes the root
            // with no match.
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
