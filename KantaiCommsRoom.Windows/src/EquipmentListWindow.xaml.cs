/*
 * Keeps the whole equipment inventory as one view model per owned instance and shows it as
 * aggregated rows. RebuildRows filters by lock state, improvement, selected category names and a
 * name substring, then merges instances that share lock, category, equipment id, improvement level
 * and aircraft level into one row with a count and an equipping-ship list. Each inventory snapshot
 * rebuilds the category chips under their big categories, and chip IsSelected changes reach
 * selectedCategories through OnCategoryOptionChanged. The initialized and suppressCategoryRefresh
 * flags stop change events from rebuilding rows while the code itself sets controls in bulk.
 * SetInventory and ApplyFilterState move onto the UI thread, and closing only hides the window
 * until CloseForShutdown is called.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using System.Collections.ObjectModel;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// 装備一覧ウィンドウ。
/// 同じ装備をまとめて表示し、個数と装備艦を集約する。
/// </summary>
public partial class EquipmentListWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Set only by CloseForShutdown; while it is false, OnClosing cancels the close and hides the
    /// window instead.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Stays false until the constructor has run InitializeComponent, so handlers that fire earlier
    /// return without touching state; ApplyFilterState also clears it for a short time so its own
    /// control updates are ignored.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// While true, chip IsSelected changes and combo selection changes are ignored, so bulk
    /// selection updates neither edit selectedCategories twice nor rebuild rows once per chip.
    /// </summary>
    private bool suppressCategoryRefresh;
    private bool lockedOnly;
    private bool improvedOnly;
    private GameImageResolver? images;

    /// <summary>
    /// Holds category names, not ids, compared ordinally; an empty set means no category filter at
    /// all.
    /// </summary>
    private readonly HashSet<string> selectedCategories = new(StringComparer.Ordinal);
    /// <summary>
    /// One entry per owned instance; RebuildRows regroups these on every rebuild and never changes
    /// them.
    /// </summary>
    private readonly List<EquipmentListItemViewModel> allItems = [];
    private string searchText = string.Empty;
    /// <summary>
    /// Empty means no column has been clicked yet, and SortAggregates falls back to
    /// ApplyDefaultOrder.
    /// </summary>
    private string sortColumn = string.Empty;
    private ListSortDirection sortDirection = ListSortDirection.Ascending;
    /// <summary>
    /// Sentinel that is always the first entry of BigCategoryNames; choosing it in the combo
    /// deselects every chip, which removes the category filter.
    /// </summary>
    private const string AllBigCategories = "すべて";

    public ObservableCollection<EquipmentCategoryGroupViewModel> CategoryGroups { get; } = [];

    public ObservableCollection<string> BigCategoryNames { get; } = [];

    public EquipmentListWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
        DataContext = this;
        initialized = true;
        // At this point allItems is empty, so the grid starts empty and the count text reads zero
        // for both numbers.
        RebuildRows();
    }

    public void SetImageResolver(GameImageResolver resolver)
    {
        // Icons are loaded during SetInventory and RebuildCategoryOptions, so the resolver must be
        // set before a snapshot arrives; until then IconSource stays null.
        images = resolver;
    }

    /// <summary>
    /// バックグラウンドスレッドから呼ばれてもマーシャリングして UI スレッドで処理する。
    /// </summary>
    public void SetInventory(IReadOnlyList<EquipmentInventoryEntry> equipment)
    {
        // Dispatcher.Invoke blocks the calling thread until the re-entered call has finished on
        // the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetInventory(equipment));
            return;
        }

        // Each call replaces the whole inventory instead of merging into it.
        allItems.Clear();
        foreach (EquipmentInventoryEntry entry in equipment)
        {
            allItems.Add(EquipmentListItemViewModel.FromEntry(entry, images?.LoadEquipmentIcon(entry.IconType)));
        }

        // Categories are rebuilt before rows so selectedCategories is already cut down to the
        // names present in this snapshot when filtering runs.
        RebuildCategoryOptions(equipment);
        RebuildRows();
    }

    public void CloseForShutdown()
    {
        allowClose = true;
        Close();
    }

    public void ApplyFilterState(Services.EquipmentListFilterState state)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ApplyFilterState(state));
            return;
        }

        // Clearing initialized makes OnSearchChanged and the checkbox handlers return when the
        // controls are set below, so searchText keeps the state value untrimmed and rows are
        // rebuilt only once.
        bool wasInitialized = initialized;
        initialized = false;
        suppressCategoryRefresh = true;
        try
        {
            searchText = state.Search ?? string.Empty;
            lockedOnly = state.LockedOnly;
            improvedOnly = state.ImprovedOnly;
            selectedCategories.Clear();
            foreach (string category in state.Categories)
            {
                selectedCategories.Add(category);
            }

            SearchBox.Text = searchText;
            LockedOnlyCheck.IsChecked = lockedOnly;
            ImprovedOnlyCheck.IsChecked = improvedOnly;

            // A category name with no matching chip stays in selectedCategories until the next
            // RebuildCategoryOptions intersects it away.
            foreach (CategoryFilterOption chip in EnumerateChips())
            {
                chip.IsSelected = selectedCategories.Contains(chip.Name);
            }
        }
        finally
        {
            suppressCategoryRefresh = false;
            // The previous value is restored instead of set to true, and the flags are reset in
            // finally so an exception cannot leave events muted.
            initialized = wasInitialized;
        }

        // Runs after the flags are restored, so it does nothing if the window was not initialized
        // before the call.
        RebuildRows();
    }

    public Services.EquipmentListFilterState GetFilterState()
    {
        // Categories is a new array copied from the set, so later chip changes do not alter the
        // returned state.
        return new Services.EquipmentListFilterState
        {
            Search = searchText,
            LockedOnly = lockedOnly,
            ImprovedOnly = improvedOnly,
            Categories = [.. selectedCategories]
        };
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e) => TopmostToggle.Toggle(this, TopmostToggleButton);

    /// <summary>
    /// Flattens every big-category group into one sequence of chips, ordered by group and then by
    /// chip.
    /// </summary>
    private IEnumerable<CategoryFilterOption> EnumerateChips() => CategoryGroups.SelectMany(group => group.Chips);

    /// <summary>
    /// 装備種別・装備名の簡略化グループからフィルタ候補と大カテゴリを作る。
    /// Wiki の分類コードは装備区分として保持し、一覧の大分類には MST の装備種別名を使う。
    /// </summary>
    private void RebuildCategoryOptions(IReadOnlyList<EquipmentInventoryEntry> equipment)
    {
        // Entries with CategoryId of zero or less, or with a blank name, get no chip; the rest are
        // grouped by id, and name and big category come from the first entry. For example, three
        // entries with the same id give one chip with Count 3.
        var groups = equipment
            .Where(entry => entry.CategoryId > 0 && !string.IsNullOrWhiteSpace(entry.CategoryName))
            .GroupBy(entry => entry.CategoryId)
            .Select(group =>
            {
                (int bigOrder, string bigName) = EquipmentCategoryGroups.Resolve(group.First().CategoryName);
                int representativeIconType = EquipmentCategoryGroups.ResolveRepresentativeIconType(
                    group.Key,
                    group.Select(entry => entry.IconType));
                return new
                {
                    CategoryId = group.Key,
                    Name = group.First().CategoryName,
                    Count = group.Count(),
                    IconType = representativeIconType,
                    BigOrder = bigOrder,
                    BigName = bigName
                };
            })
            .ToArray();

        // Handlers are removed from the old chips before they are dropped, so old chips no longer
        // feed OnCategoryOptionChanged.
        suppressCategoryRefresh = true;
        foreach (CategoryFilterOption chip in EnumerateChips())
        {
            chip.PropertyChanged -= OnCategoryOptionChanged;
        }
        CategoryGroups.Clear();
        // Big categories are ordered by BigOrder, and chips inside each one by CategoryId.
        foreach (var major in groups.GroupBy(category => (category.BigOrder, category.BigName)).OrderBy(group => group.Key.BigOrder))
        {
            // Each new chip starts selected if its name is already in selectedCategories, so a
            // selection survives a new snapshot.
            var chips = major
                .OrderBy(category => category.CategoryId)
                .Select(category => new CategoryFilterOption
                {
                    Name = category.Name,
                    CategoryId = category.CategoryId,
                    SortOrder = category.CategoryId,
                    IconSource = images?.LoadEquipmentIcon(category.IconType),
                    Count = category.Count,
                    IsSelected = selectedCategories.Contains(category.Name),
                })
                .ToArray();
            foreach (CategoryFilterOption chip in chips)
            {
                chip.PropertyChanged += OnCategoryOptionChanged;
            }
            CategoryGroups.Add(new EquipmentCategoryGroupViewModel
            {
                Name = major.Key.BigName,
                Order = major.Key.BigOrder,
                Chips = chips
            });
        }
        // The combo list is rebuilt with the sentinel first, followed by big-category names in
        // display order.
        BigCategoryNames.Clear();
        BigCategoryNames.Add(AllBigCategories);
        foreach (EquipmentCategoryGroupViewModel major in CategoryGroups)
        {
            BigCategoryNames.Add(major.Name);
        }
        suppressCategoryRefresh = false;
        // Drops names that no longer have a chip; for example, {A, B} becomes {A} when the new
        // snapshot only has A.
        selectedCategories.IntersectWith(groups.Select(category => category.Name));
    }

    private void RebuildRows()
    {
        // Skipped until construction finishes, and while ApplyFilterState is setting controls.
        if (!initialized)
        {
            return;
        }

        // Instances that differ only in improvement or aircraft level stay on separate rows; three
        // ★0 copies and one ★2 copy of the same equipment give rows with counts 3 and 1.
        IEnumerable<EquipmentAggregateRowViewModel> aggregated = allItems
            .Where(PassesFilter)
            .GroupBy(item => new
            {
                item.Locked,
                item.CategoryId,
                item.EquipmentId,
                item.ImprovementLevel,
                item.AircraftLevel
            })
            .Select(BuildAggregateRow);

        // Materialized once, so the grid binding and the count sum read the same sorted list.
        List<EquipmentAggregateRowViewModel> aggregates = SortAggregates(aggregated).ToList();
        EquipmentGrid.ItemsSource = aggregates;

        int totalInstances = aggregates.Sum(row => row.Count);
        // The first number counts every instance, and the second counts only the instances that
        // passed the filter.
        CountText.Text = $"全 {allItems.Count} 個 / 表示 {totalInstances} 個";
    }

    /// <summary>
    /// GroupBy never yields an empty group, so instances[0] exists; stats come from that first
    /// instance, and the bonus can be read from it because category and improvement level are both
    /// in the grouping key.
    /// </summary>
    private static EquipmentAggregateRowViewModel BuildAggregateRow(IEnumerable<EquipmentListItemViewModel> group)
    {
        List<EquipmentListItemViewModel> instances = group.ToList();
        EquipmentListItemViewModel first = instances[0];
        ImprovementStatBonus improvementBonus = EquipmentImprovementBonus.Compute(first.CategoryId, first.ImprovementLevel);
        return new EquipmentAggregateRowViewModel
        {
            FirepowerBonus = improvementBonus.Firepower,
            TorpedoBonus = improvementBonus.Torpedo,
            LineOfSightBonus = improvementBonus.LineOfSight,
            IconSource = first.IconSource,
            Locked = first.Locked,
            CategoryId = first.CategoryId,
            CategoryName = first.CategoryName,
            EquipmentId = first.EquipmentId,
            Name = first.Name,
            ImprovementLevel = first.ImprovementLevel,
            AircraftLevel = first.AircraftLevel,
            EquippedShips = FormatEquippedShips(instances),
            Count = instances.Count,
            Firepower = first.Firepower,
            Torpedo = first.Torpedo,
            Bombing = first.Bombing,
            AntiAir = first.AntiAir,
            AntiSubmarine = first.AntiSubmarine,
            LineOfSight = first.LineOfSight,
            Accuracy = first.Accuracy,
            Evasion = first.Evasion,
            Armor = first.Armor,
            Range = first.Range
        };
    }

    /// <summary>
    /// Blank ship names mean unequipped. For example, B, blank, A, B gives "A、B、なし"; if every
    /// instance is blank the result is "なし" alone.
    /// </summary>
    private static string FormatEquippedShips(IReadOnlyList<EquipmentListItemViewModel> instances)
    {
        List<string> ships = instances
            .Select(instance => instance.EquippedByShipName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
        bool hasUnequipped = instances.Any(instance => string.IsNullOrWhiteSpace(instance.EquippedByShipName));
        if (ships.Count == 0)
        {
            return "なし";
        }

        string text = string.Join("、", ships);
        return hasUnequipped ? text + "、なし" : text;
    }

    /// <summary>
    /// The clicked column is the primary key, and the default order breaks ties, so rows with equal
    /// keys keep a stable, meaningful order.
    /// </summary>
    private IOrderedEnumerable<EquipmentAggregateRowViewModel> SortAggregates(IEnumerable<EquipmentAggregateRowViewModel> rows)
    {
        if (string.IsNullOrEmpty(sortColumn))
        {
            return ApplyDefaultOrder(rows);
        }
        var ordered = sortDirection == ListSortDirection.Ascending
            ? rows.OrderBy(SortKey)
            : rows.OrderByDescending(SortKey);
        return ordered
            .ThenByDescending(row => row.Locked)
            .ThenBy(row => row.CategoryId)
            .ThenBy(row => row.EquipmentId)
            .ThenByDescending(row => row.ImprovementLevel)
            .ThenByDescending(row => row.AircraftLevel);
    }

    /// <summary>
    /// Locked rows come first, then rows by category and equipment id, with higher improvement and
    /// aircraft levels first within each equipment.
    /// </summary>
    private static IOrderedEnumerable<EquipmentAggregateRowViewModel> ApplyDefaultOrder(IEnumerable<EquipmentAggregateRowViewModel> rows)
    {
        return rows
            .OrderByDescending(row => row.Locked)
            .ThenBy(row => row.CategoryId)
            .ThenBy(row => row.EquipmentId)
            .ThenByDescending(row => row.ImprovementLevel)
            .ThenByDescending(row => row.AircraftLevel);
    }

    /// <summary>
    /// Firepower, torpedo and line of sight sort by their display properties rather than the base
    /// stat; an unknown member path falls back to CategoryId.
    /// </summary>
    private IComparable SortKey(EquipmentAggregateRowViewModel row)
    {
        return sortColumn switch
        {
            nameof(EquipmentAggregateRowViewModel.Locked) => row.Locked,
            nameof(EquipmentAggregateRowViewModel.EquipmentId) => row.EquipmentId,
            nameof(EquipmentAggregateRowViewModel.CategoryId) => row.CategoryId,
            nameof(EquipmentAggregateRowViewModel.Name) => row.Name,
            nameof(EquipmentAggregateRowViewModel.ImprovementLevel) => row.ImprovementLevel,
            nameof(EquipmentAggregateRowViewModel.AircraftLevel) => row.AircraftLevel,
            nameof(EquipmentAggregateRowViewModel.Count) => row.Count,
            nameof(EquipmentAggregateRowViewModel.Firepower) => row.FirepowerDisplay,
            nameof(EquipmentAggregateRowViewModel.Torpedo) => row.TorpedoDisplay,
            nameof(EquipmentAggregateRowViewModel.Bombing) => row.Bombing,
            nameof(EquipmentAggregateRowViewModel.AntiAir) => row.AntiAir,
            nameof(EquipmentAggregateRowViewModel.AntiSubmarine) => row.AntiSubmarine,
            nameof(EquipmentAggregateRowViewModel.LineOfSight) => row.LineOfSightDisplay,
            nameof(EquipmentAggregateRowViewModel.Accuracy) => row.Accuracy,
            nameof(EquipmentAggregateRowViewModel.Evasion) => row.Evasion,
            nameof(EquipmentAggregateRowViewModel.Armor) => row.Armor,
            nameof(EquipmentAggregateRowViewModel.Range) => row.Range,
            nameof(EquipmentAggregateRowViewModel.EquippedShips) => row.EquippedShips,
            _ => row.CategoryId
        };
    }

    /// <summary>
    /// Columns without a SortMemberPath are left to the grid's own handling; the rest are marked
    /// handled because rows are sorted here and ItemsSource is replaced on each rebuild.
    /// </summary>
    private void OnSorting(object sender, DataGridSortingEventArgs e)
    {
        string memberPath = e.Column.SortMemberPath;
        if (string.IsNullOrEmpty(memberPath))
        {
            return;
        }
        e.Handled = true;
        // Clicking the same column while ascending switches it to descending; every other click
        // sets ascending, so three clicks on Name give ascending, descending, ascending.
        sortDirection = string.Equals(sortColumn, memberPath, StringComparison.Ordinal) && sortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        sortColumn = memberPath;

        // Because the grid's sort was bypassed, the header arrows are set here: only the clicked
        // column shows a direction and all others are cleared.
        foreach (DataGridColumn column in EquipmentGrid.Columns)
        {
            column.SortDirection = string.Equals(column.SortMemberPath, memberPath, StringComparison.Ordinal)
                ? sortDirection
                : (ListSortDirection?)null;
        }
        RebuildRows();
    }

    private void OnEquipmentGridPreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Finds the row under the click from the original event source; clicks on headers or empty
        // space find no row and are ignored.
        DataGridRow? row = ItemsControl.ContainerFromElement(EquipmentGrid, e.OriginalSource as DependencyObject) as DataGridRow;
        if (row?.DataContext is not EquipmentAggregateRowViewModel item)
        {
            return;
        }

        // The row is selected and focused before the menu opens so the highlighted row matches the
        // menu's target.
        row.IsSelected = true;
        EquipmentGrid.SelectedItem = item;
        row.Focus();

        // Each menu item carries the row view model as DataContext, and the click handlers read
        // the equipment name back from it.
        var searchByName = new MenuItem { Header = "装備名で Google 検索", DataContext = item };
        searchByName.Click += OnSearchEquipmentNameClick;

        var openWiki = new MenuItem { Header = "艦これ攻略Wikiで装備を確認", DataContext = item };
        openWiki.Click += OnOpenEquipmentWikiClick;

        var menu = new ContextMenu { DataContext = item, PlacementTarget = row };
        menu.Items.Add(searchByName);
        menu.Items.Add(openWiki);
        menu.IsOpen = true;
        e.Handled = true;
    }

    private static void OnSearchEquipmentNameClick(object sender, RoutedEventArgs e)
    {
        // Searches the equipment name with the game title added in front as a prefix.
        if (sender is FrameworkElement { DataContext: EquipmentAggregateRowViewModel item })
        {
            ExternalSearchLauncher.OpenGoogleSearch("艦これ " + item.Name, "装備一覧 装備名");
        }
    }

    private static void OnOpenEquipmentWikiClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: EquipmentAggregateRowViewModel item })
        {
            ExternalSearchLauncher.OpenKancolleWikiEquipment(item.Name, "装備一覧 装備名");
        }
    }

    /// <summary>
    /// An instance passes only if it meets every active condition; improvedOnly rejects levels of
    /// zero or less, categories match by name, and the name search is an ordinal, case-insensitive
    /// substring check.
    /// </summary>
    private bool PassesFilter(EquipmentListItemViewModel equipment)
    {
        if (lockedOnly && !equipment.Locked)
        {
            return false;
        }

        if (improvedOnly && equipment.ImprovementLevel <= 0)
        {
            return false;
        }

        if (selectedCategories.Count > 0 && !selectedCategories.Contains(equipment.CategoryName))
        {
            return false;
        }

        return searchText.Length == 0 || equipment.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!initialized)
        {
            return;
        }
        // Trimmed so leading or trailing spaces do not change which names match.
        searchText = SearchBox.Text.Trim();
        RebuildRows();
    }

    private void OnCategoryOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes from chips are handled here; bulk updates made with suppression
        // on are skipped.
        if (suppressCategoryRefresh || !initialized || e.PropertyName != nameof(CategoryFilterOption.IsSelected)
            || sender is not CategoryFilterOption option)
        {
            return;
        }

        if (option.IsSelected)
        {
            selectedCategories.Add(option.Name);
        }
        else
        {
            selectedCategories.Remove(option.Name);
        }
        RebuildRows();
    }

    private void OnClearCategories(object? sender, RoutedEventArgs? e)
    {
        // The combo is reset first with its handler muted, so resetting it cannot trigger a
        // big-category selection.
        SetCombo(AllBigCategories);
        suppressCategoryRefresh = true;
        selectedCategories.Clear();
        foreach (CategoryFilterOption chip in EnumerateChips())
        {
            chip.IsSelected = false;
        }
        suppressCategoryRefresh = false;
        RebuildRows();
    }

    private void OnBigCategorySelected(object? sender, SelectionChangedEventArgs e)
    {
        // Deselecting the combo gives a null item and is ignored, as is any change made while
        // SetCombo or another bulk update is running.
        if (!initialized || suppressCategoryRefresh || BigCategoryCombo.SelectedItem is not string big)
        {
            return;
        }

        suppressCategoryRefresh = true;
        selectedCategories.Clear();
        foreach (EquipmentCategoryGroupViewModel major in CategoryGroups)
        {
            // Replaces the previous selection with exactly the chips of the chosen big category;
            // the sentinel selects no chip, which removes the category filter.
            bool select = big != AllBigCategories
                && string.Equals(major.Name, big, StringComparison.Ordinal);
            foreach (CategoryFilterOption chip in major.Chips)
            {
                chip.IsSelected = select;
                if (select)
                {
                    selectedCategories.Add(chip.Name);
                }
            }
        }
        suppressCategoryRefresh = false;
        RebuildRows();
    }

    private void SetCombo(string value)
    {
        // Guards calls made before InitializeComponent has assigned the combo field.
        if (BigCategoryCombo == null)
        {
            return;
        }
        // Suppression keeps OnBigCategorySelected from acting on this programmatic change.
        suppressCategoryRefresh = true;
        BigCategoryCombo.SelectedItem = value;
        suppressCategoryRefresh = false;
    }

    private void OnLockedChanged(object? sender, RoutedEventArgs? e)
    {
        if (!initialized)
        {
            return;
        }

        // An indeterminate checkbox state counts as unchecked.
        lockedOnly = LockedOnlyCheck.IsChecked.GetValueOrDefault();
        RebuildRows();
    }

    private void OnImprovedChanged(object? sender, RoutedEventArgs? e)
    {
        if (!initialized)
        {
            return;
        }

        improvedOnly = ImprovedOnlyCheck.IsChecked.GetValueOrDefault();
        RebuildRows();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
        {
            return;
        }

        // The close is cancelled and the window hidden, so its filters and rows stay in place
        // until the window is shown again.
        e.Cancel = true;
        Hide();
    }
}
