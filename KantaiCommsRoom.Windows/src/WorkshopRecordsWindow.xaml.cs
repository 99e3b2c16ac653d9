/*
 * Shows workshop construction and development records from SQLite storage in two tabs, each backed
 * by its own filtered, newest-first view over one shared Records collection. LoadAsync rebuilds
 * the collection from up to 500 stored records, and UpsertRecord adds or replaces a single row
 * after moving onto the UI thread. Loading, upserting, filter edits and tab switches refresh both
 * views, then update the status text and empty-state panel for the active tab. While the window is
 * visible, a one-second timer re-checks construction rows, so a hidden result shows once its
 * completion time has passed. Closing only hides the window unless CloseForShutdown was called.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Storage;

namespace KantaiCommsRoom.Windows;

public partial class WorkshopRecordsWindow : FluentWindow
{
    public enum WorkshopDateRange { All, Today, Last7Days, Last30Days }
    /// <summary>
    /// A fixed culture keeps TimeText formatting the same whatever the machine culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo JapaneseCulture = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
    /// <summary>
    /// OnFilterChanged finds the range by matching the selected label, so labels must stay unique
    /// and equal to the combo items; an unmatched label yields the default tuple, whose Range is
    /// All.
    /// </summary>
    private static readonly (string Label, WorkshopDateRange Range)[] DateOptions =
    [
        ("すべて", WorkshopDateRange.All),
        ("今日", WorkshopDateRange.Today),
        ("7日以内", WorkshopDateRange.Last7Days),
        ("30日以内", WorkshopDateRange.Last30Days),
    ];
    /// <summary>
    /// Caps both the initial load and the in-memory collection after inserts.
    /// </summary>
    private const int MaxRecords = 500;

    private readonly SqliteStorage storage;
    private readonly ListCollectionView constructionRecordsView;
    private readonly ListCollectionView developmentRecordsView;
    private readonly System.Windows.Threading.DispatcherTimer constructionResultDisplayTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// Stays false until CloseForShutdown, so a normal close request is turned into Hide.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Keeps the filter and tab handlers from running while the constructor sets combo selections
    /// and while the clear-filters button resets several controls at once.
    /// </summary>
    private bool filtersInitialized;
    private bool showConstructionResultBeforeCompletion;
    private WorkshopRecordRowViewModel? selectedRecord;
    /// <summary>
    /// Either "construction" or "development"; it picks the active view, grid and empty-state
    /// controls.
    /// </summary>
    private string activeRecordType = "construction";

    /// <summary>
    /// The combo selections are set before filtersInitialized becomes true, so the selection events
    /// they raise return early instead of filtering half-built state.
    /// </summary>
    public WorkshopRecordsWindow(SqliteStorage storage, bool showConstructionResultBeforeCompletion = false)
    {
        this.storage = storage;
        this.showConstructionResultBeforeCompletion = showConstructionResultBeforeCompletion;
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
        constructionRecordsView = CreateRecordsView("construction");
        developmentRecordsView = CreateRecordsView("development");
        ResultFilterCombo.ItemsSource = new[] { "すべて", "成功", "失敗" };
        ResultFilterCombo.SelectedIndex = 0;
        DateFilterCombo.ItemsSource = DateOptions.Select(option => option.Label).ToArray();
        DateFilterCombo.SelectedIndex = 0;
        filtersInitialized = true;
        DataContext = this;
        constructionResultDisplayTimer.Tick += (_, _) => RefreshConstructionResultDisplays();
        IsVisibleChanged += OnVisibleChanged;
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            constructionResultDisplayTimer.Start();
        }
        else
        {
            constructionResultDisplayTimer.Stop();
        }
    }

    /// <summary>
    /// Rows of both record types live here; each ListCollectionView filters out the other type.
    /// </summary>
    public ObservableCollection<WorkshopRecordRowViewModel> Records { get; } = [];

    public ICollectionView RecordsView => ActiveRecordsView;
    public ICollectionView ConstructionRecordsView => constructionRecordsView;
    public ICollectionView DevelopmentRecordsView => developmentRecordsView;

    /// <summary>
    /// Written by the grid selection handler; it raises no change notification.
    /// </summary>
    public WorkshopRecordRowViewModel? SelectedRecord
    {
        get => selectedRecord;
        set => selectedRecord = value;
    }

    /// <summary>
    /// All rows are built with one shared `now`, so every pending-construction check compares
    /// against the same instant; any exception is caught and its type name shown in the status
    /// text.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            StatusText.Text = "読み込み中";
            var records = await storage.GetWorkshopRecordsAsync(MaxRecords);
            Records.Clear();
            var now = DateTimeOffset.Now;
            foreach (var record in records)
            {
                Records.Add(WorkshopRecordRowViewModel.FromRecord(record, showConstructionResultBeforeCompletion, now));
            }

            RefreshViews();
            // Selecting the first item of the sorted, filtered active view picks the newest
            // matching record.
            if (SelectedRecord is null && Records.Count > 0)
            {
                ActiveWorkshopGrid.SelectedItem = ActiveRecordsView.Cast<WorkshopRecordRowViewModel>().FirstOrDefault();
            }
            UpdateStatusCount();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"読み込み失敗: {ex.GetType().Name}";
        }
    }

    public void UpsertRecord(WorkshopRecord record)
    {
        // Callers may be on another thread; Invoke reruns this method synchronously on the UI
        // thread, because Records feeds views bound to the UI.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpsertRecord(record));
            return;
        }

        var row = WorkshopRecordRowViewModel.FromRecord(record, showConstructionResultBeforeCompletion);
        // Rows are matched by RecordId, so a record seen again replaces its row instead of
        // duplicating it.
        var existing = Records.FirstOrDefault(item => item.RecordId == row.RecordId);
        if (existing is null)
        {
            // Insert position does not affect display order, since the views sort by ObservedAt,
            // but it decides which rows TrimRecordsToMax drops.
            Records.Insert(0, row);
            TrimRecordsToMax();
        }
        else
        {
            var index = Records.IndexOf(existing);
            // The old row object is replaced rather than updated, so the grid's selection would
            // still point at the removed instance.
            Records[index] = row;
        }

        RefreshViews();
        // Reselects the replacement row so an open selection follows the updated record.
        if (SelectedRecord?.RecordId == row.RecordId)
        {
            ActiveWorkshopGrid.SelectedItem = row;
            SelectedRecord = row;
        }
        UpdateStatusCount($" / 更新 {DateTimeOffset.Now:HH:mm:ss}");
    }

    /// <summary>
    /// Removes rows from the end of the collection, the opposite end from where UpsertRecord
    /// inserts, until the count is back to MaxRecords.
    /// </summary>
    private void TrimRecordsToMax()
    {
        while (Records.Count > MaxRecords)
        {
            Records.RemoveAt(Records.Count - 1);
        }
    }

    public void SetShowConstructionResultBeforeCompletion(bool value)
    {
        if (showConstructionResultBeforeCompletion == value)
        {
            return;
        }

        showConstructionResultBeforeCompletion = value;
        RefreshConstructionResultDisplays();
    }

    /// <summary>
    /// Uses one `now` for every row; `|=` does not short-circuit, so each row is refreshed even
    /// after one has changed, and the views are refreshed only when some row actually changed,
    /// which keeps the per-second tick cheap.
    /// </summary>
    private void RefreshConstructionResultDisplays()
    {
        var changed = false;
        var now = DateTimeOffset.Now;
        foreach (var row in Records)
        {
            changed |= row.RefreshResultDisplay(showConstructionResultBeforeCompletion, now);
        }

        if (!changed)
        {
            return;
        }

        RefreshViews();
        UpdateStatusCount();
    }

    public void CloseForShutdown()
    {
        allowClose = true;
        Close();
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    /// <summary>
    /// Exceptions from LoadAsync are caught inside it, so this async void handler does not throw.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (!filtersInitialized)
        {
            return;
        }

        // A null selection falls back to the same label the filter uses for "any".
        filter.Result = ResultFilterCombo.SelectedItem as string ?? "すべて";
        filter.DateRange = DateOptions.FirstOrDefault(option => option.Label == DateFilterCombo.SelectedItem as string).Range;
        filter.ResultName = ResultNameFilterBox.Text;
        filter.LargeOnly = LargeFilterCheck.IsChecked == true;

        RefreshViews();
        // Drops the selection when the selected row no longer passes the filters for the active
        // tab.
        if (SelectedRecord is not null && !FilterRecord(SelectedRecord, activeRecordType))
        {
            ActiveWorkshopGrid.SelectedItem = null;
        }
        UpdateStatusCount();
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e)
    {
        // Turns the guard off so the four resets below do not each rerun the filter, then applies
        // the filter once at the end.
        filtersInitialized = false;
        ResultFilterCombo.SelectedIndex = 0;
        DateFilterCombo.SelectedIndex = 0;
        ResultNameFilterBox.Text = string.Empty;
        LargeFilterCheck.IsChecked = false;
        filtersInitialized = true;
        OnFilterChanged(sender, e);
    }

    private void OnRecordSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => SelectedRecord = (sender as System.Windows.Controls.DataGrid)?.SelectedItem as WorkshopRecordRowViewModel;

    private void OnWorkshopTabSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that also bubbles up from combos and grids inside the
        // tabs, so only events raised by WorkshopTabs itself are handled.
        if (!filtersInitialized || sender != WorkshopTabs)
        {
            return;
        }

        activeRecordType = ReferenceEquals(WorkshopTabs.SelectedItem, DevelopmentTab) ? "development" : "construction";
        // The large-only check only applies to construction, matching FilterRecord, which passes
        // includeLargeOnly only for that type.
        LargeFilterCheck.Visibility = activeRecordType == "construction" ? Visibility.Visible : Visibility.Collapsed;
        RefreshViews();
        if (SelectedRecord is not null && !FilterRecord(SelectedRecord, activeRecordType))
        {
            ActiveWorkshopGrid.SelectedItem = null;
        }
        // After a possible deselect, falls back to the newest visible row of the newly active tab.
        if (SelectedRecord is null)
        {
            ActiveWorkshopGrid.SelectedItem = ActiveRecordsView.Cast<WorkshopRecordRowViewModel>().FirstOrDefault();
        }
        UpdateStatusCount();
    }

    /// <summary>
    /// Shared by both views; its Type property is never set here, so the split by type comes from
    /// the recordType that FilterRecord receives.
    /// </summary>
    private readonly WorkshopRecordFilter filter = new();

    private ICollectionView ActiveRecordsView => activeRecordType == "development" ? developmentRecordsView : constructionRecordsView;
    private System.Windows.Controls.DataGrid ActiveWorkshopGrid => activeRecordType == "development" ? DevelopmentGrid : ConstructionGrid;
    private System.Windows.Controls.Border ActiveEmptyStatePanel => activeRecordType == "development" ? DevelopmentEmptyStatePanel : ConstructionEmptyStatePanel;
    private System.Windows.Controls.TextBlock ActiveEmptyStateText => activeRecordType == "development" ? DevelopmentEmptyStateText : ConstructionEmptyStateText;

    /// <summary>
    /// The filter lambda captures recordType, so each view only ever shows its own type; sorting on
    /// ObservedAt descending puts the newest record first whatever its position in Records.
    /// </summary>
    private ListCollectionView CreateRecordsView(string recordType)
    {
        var view = new ListCollectionView(Records);
        view.Filter = item => FilterRecord(item, recordType);
        view.SortDescriptions.Add(new SortDescription(nameof(WorkshopRecordRowViewModel.ObservedAt), ListSortDirection.Descending));
        return view;
    }

    /// <summary>
    /// The views do not re-filter or re-sort on their own when the filter object or a row's fields
    /// change, so every such change must call this.
    /// </summary>
    private void RefreshViews()
    {
        constructionRecordsView.Refresh();
        developmentRecordsView.Refresh();
    }

    /// <summary>
    /// Reads DateTimeOffset.Now on each call, so the date ranges move as time passes whenever the
    /// views refresh.
    /// </summary>
    private bool FilterRecord(object item, string recordType)
    {
        return item is WorkshopRecordRowViewModel row
            && string.Equals(row.Type, recordType, StringComparison.Ordinal)
            && filter.Matches(row, DateTimeOffset.Now, recordType == "construction");
    }

    /// <summary>
    /// The total counts only rows of the active type; the visible count is what passes the filters,
    /// for example 120 construction rows with 30 matching gives "記録 30 / 全 120 件".
    /// </summary>
    private void UpdateStatusCount(string suffix = "")
    {
        var totalCount = Records.Count(record => string.Equals(record.Type, activeRecordType, StringComparison.Ordinal));
        var visibleCount = ActiveRecordsView.Cast<object>().Count();
        StatusText.Text = visibleCount == totalCount
            ? $"記録 {totalCount} 件{suffix}"
            : $"記録 {visibleCount} / 全 {totalCount} 件{suffix}";

        // Tells apart "no records of this type at all" from "records exist but none match the
        // filters".
        if (totalCount == 0)
        {
            ActiveEmptyStateText.Text = "記録がありません";
            ActiveEmptyStatePanel.Visibility = Visibility.Visible;
        }
        else if (visibleCount == 0)
        {
            ActiveEmptyStateText.Text = "条件に一致する記録がありません";
            ActiveEmptyStatePanel.Visibility = Visibility.Visible;
        }
        else
        {
            ActiveEmptyStatePanel.Visibility = Visibility.Collapsed;
        }
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose)
        {
            // Stops the timer only on a real close; a hidden window already stopped it through
            // OnVisibleChanged.
            constructionResultDisplayTimer.Stop();
            return;
        }

        e.Cancel = true;
        Hide();
    }

    public sealed class WorkshopRecordFilter
    {
        public const string Any = "すべて";
        public string Type { get; set; } = Any;
        public string Result { get; set; } = Any;
        public WorkshopDateRange DateRange { get; set; } = WorkshopDateRange.All;
        public string ResultName { get; set; } = string.Empty;
        public bool LargeOnly { get; set; }
        public bool IsActive => Type != Any || Result != Any || DateRange != WorkshopDateRange.All || !string.IsNullOrWhiteSpace(ResultName) || LargeOnly;
        public bool Matches(WorkshopRecordRowViewModel record, DateTimeOffset now, bool includeLargeOnly = true)
        {
            // Type compares against the Japanese tab labels while the row's Type holds the
            // internal type key.
            if ((Type == "開発" && record.Type != "development") || (Type == "建造" && record.Type != "construction")) return false;
            if (Result == "成功" && !record.Success) return false;
            if (Result == "失敗" && record.Success) return false;
            if (!MatchesDate(record, now)) return false;
            // Skipped when includeLargeOnly is false, so a checked large-only box never hides
            // development rows.
            if (includeLargeOnly && LargeOnly && !record.IsLargeConstruction) return false;
            // Matches the displayed ResultName, so a construction row still hidden as "建造中"
            // matches that text, not the ship name; the search text is trimmed and compared
            // case-insensitively.
            return string.IsNullOrWhiteSpace(ResultName) || record.ResultName.Contains(ResultName.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Today compares local calendar dates, while the other ranges are rolling windows: with
        /// now at 10:00 on day 8, Last7Days keeps a record from 11:00 on day 1 and drops one from
        /// 09:00 on day 1.
        /// </summary>
        private bool MatchesDate(WorkshopRecordRowViewModel record, DateTimeOffset now) => DateRange switch
        {
            WorkshopDateRange.Today => record.ObservedAt.ToLocalTime().Date == now.ToLocalTime().Date,
            WorkshopDateRange.Last7Days => record.ObservedAt >= now.AddDays(-7),
            WorkshopDateRange.Last30Days => record.ObservedAt >= now.AddDays(-30),
            _ => true,
        };
    }

    public sealed class WorkshopRecordRowViewModel : UiBindable
    {
        private string resultName = string.Empty;
        private bool isPendingConstructionResult;
        /// <summary>
        /// Kept so RefreshResultDisplay can recompute the result text later without the caller
        /// passing the record again.
        /// </summary>
        private WorkshopRecord? sourceRecord;
        public required string RecordId { get; init; }
        public required DateTimeOffset ObservedAt { get; init; }
        public required string TimeText { get; init; }
        public required string Type { get; init; }
        public required string TypeText { get; init; }
        public required bool Success { get; init; }
        /// <summary>
        /// Changes go through SetProperty, so a bound cell updates when the timer reveals a result.
        /// </summary>
        public string ResultName
        {
            get => resultName;
            private set => SetProperty(ref resultName, value);
        }
        public bool IsPendingConstructionResult
        {
            get => isPendingConstructionResult;
            private set => SetProperty(ref isPendingConstructionResult, value);
        }
        public required string FuelText { get; init; }
        public required string AmmoText { get; init; }
        public required string SteelText { get; init; }
        public required string BauxiteText { get; init; }
        public required string DevelopmentMaterialText { get; init; }
        public required bool IsLargeConstruction { get; init; }
        public required string LargeText { get; init; }
        public required string SecretaryText { get; init; }
        public required string AdmiralLevelText { get; init; }
        public static WorkshopRecordRowViewModel FromRecord(WorkshopRecord record, bool showConstructionResultBeforeCompletion = false, DateTimeOffset? now = null)
        {
            // A record from the getship route is treated as having no observed start, so
            // materials, secretary and admiral level all show "--".
            var startObserved = record.StartObserved && record.RouteName != "api_req_kousyou/getship";
            // Zero or negative amounts also display as "--".
            string Material(int value) => startObserved && value > 0 ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "--";
            var row = new WorkshopRecordRowViewModel
            {
                sourceRecord = record,
                RecordId = record.RecordId,
                ObservedAt = record.ObservedAt,
                TimeText = record.ObservedAt.ToLocalTime().ToString("MM/dd HH:mm:ss", JapaneseCulture),
                Type = record.Type,
                TypeText = FormatType(record.Type),
                Success = record.Success,
                FuelText = Material(record.Fuel),
                AmmoText = Material(record.Ammo),
                SteelText = Material(record.Steel),
                BauxiteText = Material(record.Bauxite),
                DevelopmentMaterialText = Material(record.DevelopmentMaterial),
                IsLargeConstruction = record.IsLargeConstruction,
                LargeText = record.IsLargeConstruction ? "大型" : "--",
                SecretaryText = startObserved && !string.IsNullOrWhiteSpace(record.SecretaryName) ? record.SecretaryName : "--",
                AdmiralLevelText = startObserved && record.AdmiralLevel is { } level ? level.ToString(System.Globalization.CultureInfo.InvariantCulture) : "--",
            };
            // Sets the initial result text using the caller's `now`, or the current time when none
            // is given.
            row.RefreshResultDisplay(showConstructionResultBeforeCompletion, now ?? DateTimeOffset.Now);
            return row;
        }

        /// <summary>
        /// Returns true when either the text or the pending flag changed, which is what lets
        /// RefreshConstructionResultDisplays skip refreshing the views; a pending row shows "建造中"
        /// unless early display is on, and otherwise shows the stored name or "--" when it is
        /// blank.
        /// </summary>
        public bool RefreshResultDisplay(bool showConstructionResultBeforeCompletion, DateTimeOffset now)
        {
            // sourceRecord is set in FromRecord's initializer, which is how rows are built here.
            var pending = IsPendingConstruction(sourceRecord!, now);
            var displayName = pending && !showConstructionResultBeforeCompletion
                ? "建造中"
                : string.IsNullOrWhiteSpace(sourceRecord!.ResultName) ? "--" : sourceRecord.ResultName;
            var changed = false;
            if (!string.Equals(ResultName, displayName, StringComparison.Ordinal))
            {
                ResultName = displayName;
                changed = true;
            }
            if (IsPendingConstructionResult != pending)
            {
                IsPendingConstructionResult = pending;
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// A construction record with no CompleteAt is never pending; a record with one is pending
        /// only while that time is still later than now.
        /// </summary>
        private static bool IsPendingConstruction(WorkshopRecord record, DateTimeOffset now)
        {
            return record.Type == "construction"
                && record.CompleteAt is { } completeAt
                && completeAt > now;
        }

        /// <summary>
        /// Maps the two known keys to Japanese labels, shows any other non-blank key as it is, and
        /// shows "--" for a blank key.
        /// </summary>
        private static string FormatType(string type) => type switch
        {
            "development" => "開発",
            "construction" => "建造",
            _ when !string.IsNullOrWhiteSpace(type) => type,
            _ => "--",
        };
    }
}
