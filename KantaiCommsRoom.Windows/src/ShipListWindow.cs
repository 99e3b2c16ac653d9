/*
 * Shows the ship roster in a filterable list, sorted by reading (Yomi), with filters for search
 * text, locked, remodel-ready, daihatsu-capable, sally area and ship type. SetRoster,
 * ApplyFilterState and RefreshSallyDisplayNames move themselves onto the UI thread first.
 * SetRoster then updates rows in place, rebuilds the type and sally checkbox options, and
 * refreshes the view. Filter state lives in private fields and hash sets that FilterShip reads,
 * and the control event handlers write to them. The initialized and suppress flags stop those
 * handlers from reacting to changes the code makes itself. Closing the window only hides it unless
 * CloseForShutdown was called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Services;
using Wpf.Ui.Controls;
using MediaImageSource = System.Windows.Media.ImageSource;

namespace KantaiCommsRoom.Windows;

public partial class ShipListWindow : FluentWindow
{
    /// <summary>
    /// Shared by every instance and used to name each sally area except area 0.
    /// </summary>
    private static readonly ISallyAreaLabelResolver SallyAreaLabelResolver = DefaultSallyAreaLabelResolver.Instance;

    /// <summary>
    /// Ticked ship type names. An empty set turns the type filter off. Ordinal comparison matches
    /// the grouping in RebuildTypeOptions.
    /// </summary>
    private readonly HashSet<string> selectedTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Ticked sally area numbers, taken from each option's SortOrder. An empty set turns the sally
    /// filter off.
    /// </summary>
    private readonly HashSet<int> selectedSallyAreas = new();
    private string searchText = string.Empty;
    private bool allowClose;
    /// <summary>
    /// Stays false until the constructor ends and again while ApplyFilterState runs, so the search
    /// and checkbox handlers return early on those changes.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// These two flags make the option PropertyChanged handlers ignore IsSelected changes while
    /// options are rebuilt or set in bulk.
    /// </summary>
    private bool suppressTypeRefresh;
    private bool suppressSallyRefresh;
    /// <summary>
    /// True only when some ship has an area above 0. When it is false, FilterShip skips the sally
    /// filter and the sally column and list are collapsed.
    /// </summary>
    private bool hasActiveSallyAreas;
    private bool lockedOnly;
    private bool remodelOnly;
    private bool daihatsuOnly;

    public ShipListWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);

        // Filtering and sorting are set on the default view of Items, which is the view the list
        // binds to.
        ItemsView = CollectionViewSource.GetDefaultView(Items);
        ItemsView.Filter = FilterShip;
        ItemsView.SortDescriptions.Add(new SortDescription(nameof(ShipListItemViewModel.Yomi), ListSortDirection.Ascending));
        DataContext = this;
        // Set last, so any handler that fires earlier in construction returns early.
        initialized = true;

        UpdateCountText();
    }

    public ObservableCollection<ShipListItemViewModel> Items { get; } = new();

    public ObservableCollection<CategoryFilterOption> TypeOptions { get; } = new();

    public ObservableCollection<CategoryFilterOption> SallyOptions { get; } = new();

    public ICollectionView ItemsView { get; }

    public void RefreshSallyDisplayNames()
    {
        // When called from another thread, the call re-runs synchronously on the dispatcher and
        // then returns.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(RefreshSallyDisplayNames);
            return;
        }

        foreach (ShipListItemViewModel item in Items)
        {
            item.RefreshSallyDisplayName();
        }

        foreach (CategoryFilterOption option in SallyOptions)
        {
            // For sally options, SortOrder holds the area number, so area 0 gets the fixed "札なし"
            // label.
            option.Name = option.SortOrder == 0 ? "札なし" : SallyAreaLabelResolver.GetDisplayName(option.SortOrder);
        }
    }

    public void SetRoster(IReadOnlyList<ShipRosterEntry> ships, Func<string, MediaImageSource?> bannerResolver)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => SetRoster(ships, bannerResolver));
            return;
        }

        // Rows are reconciled first. The option rebuilds that follow then drop selections that no
        // longer match the new roster, and a single Refresh picks up both the row changes and the
        // filter changes.
        ReconcileRosterRows(Items, ships, bannerResolver);
        RebuildTypeOptions(ships);
        RebuildSallyOptions(ships);
        ItemsView.Refresh();
        UpdateCountText();
    }

    public void CloseForShutdown()
    {
        // Must be set before Close so OnClosing lets the close go through.
        allowClose = true;
        Close();
    }

    public void ApplyFilterState(ShipListFilterState state)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => ApplyFilterState(state));
            return;
        }

        // Clearing initialized makes the handlers ignore the control assignments below. Without it
        // they would re-read the controls, for example trimming the search text, and refresh once
        // per control.
        bool previousInitialized = initialized;
        initialized = false;
        suppressTypeRefresh = true;
        suppressSallyRefresh = true;
        try
        {
            searchText = state.Search ?? string.Empty;
            lockedOnly = state.LockedOnly;
            remodelOnly = state.RemodelOnly;
            daihatsuOnly = state.DaihatsuOnly;

            selectedSallyAreas.Clear();
            // Negative areas are dropped, as RebuildSallyOptions also does.
            foreach (int area in state.SallyAreas.Where(area => area >= 0))
            {
                selectedSallyAreas.Add(area);
            }

            selectedTypes.Clear();
            // Names are not checked against TypeOptions here. Unknown names stay selected and take
            // part in filtering until the next RebuildTypeOptions intersects them.
            foreach (string type in state.Types)
            {
                selectedTypes.Add(type);
            }

            SearchBox.Text = searchText;
            LockedOnlyCheck.IsChecked = lockedOnly;
            RemodelOnlyCheck.IsChecked = remodelOnly;
            DaihatsuOnlyCheck.IsChecked = daihatsuOnly;
            foreach (CategoryFilterOption option in SallyOptions)
            {
                option.IsSelected = selectedSallyAreas.Contains(option.SortOrder);
            }

            foreach (CategoryFilterOption option in TypeOptions)
            {
                option.IsSelected = selectedTypes.Contains(option.Name);
            }
        }
        finally
        {
            // Restored in finally, so a control assignment that throws still leaves the handlers
            // working.
            suppressSallyRefresh = false;
            suppressTypeRefresh = false;
            initialized = previousInitialized;
        }

        // A single refresh and count update after all the fields have changed.
        ItemsView.Refresh();
        UpdateCountText();
    }

    public ShipListFilterState GetFilterState()
    {
        return new ShipListFilterState
        {
            Search = searchText,
            LockedOnly = lockedOnly,
            RemodelOnly = remodelOnly,
            DaihatsuOnly = daihatsuOnly,
            SallyAreas = selectedSallyAreas.Order().ToArray(),
            Types = selectedTypes.ToArray()
        };
    }

    /// <summary>
    /// Splits IDs into removed (current but not next), kept (in both, in next order) and added
    /// (next only), each without duplicates. Example: current [1,2,3], next [3,4,4] gives removed
    /// [1,2], kept [3], added [4].
    /// </summary>
    internal static ShipListRosterReconcilePlan BuildRosterReconcilePlan(
        IReadOnlyList<int> currentRosterIds,
        IReadOnlyList<int> nextRosterIds)
    {
        HashSet<int> currentSet = currentRosterIds.ToHashSet();
        HashSet<int> nextSet = nextRosterIds.ToHashSet();
        return new ShipListRosterReconcilePlan(
            currentRosterIds.Where(id => !nextSet.Contains(id)).Distinct().ToArray(),
            nextRosterIds.Where(currentSet.Contains).Distinct().ToArray(),
            nextRosterIds.Where(id => !currentSet.Contains(id)).Distinct().ToArray());
    }

    private static void ReconcileRosterRows(
        ObservableCollection<ShipListItemViewModel> items,
        IReadOnlyList<ShipRosterEntry> ships,
        Func<string, MediaImageSource?> bannerResolver)
    {
        ShipListRosterReconcilePlan plan = BuildRosterReconcilePlan(
            items.Select(item => item.RosterId).ToArray(),
            ships.Select(ship => ship.RosterId).ToArray());
        if (plan.RemovedRosterIds.Count > 0)
        {
            HashSet<int> removed = plan.RemovedRosterIds.ToHashSet();
            // Going backwards keeps RemoveAt from shifting rows not yet checked. Every row
            // carrying a removed ID goes, duplicates included.
            for (int index = items.Count - 1; index >= 0; index--)
            {
                if (removed.Contains(items[index].RosterId))
                {
                    items.RemoveAt(index);
                }
            }
        }

        // GroupBy with First allows duplicate RosterIds among rows; only the first row with an ID
        // gets updated.
        Dictionary<int, ShipListItemViewModel> itemsByRosterId = items
            .GroupBy(item => item.RosterId)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (ShipRosterEntry ship in ships)
        {
            // The banner is resolved for every ship on every call. Existing row objects are
            // updated in place, and new rows are appended, since display order comes from the
            // view's sort.
            MediaImageSource? banner = bannerResolver(ship.BannerPath);
            if (itemsByRosterId.TryGetValue(ship.RosterId, out ShipListItemViewModel? existing))
            {
                existing.UpdateFromEntry(ship, banner);
            }
            else
            {
                ShipListItemViewModel newItem = ShipListItemViewModel.FromEntry(ship, banner);
                items.Add(newItem);
                // Recording the new row means a later duplicate RosterId in ships updates it
                // instead of adding a second row.
                itemsByRosterId[ship.RosterId] = newItem;
            }
        }
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    private void RebuildTypeOptions(IReadOnlyList<ShipRosterEntry> ships)
    {
        // Blank names are skipped. Each name's order is the smallest ShipTypeId among its ships,
        // with ties broken by ordinal name. Example: name A with IDs 7 and 3 gets SortOrder 3.
        var types = ships
            .Where(ship => !string.IsNullOrWhiteSpace(ship.ShipTypeName))
            .GroupBy(ship => ship.ShipTypeName, StringComparer.Ordinal)
            .Select(group => new { Name = group.Key, SortOrder = group.Min(ship => ship.ShipTypeId) })
            .OrderBy(type => type.SortOrder)
            .ThenBy(type => type.Name, StringComparer.Ordinal)
            .ToArray();

        suppressTypeRefresh = true;
        foreach (CategoryFilterOption option in TypeOptions)
        {
            // Detaching from the discarded options keeps them from calling this window after they
            // are removed.
            option.PropertyChanged -= OnTypeOptionChanged;
        }

        TypeOptions.Clear();
        foreach (var type in types)
        {
            CategoryFilterOption option = new CategoryFilterOption
            {
                Name = type.Name,
                SortOrder = type.SortOrder,
                IsSelected = selectedTypes.Contains(type.Name)
            };
            option.PropertyChanged += OnTypeOptionChanged;
            TypeOptions.Add(option);
        }

        suppressTypeRefresh = false;
        // Selected names missing from the new roster are removed. If none remain, the set is empty
        // and the type filter turns off.
        selectedTypes.IntersectWith(types.Select(type => type.Name));
    }

    private void RebuildSallyOptions(IReadOnlyList<ShipRosterEntry> ships)
    {
        // One entry per area with its ship count, in ascending order. Negative areas are left out,
        // and area 0 is kept as "札なし".
        var areas = ships
            .Where(ship => ship.SallyArea >= 0)
            .GroupBy(ship => ship.SallyArea)
            .Select(group => new { Area = group.Key, Count = group.Count() })
            .OrderBy(area => area.Area)
            .ToArray();

        suppressSallyRefresh = true;
        foreach (CategoryFilterOption option in SallyOptions)
        {
            option.PropertyChanged -= OnSallyOptionChanged;
        }

        SallyOptions.Clear();
        foreach (var area in areas)
        {
            CategoryFilterOption option = new CategoryFilterOption
            {
                Name = area.Area == 0 ? "札なし" : SallyAreaLabelResolver.GetDisplayName(area.Area),
                SortOrder = area.Area,
                Count = area.Count,
                IsSelected = selectedSallyAreas.Contains(area.Area)
            };
            option.PropertyChanged += OnSallyOptionChanged;
            SallyOptions.Add(option);
        }

        suppressSallyRefresh = false;
        selectedSallyAreas.IntersectWith(areas.Select(area => area.Area));
        // A roster whose only area is 0 hides the sally column and list and disables the sally
        // filter.
        hasActiveSallyAreas = areas.Any(area => area.Area > 0);
        SallyColumn.Visibility = hasActiveSallyAreas ? Visibility.Visible : Visibility.Collapsed;
        SallyFilterList.Visibility = hasActiveSallyAreas ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool FilterShip(object item)
    {
        // Checks run in order, and the first active filter the ship fails rejects it.
        if (item is not ShipListItemViewModel ship)
        {
            return false;
        }

        if (lockedOnly && !ship.Locked)
        {
            return false;
        }

        if (remodelOnly && !ship.CanRemodel)
        {
            return false;
        }

        if (daihatsuOnly && !ship.CanEquipDaihatsu)
        {
            return false;
        }

        // Applies only while sally options are shown and at least one is ticked.
        if (hasActiveSallyAreas && selectedSallyAreas.Count > 0 && !selectedSallyAreas.Contains(ship.SallyArea))
        {
            return false;
        }

        if (selectedTypes.Count > 0 && !selectedTypes.Contains(ship.TypeName))
        {
            return false;
        }

        // An empty search passes everything. Otherwise the search is a case-insensitive substring
        // match on Name.
        return searchText.Length == 0 || ship.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        if (!initialized)
        {
            return;
        }

        // The text is trimmed, so "  abc " searches for "abc".
        searchText = SearchBox.Text.Trim();
        ItemsView.Refresh();
        UpdateCountText();
    }

    private void OnTypeOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to other properties such as Name or Count are ignored.
        if (suppressTypeRefresh || !initialized || e.PropertyName != nameof(CategoryFilterOption.IsSelected))
        {
            return;
        }

        if (sender is not CategoryFilterOption option)
        {
            return;
        }

        if (option.IsSelected)
        {
            selectedTypes.Add(option.Name);
        }
        else
        {
            selectedTypes.Remove(option.Name);
        }

        ItemsView.Refresh();
        UpdateCountText();
    }

    /// <summary>
    /// Works like OnTypeOptionChanged, keyed by area number instead of name.
    /// </summary>
    private void OnSallyOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (suppressSallyRefresh || !initialized || e.PropertyName != nameof(CategoryFilterOption.IsSelected))
        {
            return;
        }

        if (sender is not CategoryFilterOption option)
        {
            return;
        }

        if (option.IsSelected)
        {
            selectedSallyAreas.Add(option.SortOrder);
        }
        else
        {
            selectedSallyAreas.Remove(option.SortOrder);
        }

        ItemsView.Refresh();
        UpdateCountText();
    }

    private void OnSelectAllTypes(object sender, RoutedEventArgs e)
    {
        SetAllTypes(true);
    }

    private void OnClearTypes(object sender, RoutedEventArgs e)
    {
        SetAllTypes(false);
    }

    private void SetAllTypes(bool selected)
    {
        // Suppression stops each option's handler from refreshing, so the set is rebuilt here and
        // refreshed once. Clearing empties the set, which turns the type filter off and shows
        // every type.
        suppressTypeRefresh = true;
        selectedTypes.Clear();
        foreach (CategoryFilterOption option in TypeOptions)
        {
            option.IsSelected = selected;
            if (selected)
            {
                selectedTypes.Add(option.Name);
            }
        }

        suppressTypeRefresh = false;
        ItemsView.Refresh();
        UpdateCountText();
    }

    private void OnLockedChanged(object sender, RoutedEventArgs e)
    {
        if (!initialized)
        {
            return;
        }

        // A null (indeterminate) check state counts as unchecked.
        lockedOnly = LockedOnlyCheck.IsChecked.GetValueOrDefault();
        ItemsView.Refresh();
        UpdateCountText();
    }

    private void OnRemodelFilterChanged(object sender, RoutedEventArgs e)
    {
        if (!initialized)
        {
            return;
        }

        remodelOnly = RemodelOnlyCheck.IsChecked.GetValueOrDefault();
        ItemsView.Refresh();
        UpdateCountText();
    }

    private void OnDaihatsuFilterChanged(object sender, RoutedEventArgs e)
    {
        if (!initialized)
        {
            return;
        }

        daihatsuOnly = DaihatsuOnlyCheck.IsChecked.GetValueOrDefault();
        ItemsView.Refresh();
        UpdateCountText();
    }

    private void UpdateCountText()
    {
        // Counts the rows that pass the filter by enumerating the view.
        int visibleCount = ItemsView.Cast<object>().Count();
        CountText.Text = $"全 {Items.Count} 隻 / 表示 {visibleCount} 隻";
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
        {
            return;
        }

        // Closing is cancelled and the window hidden, so the same instance and its filter state
        // are kept until CloseForShutdown.
        e.Cancel = true;
        Hide();
    }
}
