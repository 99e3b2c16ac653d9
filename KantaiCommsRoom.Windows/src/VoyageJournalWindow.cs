/*
 * Keeps the loaded sorties, quest senka rewards and senka observations in memory and turns them
 * into the journal grid and its summary panels. LoadAsync reads them from storage and calls
 * RebuildRows, which flattens every sortie into one row per node, renews the category and map
 * options, and then calls RefreshRows and RefreshSenka. RefreshRows applies the filter and feeds
 * the filtered rows to the fleet evaluation, ship appraisal, map record and drop summary, while
 * RefreshSenka always uses all rows. The public update methods move onto the dispatcher before
 * touching this state. The updatingFilterControls flag keeps changes made by code from being read
 * back as user edits.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;
using Serilog;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// 航海日誌。出撃ごとのマス・戦闘を一覧し、絞り込んだ記録から艦隊評価・艦娘査定・海域記録・ドロップ・戦果を出す。
/// </summary>
public partial class VoyageJournalWindow : FluentWindow
{
    /// <summary>
    /// Upper bound handed to storage on load; sorties upserted afterwards are added on top of it.
    /// </summary>
    private const int MaxVoyages = 2000;
    /// <summary>
    /// The first entry of each option list is VoyageJournalFilter.Any, the unfiltered choice.
    /// </summary>
    private static readonly string[] RankOptions = [VoyageJournalFilter.Any, "S", "A", "B", "C", "D", "E"];
    private static readonly string[] BossOptions = [VoyageJournalFilter.Any, "ボス戦のみ", "通常戦のみ"];
    private static readonly string[] DropOptions = [VoyageJournalFilter.Any, "ドロップあり", "ドロップなし"];
    /// <summary>
    /// Labels and ranges share an index: OnFilterChanged turns the combo's SelectedIndex into a
    /// range, and ShowFilter turns the range back into an index.
    /// </summary>
    private static readonly (string Label, VoyageDateRange Range)[] DateOptions =
    [
        ("すべて", VoyageDateRange.AllDates),
        ("今日", VoyageDateRange.Today),
        ("3日以内", VoyageDateRange.Last3Days),
        ("7日以内", VoyageDateRange.Last7Days),
        ("30日以内", VoyageDateRange.Last30Days),
        ("期間指定", VoyageDateRange.Custom),
    ];

    private readonly SqliteStorage storage;
    private readonly Func<string, int> shipRarityResolver;
    private readonly Func<int, ShipFullArtPlacement?> shipArtPlacementResolver;
    private readonly Func<int, ImageSource?> shipArtSourceResolver;
    private readonly Func<int, string> areaNameResolver;
    private readonly Func<int, int, string> mapNameResolver;
    /// <summary>
    /// Keyed by VoyageId with ordinal comparison, so a sortie that is loaded and then upserted
    /// keeps a single entry, the latest one.
    /// </summary>
    private readonly Dictionary<string, VoyageRecord> voyages = new(StringComparer.Ordinal);
    private readonly List<QuestSenkaReward> questSenkaRewards = [];
    /// <summary>
    /// Kept free of duplicates by AddSenkaObservation, which checks with Contains before adding.
    /// </summary>
    private readonly List<SenkaObservation> senkaObservations = [];
    private readonly VoyageJournalFilter filter = new();
    /// <summary>
    /// The unfiltered rows; filteredRows holds the subset the grid shows, and both arrays are
    /// replaced, never changed in place.
    /// </summary>
    private VoyageJournalRowViewModel[] allRows = [];
    private VoyageJournalRowViewModel[] filteredRows = [];
    private VoyageShipAppraisalSummaryViewModel shipAppraisal = new();
    private bool allowClose;
    /// <summary>
    /// Set while code fills or selects filter controls, so OnFilterChanged ignores the change
    /// events this raises.
    /// </summary>
    private bool updatingFilterControls;

    public VoyageJournalWindow(
        SqliteStorage storage,
        BrowserCacheMapImageProvider? mapImageProvider,
        Func<string, int> shipRarityResolver,
        Func<int, string?> enemyShipNameResolver,
        Func<int, ShipFullArtPlacement?> shipArtPlacementResolver,
        Func<int, ImageSource?> shipArtSourceResolver,
        Func<int, string> areaNameResolver,
        Func<int, int, string> mapNameResolver)
    {
        this.storage = storage;
        this.shipRarityResolver = shipRarityResolver;
        this.shipArtPlacementResolver = shipArtPlacementResolver;
        this.shipArtSourceResolver = shipArtSourceResolver;
        this.areaNameResolver = areaNameResolver;
        this.mapNameResolver = mapNameResolver;
        // InitializeComponent must run first, because it creates the named controls used below.
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);

        // Filling a combo can raise selection events, so the guard is up while the lists are set.
        updatingFilterControls = true;
        RankFilterCombo.ItemsSource = RankOptions;
        BossFilterCombo.ItemsSource = BossOptions;
        DropFilterCombo.ItemsSource = DropOptions;
        DateFilterCombo.ItemsSource = DateOptions.Select(option => option.Label).ToArray();
        CategoryFilterCombo.ItemsSource = new[] { VoyageJournalFilter.Any };
        // The map list starts empty until rows exist.
        MapFilterCombo.ItemsSource = VoyageMapFilterOption.Create([]);
        updatingFilterControls = false;
        // Selects the filter's starting values in the new lists.
        ShowFilter();
    }

    /// <summary>Restores a saved filter; options not loaded yet are kept until they appear.</summary>
    public void ApplyFilterState(VoyageJournalFilterState state)
    {
        filter.Rank = state.Rank;
        filter.Boss = state.Boss;
        filter.Drop = state.Drop;
        filter.Category = state.Category;
        filter.DateRange = state.DateRange;
        filter.StartDate = state.StartDate;
        filter.EndDate = state.EndDate;
        filter.Map = state.Map;
        ShowFilter();
        // RefreshRows rather than RebuildRows: the rows stay the same and only the shown subset
        // changes.
        RefreshRows();
    }

    public VoyageJournalFilterState GetFilterState() => new()
    {
        Rank = filter.Rank,
        Boss = filter.Boss,
        Drop = filter.Drop,
        Category = filter.Category,
        DateRange = filter.DateRange,
        StartDate = filter.StartDate,
        EndDate = filter.EndDate,
        Map = filter.Map,
    };

    public async Task LoadAsync()
    {
        try
        {
            StatusText.Text = "読み込み中";
            // The operation period supplies the earliest times for the reward and observation
            // reads.
            var period = SenkaCalculator.GetOperationPeriod(DateTimeOffset.Now);
            // The reads run one after another, and nothing in memory is cleared until all have
            // returned, so a failure leaves the earlier state as it was.
            var loaded = await storage.GetVoyagesAsync(MaxVoyages);
            var rewards = await storage.GetQuestSenkaRewardsAsync(period.SortieStart);
            var harbor = await storage.LoadLatestHarborSnapshotAsync();
            var observations = await storage.GetSenkaObservationsAsync(period.RankingObservationStart);

            // Sorties and rewards are replaced, while observations are only added, so those from
            // earlier loads or upserts stay.
            voyages.Clear();
            foreach (var voyage in loaded)
            {
                voyages[voyage.VoyageId] = voyage;
            }
            questSenkaRewards.Clear();
            questSenkaRewards.AddRange(rewards);
            foreach (var observation in observations)
            {
                AddSenkaObservation(observation);
            }
            // The last harbor state seen gives one ranking value until the port reports a new one.
            if (harbor?.Admiral.Senka is int senka)
            {
                AddSenkaObservation(new SenkaObservation(harbor.ObservedAt, senka));
            }
            RebuildRows();
        }
        catch (Exception ex)
        {
            // A failed load keeps the rows already shown and puts only the exception type in the
            // status.
            Log.Warning(ex, "航海日誌の読み込みに失敗");
            StatusText.Text = $"読み込み失敗: {ex.GetType().Name}";
        }
    }

    /// <summary>A live sortie replaces its earlier state; calls may come from any thread.</summary>
    public void UpsertVoyage(VoyageRecord voyage)
    {
        // Dispatcher.Invoke blocks the calling thread until the UI thread has run the update.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpsertVoyage(voyage));
            return;
        }

        // Each upsert rebuilds every row and both option lists, not only this sortie's rows.
        voyages[voyage.VoyageId] = voyage;
        RebuildRows();
    }

    public void UpsertQuestSenkaReward(QuestSenkaReward reward)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpsertQuestSenkaReward(reward));
            return;
        }

        // A reward counts once per quest and observation time; the same quest seen at another time
        // is added as a new reward.
        if (!questSenkaRewards.Any(item => item.QuestId == reward.QuestId && item.ObservedAt == reward.ObservedAt))
        {
            questSenkaRewards.Add(reward);
            // Rewards feed only the senka panel, so the rows are left alone.
            RefreshSenka();
        }
    }

    public void UpsertSenkaObservation(SenkaObservation observation)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpsertSenkaObservation(observation));
            return;
        }

        AddSenkaObservation(observation);
        RefreshSenka();
    }

    /// <summary>Ship art arrives later than the records, so the appraisal rows pick it up again.</summary>
    public void RefreshShipAppraisalArt()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => RefreshShipAppraisalArt());
            return;
        }

        // New row objects are built from the current appraisal, so art resolved since the last
        // build is looked up again.
        ShipAppraisalGrid.ItemsSource = shipAppraisal.Ships.Select(CreateAppraisalRow).ToArray();
    }

    /// <summary>アプリ終了時に、隠すのではなく実際に閉じる。</summary>
    public void CloseForShutdown()
    {
        // Lets the next close pass through OnClosing.
        allowClose = true;
        Close();
    }

    private void AddSenkaObservation(SenkaObservation observation)
    {
        if (!senkaObservations.Contains(observation))
        {
            senkaObservations.Add(observation);
        }
    }

    /// <summary>
    /// One row per node and its battle, newest first; the category and map options follow the rows.
    /// </summary>
    private void RebuildRows()
    {
        // Battles are matched to nodes by sequence number, and a node without one gets a null
        // battle; rows with the same ObservedAt put the later node first.
        allRows = voyages.Values
            .SelectMany(voyage => voyage.Nodes.Select(node => new VoyageJournalRowViewModel(
                voyage,
                node,
                voyage.Battles.FirstOrDefault(battle => battle.NodeSequence == node.Sequence))))
            .OrderByDescending(row => row.ObservedAt)
            .ThenByDescending(row => row.Node.Sequence)
            .ToArray();

        updatingFilterControls = true;
        // The selected category is appended before deduplication, so a saved category with no rows
        // stays selectable; Any is filtered out and then put back at the front, ahead of the rest
        // in ordinal order.
        CategoryFilterCombo.ItemsSource = allRows
            .Select(row => row.CategoryText)
            .Append(filter.Category)
            .Where(category => category != VoyageJournalFilter.Any)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .Prepend(VoyageJournalFilter.Any)
            .ToArray();
        var mapOptions = VoyageMapFilterOption.Create(allRows, areaNameResolver, mapNameResolver).ToList();
        // A saved map missing from the rows gets an option of its own, labelled with its value, so
        // ShowFilter can still select it.
        if (mapOptions.All(option => option.Value != filter.Map))
        {
            mapOptions.Add(new VoyageMapFilterOption(filter.Map, filter.Map, string.Empty, 0, 0));
        }
        MapFilterCombo.ItemsSource = mapOptions;
        updatingFilterControls = false;
        // Replacing ItemsSource can drop the combo selections, so they are set again from the
        // filter.
        ShowFilter();
        RefreshRows();
        RefreshSenka();
    }

    private void RefreshRows()
    {
        // The grid gets new row objects, so the selection is found again by RowId; a row that is
        // now filtered out leaves nothing selected.
        var selectedRowId = (JournalGrid.SelectedItem as VoyageJournalRowViewModel)?.RowId;
        var now = DateTimeOffset.Now;
        filteredRows = allRows.Where(row => filter.Matches(row, now)).ToArray();
        JournalGrid.ItemsSource = filteredRows;
        JournalGrid.SelectedItem = filteredRows.FirstOrDefault(row => row.RowId == selectedRowId);
        StatusText.Text = filter.IsActive
            ? $"{filteredRows.Length} / {allRows.Length} 件 (絞り込み中)"
            : $"{allRows.Length} 件";

        // Every summary below is built from the filtered rows, so the panels follow the filter.
        FleetEvaluationPanel.DataContext = VoyageFleetEvaluationViewModel.Create(filteredRows);
        shipAppraisal = VoyageShipAppraisalSummaryViewModel.Create(filteredRows);
        RefreshShipAppraisalArt();
        var mapRecord = VoyageMapRecordViewModel.Create(filteredRows, shipRarityResolver);
        MapRecordPanel.DataContext = mapRecord;
        // A null map record hides the panel and shows the empty text instead.
        MapRecordPanel.Visibility = mapRecord is null ? Visibility.Collapsed : Visibility.Visible;
        MapRecordEmptyText.Visibility = mapRecord is null ? Visibility.Visible : Visibility.Collapsed;
        DropSummaryGrid.ItemsSource = VoyageDropSummaryViewModel.Create(filteredRows, shipRarityResolver);
    }

    /// <summary>The senka dashboard takes every sortie of the month, whatever the filter.</summary>
    private void RefreshSenka()
    {
        SenkaPanel.DataContext = VoyageSenkaDashboardViewModel.CreateCurrentMonth(
            allRows,
            senkaObservations,
            questSenkaRewards,
            DateTimeOffset.Now);
    }

    private void ShowFilter()
    {
        updatingFilterControls = true;
        RankFilterCombo.SelectedItem = filter.Rank;
        BossFilterCombo.SelectedItem = filter.Boss;
        DropFilterCombo.SelectedItem = filter.Drop;
        CategoryFilterCombo.SelectedItem = filter.Category;
        // Map options are objects, so the one whose Value matches is looked up; with no match the
        // selection is cleared.
        MapFilterCombo.SelectedItem = MapFilterCombo.Items.Cast<VoyageMapFilterOption>().FirstOrDefault(option => option.Value == filter.Map);
        // A range missing from DateOptions gives -1, which falls back to index 0, all dates.
        DateFilterCombo.SelectedIndex = Math.Max(0, Array.FindIndex(DateOptions, option => option.Range == filter.DateRange));
        StartDatePicker.SelectedDate = filter.StartDate;
        EndDatePicker.SelectedDate = filter.EndDate;
        // The date pickers are editable only for the custom range, but the stored dates are shown
        // either way.
        StartDatePicker.IsEnabled = EndDatePicker.IsEnabled = filter.DateRange == VoyageDateRange.Custom;
        updatingFilterControls = false;
    }

    private void OnFilterChanged(object? sender, EventArgs e)
    {
        if (updatingFilterControls)
        {
            return;
        }

        // A cleared selection reads as Any.
        filter.Rank = RankFilterCombo.SelectedItem as string ?? VoyageJournalFilter.Any;
        filter.Boss = BossFilterCombo.SelectedItem as string ?? VoyageJournalFilter.Any;
        filter.Drop = DropFilterCombo.SelectedItem as string ?? VoyageJournalFilter.Any;
        filter.Category = CategoryFilterCombo.SelectedItem as string ?? VoyageJournalFilter.Any;
        filter.Map = (MapFilterCombo.SelectedItem as VoyageMapFilterOption)?.Value ?? VoyageJournalFilter.Any;
        // SelectedIndex -1, nothing selected, means all dates.
        filter.DateRange = DateFilterCombo.SelectedIndex >= 0 ? DateOptions[DateFilterCombo.SelectedIndex].Range : VoyageDateRange.AllDates;
        filter.StartDate = StartDatePicker.SelectedDate;
        filter.EndDate = EndDatePicker.SelectedDate;
        StartDatePicker.IsEnabled = EndDatePicker.IsEnabled = filter.DateRange == VoyageDateRange.Custom;
        RefreshRows();
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e) => ApplyFilterState(new VoyageJournalFilterState());

    /// <summary>
    /// LoadAsync catches every exception itself, so none escape this async void handler.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OnJournalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (JournalGrid.SelectedItem is not VoyageJournalRowViewModel row)
        {
            // With no row selected, all four detail lists are emptied.
            NodeGrid.ItemsSource = null;
            ShipGrid.ItemsSource = null;
            BattleList.ItemsSource = null;
            EventGrid.ItemsSource = null;
            return;
        }

        var voyage = row.Voyage;
        NodeGrid.ItemsSource = voyage.Nodes.Select(VoyageNodeViewModel.FromRecord).ToArray();
        ShipGrid.ItemsSource = voyage.StartingFleet.Select(ship => VoyageShipViewModel.FromRecord(ship, "主力"))
            .Concat(voyage.StartingEscortFleet.Select(ship => VoyageShipViewModel.FromRecord(ship, "随伴")))
            .ToArray();
        var battles = voyage.Battles.Select(battle => new VoyageBattleViewModel { Battle = battle }).ToArray();
        BattleList.ItemsSource = battles;
        // Selects the battle of the clicked row, falling back to the sortie's first battle when
        // that row has none.
        BattleList.SelectedItem = battles.FirstOrDefault(battle => battle.Battle.BattleId == row.Battle?.BattleId)
            ?? battles.FirstOrDefault();
    }

    private void OnBattleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each event row is built with the battle's segments; no selected battle empties the grid.
        EventGrid.ItemsSource = BattleList.SelectedItem is VoyageBattleViewModel selected
            ? selected.Battle.Events.Select(battleEvent => VoyageBattleEventViewModel.FromRecord(battleEvent, selected.Battle.Segments)).ToArray()
            : null;
    }

    /// <summary>The art is cut to the ship's face when its placement is known.</summary>
    private ShipAppraisalRow CreateAppraisalRow(VoyageShipAppraisalViewModel appraisal)
    {
        // A ship id of 0 or less has no art to look up.
        var source = appraisal.ShipId > 0 ? shipArtSourceResolver(appraisal.ShipId) : null;
        if (source is null)
        {
            return new ShipAppraisalRow(appraisal, null);
        }

        var brush = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
        // The face rectangle is in image pixels; a placement with zero width or height leaves the
        // whole art, filled and cropped by UniformToFill.
        if (shipArtPlacementResolver(appraisal.ShipId) is { FaceW: > 0, FaceH: > 0 } placement)
        {
            brush.ViewboxUnits = BrushMappingMode.Absolute;
            brush.Viewbox = new Rect(placement.FaceX, placement.FaceY, placement.FaceW, placement.FaceH);
        }
        // Frozen so the brush cannot change after it is handed to the row.
        brush.Freeze();
        return new ShipAppraisalRow(appraisal, brush);
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
            return;

        // A user close only hides the window, so live updates keep their place and it opens again
        // as it was; CloseForShutdown closes it for real.
        e.Cancel = true;
        Hide();
    }

    /// <summary>An appraisal row with the ship's face art, null while no art is cached.</summary>
    public sealed record ShipAppraisalRow(VoyageShipAppraisalViewModel Appraisal, Brush? ArtBrush);
}
