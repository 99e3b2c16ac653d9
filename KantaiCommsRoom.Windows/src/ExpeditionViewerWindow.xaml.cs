/*
 * Shows a filterable, sorted list of expeditions built from an expedition master joined with
 * mission and map-area data, plus a detail pane and per-fleet status for the selected row. Each
 * public Set method moves itself onto the UI thread and stores its input. Master, mission,
 * map-area and event-area changes rebuild every row through UpdateRows. Harbor and roster changes
 * only recompute fleet readiness on the existing rows before refiltering. RefreshFilteredView then
 * picks a selected row and updates the detail and fleet panels from it. Closing only hides the
 * window unless CloseForShutdown set allowClose first.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using KantaiCommsRoom.Core.Expeditions;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

public partial class ExpeditionViewerWindow : FluentWindow
{
    /// <summary>
    /// Keyed by expedition Id. If a document repeats an Id, the later record wins.
    /// </summary>
    private readonly Dictionary<int, ExpeditionMasterRecord> masterById = new();
    private readonly Dictionary<int, MissionMasterSnapshot> missionById = new();
    private readonly Dictionary<int, string> mapAreaNames = new();
    /// <summary>
    /// Replaced wholesale by SetEventAreaNames, which stores the caller's dictionary reference
    /// rather than a copy.
    /// </summary>
    private IReadOnlyDictionary<int, string> eventAreaNames = new Dictionary<int, string>();
    /// <summary>
    /// Set only by CloseForShutdown. While it is false, OnClosing cancels the close and hides the
    /// window.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Sticky flag: once any non-empty mission list arrives it stays true, even if a later call
    /// passes an empty list.
    /// </summary>
    private bool hasMissionMasterList;
    /// <summary>
    /// Guards UpdateRows, RefreshFilteredView and OnFilterChanged until the constructor has created
    /// ExpeditionView. Filter events raised during InitializeComponent therefore return before
    /// touching the view.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Raised by OnClearFiltersClick so that resetting each filter control does not refilter the
    /// list once per control.
    /// </summary>
    private bool suppressFilterRefresh;
    private GameImageResolver? images;
    private HarborSnapshot? harborSnapshot;
    private RosterSnapshot? rosterSnapshot;
    /// <summary>
    /// Tracked apart from the grid selection so a refresh can restore the same expedition by Id
    /// after its row objects are recreated.
    /// </summary>
    private ExpeditionListItemViewModel? selectedExpedition;

    public ExpeditionViewerWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
        // Filtering and sorting happen in this default view while Expeditions itself stays
        // unsorted. Rows are ordered by AreaSortOrder, with ties broken by Id.
        this.ExpeditionView = CollectionViewSource.GetDefaultView(this.Expeditions);
        this.ExpeditionView.Filter = this.FilterExpedition;
        this.ExpeditionView.SortDescriptions.Add(new SortDescription(nameof(ExpeditionListItemViewModel.AreaSortOrder), ListSortDirection.Ascending));
        this.ExpeditionView.SortDescriptions.Add(new SortDescription(nameof(ExpeditionListItemViewModel.Id), ListSortDirection.Ascending));
        this.DataContext = this;
        // Must be set before UpdateRows, or that call returns early and the initial rows and count
        // text are never produced.
        this.initialized = true;
        this.UpdateRows();
    }

    public System.Collections.ObjectModel.ObservableCollection<ExpeditionListItemViewModel> Expeditions { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<ExpeditionFleetStatusViewModel> FleetStatuses { get; } = new();

    public ExpeditionDetailViewModel SelectedDetail { get; } = new();

    public ICollectionView ExpeditionView { get; }

    public void SetMaster(ExpeditionMasterDocument? document)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so a background caller blocks until the re-entrant call has
            // finished on the UI thread.
            this.Dispatcher.Invoke(() => this.SetMaster(document));
            return;
        }

        this.masterById.Clear();
        if (document != null)
        {
            foreach (var expedition in document.Expeditions)
            {
                this.masterById[expedition.Id] = expedition;
            }
        }

        this.MasterStatusText.Text = document == null ? "遠征マスタ 未読込" : $"遠征マスタ {document.Expeditions.Count}件 / {document.DataVersion}";
        this.UpdateRows();
    }

    public void SetMissionMasters(IReadOnlyList<MissionMasterSnapshot> missions)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.SetMissionMasters(missions));
            return;
        }

        this.missionById.Clear();
        // ORed with the old value so that an empty list cannot clear a flag that an earlier
        // non-empty list set.
        this.hasMissionMasterList = this.hasMissionMasterList || missions.Count > 0;
        foreach (var mission in missions)
        {
            this.missionById[mission.MissionId] = mission;
        }

        this.UpdateRows();
    }

    public void SetMapAreas(IReadOnlyList<MapAreaMasterSnapshot> mapAreas)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.SetMapAreas(mapAreas));
            return;
        }

        this.mapAreaNames.Clear();
        // Entries with a non-positive Id or a blank name are dropped, so such areas fall through
        // to whatever CreateItems does for unknown areas.
        foreach (var mapArea in mapAreas.Where(mapArea => mapArea.MapAreaId > 0 && !string.IsNullOrWhiteSpace(mapArea.Name)))
        {
            this.mapAreaNames[mapArea.MapAreaId] = mapArea.Name;
        }

        this.UpdateRows();
    }

    public void SetEventAreaNames(IReadOnlyDictionary<int, string> names)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.SetEventAreaNames(names));
            return;
        }

        this.eventAreaNames = names;
        this.UpdateRows();
    }

    public void SetImageResolver(GameImageResolver? resolver)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.SetImageResolver(resolver));
            return;
        }

        this.images = resolver;
        // A resolver change alters only icons, so rows are not rebuilt. The filter icons and the
        // detail pane's icon callbacks are resolved again instead.
        this.ApplyFilterIconSources();
        this.UpdateSelectedDetail();
    }

    public void SetHarborSnapshot(HarborSnapshot? snapshot)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.SetHarborSnapshot(snapshot));
            return;
        }

        this.harborSnapshot = snapshot;
        // Readiness must be recomputed before refreshing, because the ready-only filters and the
        // readiness column read the values it sets.
        this.RefreshFleetReadinessForRows();
        this.RefreshFilteredView();
    }

    public void SetRoster(RosterSnapshot? roster)
    {
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.SetRoster(roster));
            return;
        }

        this.rosterSnapshot = roster;
        this.RefreshFleetReadinessForRows();
        this.RefreshFilteredView();
    }

    public void CloseForShutdown()
    {
        this.allowClose = true;
        this.Close();
    }

    private void UpdateRows()
    {
        if (!this.initialized)
        {
            return;
        }

        // Captured before Clear because every row is replaced by a new instance. The grid's
        // selection handler can reset selectedExpedition while the old rows are removed.
        var selectedId = this.selectedExpedition?.Id;
        this.Expeditions.Clear();
        foreach (var item in ExpeditionListItemViewModel.CreateItems(this.masterById.Values, this.missionById.Values, this.mapAreaNames, this.hasMissionMasterList, this.eventAreaNames))
        {
            this.Expeditions.Add(item);
        }

        this.RefreshFleetReadinessForRows();
        this.RefreshFilteredView(selectedId);
    }

    /// <summary>
    /// A row passes only if it meets every active condition. Checkboxes whose IsChecked is false or
    /// null apply no condition. Each resource check requires an amount above zero, and each item
    /// check requires that HasUseItem reports the given id.
    /// </summary>
    private bool FilterExpedition(object item)
    {
        if (item is not ExpeditionListItemViewModel expedition)
        {
            return false;
        }

        if (!expedition.MatchesSearch(this.SearchBox.Text))
        {
            return false;
        }

        if (this.ReadyOnlyCheck.IsChecked == true && !expedition.HasSuccessReadyFleet)
        {
            return false;
        }

        if (this.GreatReadyOnlyCheck.IsChecked == true && !expedition.HasGreatSuccessReadyFleet)
        {
            return false;
        }

        if (this.FuelCheck.IsChecked == true && expedition.Fuel <= 0)
        {
            return false;
        }

        if (this.AmmoCheck.IsChecked == true && expedition.Ammo <= 0)
        {
            return false;
        }

        if (this.SteelCheck.IsChecked == true && expedition.Steel <= 0)
        {
            return false;
        }

        if (this.BauxiteCheck.IsChecked == true && expedition.Bauxite <= 0)
        {
            return false;
        }

        if (this.BucketCheck.IsChecked == true && !expedition.HasUseItem(1))
        {
            return false;
        }

        if (this.DevelopmentMaterialCheck.IsChecked == true && !expedition.HasUseItem(3))
        {
            return false;
        }

        if (this.InstantBuildCheck.IsChecked == true && !expedition.HasUseItem(2))
        {
            return false;
        }

        if (this.ImprovementMaterialCheck.IsChecked == true && !expedition.HasUseItem(4))
        {
            return false;
        }

        return true;
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (!this.initialized || this.suppressFilterRefresh)
        {
            return;
        }

        this.RefreshFilteredView();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        this.OnFilterChanged(sender, e);
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e)
    {
        // Without this flag, each of the eleven resets would fire OnFilterChanged and refilter.
        // The finally block restores the flag even if a setter throws, and a single refresh
        // follows.
        this.suppressFilterRefresh = true;
        try
        {
            this.SearchBox.Clear();
            this.ReadyOnlyCheck.IsChecked = false;
            this.GreatReadyOnlyCheck.IsChecked = false;
            this.FuelCheck.IsChecked = false;
            this.AmmoCheck.IsChecked = false;
            this.SteelCheck.IsChecked = false;
            this.BauxiteCheck.IsChecked = false;
            this.BucketCheck.IsChecked = false;
            this.DevelopmentMaterialCheck.IsChecked = false;
            this.InstantBuildCheck.IsChecked = false;
            this.ImprovementMaterialCheck.IsChecked = false;
        }
        finally
        {
            this.suppressFilterRefresh = false;
        }

        this.RefreshFilteredView();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A grid selection that is not a row view model, including no selection, becomes null and
        // clears the detail pane.
        this.selectedExpedition = this.ExpeditionGrid.SelectedItem as ExpeditionListItemViewModel;
        this.UpdateSelectedDetail();
    }

    private void UpdateSelectedDetail()
    {
        if (this.selectedExpedition == null)
        {
            this.SelectedDetail.Clear();
            this.UpdateFleetStatuses();
            return;
        }

        this.SelectedDetail.Set(this.selectedExpedition, this.ResolveResourceIconSource, this.ResolveItemIconSource);
        // Fleet statuses are rebuilt on both paths because they depend on the selected master, the
        // harbor snapshot and the roster.
        this.UpdateFleetStatuses();
    }

    private void RefreshFleetReadinessForRows()
    {
        foreach (var expedition in this.Expeditions)
        {
            var (readiness, hasSuccessReadyFleet, hasGreatSuccessReadyFleet, readinessRank) = this.BuildFleetReadiness(expedition.Master);
            expedition.SetFleetReadiness(readiness, hasSuccessReadyFleet, hasGreatSuccessReadyFleet, readinessRank);
        }
    }

    /// <summary>
    /// Lower ReadinessRank is better: 0 means some fleet is ready for great success, 1 success
    /// only, 2 available but not ready, 3 no data or no available fleet, and 4 no master record.
    /// For example, fleet 2 great-ready and fleet 3 success-ready give the two badges with their
    /// marks joined by " / ", both flags true, and rank 0.
    /// </summary>
    private (string Readiness, bool HasSuccessReadyFleet, bool HasGreatSuccessReadyFleet, int ReadinessRank) BuildFleetReadiness(ExpeditionMasterRecord? master)
    {
        if (master == null)
        {
            return ("判定不可", false, false, 4);
        }

        // No harbor data yet, or a snapshot without fleets, is reported with rank 3 before any
        // fleet is evaluated.
        if (this.harborSnapshot == null || this.harborSnapshot.Fleets.Count == 0)
        {
            return ("未受信", false, false, 3);
        }

        var readyFleets = new List<string>();
        var hasSuccessReadyFleet = false;
        var hasGreatSuccessReadyFleet = false;
        var hasAvailableFleet = false;
        var fleetCount = 0;
        // Only fleets 2 to 4 are evaluated. Fleet 1 never counts toward readiness.
        for (var fleetId = 2; fleetId <= 4; fleetId++)
        {
            var fleet = this.harborSnapshot.GetFleet(fleetId);
            if (fleet != null)
            {
                fleetCount++;
            }

            // The evaluator is called even when GetFleet returned null. Only fleets that exist are
            // counted in fleetCount.
            var evaluation = ExpeditionRequirementEvaluator.Evaluate(master, fleet, this.rosterSnapshot);
            hasAvailableFleet = hasAvailableFleet || evaluation.IsAvailable;
            if (evaluation.IsGreatSuccessReady)
            {
                readyFleets.Add($"{FleetFormat.ToFleetBadgeHeader(fleetId)} 大");
                hasSuccessReadyFleet = true;
                hasGreatSuccessReadyFleet = true;
            }
            else if (evaluation.IsSuccessReady)
            {
                readyFleets.Add($"{FleetFormat.ToFleetBadgeHeader(fleetId)} 成");
                hasSuccessReadyFleet = true;
            }
        }

        // The ready list takes priority. Once any fleet is ready, missing or busy fleets do not
        // affect the result.
        if (readyFleets.Count > 0)
        {
            return (string.Join(" / ", readyFleets), hasSuccessReadyFleet, hasGreatSuccessReadyFleet, hasGreatSuccessReadyFleet ? 0 : 1);
        }

        // The harbor has fleets, but none of fleets 2 to 4 exist, so this is treated like having
        // no data.
        if (fleetCount == 0)
        {
            return ("未受信", false, false, 3);
        }

        // At least one fleet is available but none meets the requirements, which gives rank 2. If
        // no fleet is available at all, the result has rank 3.
        return hasAvailableFleet
            ? ("不足あり", false, false, 2)
            : ("遠征中", false, false, 3);
    }

    /// <summary>
    /// Selection rule: use preferredSelectedId, otherwise the current row's Id, as long as it is
    /// above zero and still visible. Otherwise fall back to the first visible row, or to null if
    /// the filters hide every row. For example, if Id 5 was selected and is now filtered out, the
    /// top visible row becomes selected.
    /// </summary>
    private void RefreshFilteredView(int? preferredSelectedId = null)
    {
        if (!this.initialized)
        {
            return;
        }

        this.ExpeditionView.Refresh();
        // Materialized once, in filtered and sorted order, for both the count text and the
        // selection lookup.
        var visibleItems = this.ExpeditionView.Cast<ExpeditionListItemViewModel>().ToArray();
        this.CountText.Text = $"全 {this.Expeditions.Count} 件 / 表示 {visibleItems.Length} 件";

        var selectedId = preferredSelectedId ?? this.selectedExpedition?.Id;
        var nextSelected = selectedId is > 0
            ? visibleItems.FirstOrDefault(row => row.Id == selectedId)
            : null;
        nextSelected ??= visibleItems.FirstOrDefault();
        this.selectedExpedition = nextSelected;
        // The grid is written only when the row actually differs, which avoids a redundant
        // SelectionChanged round trip.
        if (!ReferenceEquals(this.ExpeditionGrid.SelectedItem, this.selectedExpedition))
        {
            this.ExpeditionGrid.SelectedItem = this.selectedExpedition;
        }

        this.UpdateSelectedDetail();
    }

    /// <summary>
    /// Always produces three entries, one each for fleets 2 to 4. Without a selected master they
    /// are placeholder entries. Otherwise each fleet is evaluated even when no harbor snapshot
    /// exists, in which case a null fleet is passed.
    /// </summary>
    private void UpdateFleetStatuses()
    {
        this.FleetStatuses.Clear();
        if (this.selectedExpedition?.Master == null)
        {
            for (var fleetId = 2; fleetId <= 4; fleetId++)
            {
                this.FleetStatuses.Add(ExpeditionFleetStatusViewModel.MissingMaster(fleetId));
            }

            return;
        }

        for (var fleetId = 2; fleetId <= 4; fleetId++)
        {
            var fleet = this.harborSnapshot?.GetFleet(fleetId);
            var evaluation = ExpeditionRequirementEvaluator.Evaluate(this.selectedExpedition.Master, fleet, this.rosterSnapshot);
            this.FleetStatuses.Add(ExpeditionFleetStatusViewModel.FromEvaluation(fleetId, evaluation));
        }
    }

    private void ApplyFilterIconSources()
    {
        this.SetFilterIcon(this.FuelFilterIconImage, this.FuelFilterFallbackText, BrowserCacheResourceIcon.Fuel);
        this.SetFilterIcon(this.AmmoFilterIconImage, this.AmmoFilterFallbackText, BrowserCacheResourceIcon.Ammo);
        this.SetFilterIcon(this.SteelFilterIconImage, this.SteelFilterFallbackText, BrowserCacheResourceIcon.Steel);
        this.SetFilterIcon(this.BauxiteFilterIconImage, this.BauxiteFilterFallbackText, BrowserCacheResourceIcon.Bauxite);
        this.SetFilterIcon(this.BucketFilterIconImage, this.BucketFilterFallbackText, BrowserCacheResourceIcon.InstantRepair);
        this.SetFilterIcon(this.DevelopmentFilterIconImage, this.DevelopmentFilterFallbackText, BrowserCacheResourceIcon.DevelopmentMaterial);
        this.SetFilterIcon(this.InstantBuildFilterIconImage, this.InstantBuildFilterFallbackText, BrowserCacheResourceIcon.InstantBuild);
        this.SetFilterIcon(this.ImprovementFilterIconImage, this.ImprovementFilterFallbackText, BrowserCacheResourceIcon.ImprovementMaterial);
    }

    /// <summary>
    /// The icon and its fallback text are shown in opposite states. Without a resolver, or when an
    /// icon cannot be resolved, the image collapses and the text appears.
    /// </summary>
    private void SetFilterIcon(System.Windows.Controls.Image image, TextBlock? fallbackText, BrowserCacheResourceIcon icon)
    {
        var source = this.ResolveResourceIconSource(icon);
        image.Source = source;
        image.Visibility = source == null ? Visibility.Collapsed : Visibility.Visible;
        if (fallbackText != null)
        {
            fallbackText.Visibility = source == null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Returns null whenever no resolver has been set, and callers treat that as "show the
    /// fallback".
    /// </summary>
    private System.Windows.Media.ImageSource? ResolveResourceIconSource(BrowserCacheResourceIcon icon)
    {
        return this.images?.ResolveResourceIcon(icon);
    }

    private System.Windows.Media.ImageSource? ResolveItemIconSource(int itemIconId)
    {
        return this.images?.ResolveItemIcon(itemIconId);
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, this.TopmostToggleButton);
    }

    /// <summary>
    /// Hiding instead of closing keeps the window and its loaded data reusable. Only the shutdown
    /// path lets the close go through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (this.allowClose)
        {
            return;
        }

        e.Cancel = true;
        this.Hide();
    }
}
