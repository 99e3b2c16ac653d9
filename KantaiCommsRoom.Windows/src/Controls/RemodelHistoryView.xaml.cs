/*
 * Lists remodel records from SQLite storage in a grid with result, date range, equipment-name and
 * certain-only filters. LoadAsync replaces all rows from storage, while UpsertRecord adds or
 * replaces one row and may be called from any thread. Rows live in Records, and RecordsView
 * applies FilterRecord and sorts them newest first by ObservedAt. Each change refreshes the view
 * and then calls UpdateStatusCount to redraw the count and the empty-state text.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Storage;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace KantaiCommsRoom.Windows.Controls;

public partial class RemodelHistoryView : UserControl
{
    /// <summary>
    /// Upper bound on rows, used both as the storage load limit and as the trim size after an
    /// insert.
    /// </summary>
    private const int MaxRecords = 500;
    private static readonly CultureInfo JapaneseCulture = CultureInfo.GetCultureInfo("ja-JP");
    /// <summary>
    /// The label order here is the date combo's item order, and OnFilterChanged maps the selected
    /// label back to its range.
    /// </summary>
    private static readonly (string Label, RemodelDateRange Range)[] DateOptions =
    {
        ("すべて", RemodelDateRange.All),
        ("今日", RemodelDateRange.Today),
        ("7日以内", RemodelDateRange.Last7Days),
        ("30日以内", RemodelDateRange.Last30Days)
    };

    private SqliteStorage? storage;
    private readonly RemodelRecordFilter filter = new();
    /// <summary>
    /// False while the combos are being set up or reset, so OnFilterChanged returns early instead
    /// of reading half-set controls.
    /// </summary>
    private bool filtersInitialized;
    private RemodelRecordRowViewModel? selectedRecord;

    public ObservableCollection<RemodelRecordRowViewModel> Records { get; } = new();
    public ICollectionView RecordsView { get; }

    public RemodelHistoryView()
    {
        InitializeComponent();
        // GetDefaultView returns the same view for every binding to Records, so the filter and
        // sort set here apply to all of them.
        RecordsView = CollectionViewSource.GetDefaultView(Records);
        RecordsView.Filter = FilterRecord;
        RecordsView.SortDescriptions.Add(new SortDescription(
            nameof(RemodelRecordRowViewModel.ObservedAt), ListSortDirection.Descending));
        ResultFilterCombo.ItemsSource = new[] { RemodelRecordFilter.Any, "成功", "失敗" };
        ResultFilterCombo.SelectedIndex = 0;
        DateFilterCombo.ItemsSource = DateOptions.Select(option => option.Label).ToArray();
        DateFilterCombo.SelectedIndex = 0;
        filtersInitialized = true;
        DataContext = this;
    }

    public RemodelRecordRowViewModel? SelectedRecord
    {
        get => selectedRecord;
        set => selectedRecord = value;
    }

    public async Task LoadAsync(SqliteStorage recordStorage)
    {
        storage = recordStorage;
        try
        {
            StatusText.Text = "読み込み中";
            // A failed load leaves Records as it was at the point of failure and puts only the
            // exception type name in the status text.
            var records = await storage.GetRemodelRecordsAsync(MaxRecords);
            Records.Clear();
            foreach (var rec in records)
                Records.Add(RemodelRecordRowViewModel.FromRecord(rec));
            RecordsView.Refresh();

            // Selects the first row in sorted, filtered order, which is the newest visible record,
            // or nothing when every row is filtered out.
            if (SelectedRecord == null && Records.Count > 0)
                RemodelGrid.SelectedItem = RecordsView.Cast<RemodelRecordRowViewModel>().FirstOrDefault();
            UpdateStatusCount();
        }
        catch (Exception ex)
        {
            StatusText.Text = "読み込み失敗: " + ex.GetType().Name;
        }
    }

    public void UpsertRecord(RemodelRecord record)
    {
        // A call from another thread is rerun on the UI thread with Invoke, which blocks the
        // caller until the update is done.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => UpsertRecord(record));
            return;
        }

        var row = RemodelRecordRowViewModel.FromRecord(record);
        // Pairs each row with its index; with no match, FirstOrDefault yields a tuple whose item
        // is null, which the next check tests.
        var existing = Records.Select((item, itemIndex) => (item, itemIndex))
            .FirstOrDefault(entry => entry.item.RecordId == row.RecordId);
        if (existing.item == null)
        {
            // Trimming drops rows from the end of the collection, which follows insertion order,
            // not the newest-first display sort.
            Records.Insert(0, row);
            TrimRecordsToMax();
        }
        else
            Records[existing.itemIndex] = row;
        RecordsView.Refresh();

        // The replacement row is a new object, so a selection that pointed at the old row is moved
        // to it.
        if (SelectedRecord?.RecordId == row.RecordId)
        {
            RemodelGrid.SelectedItem = row;
            SelectedRecord = row;
        }
        UpdateStatusCount($" / 更新 {DateTimeOffset.Now:HH:mm:ss}");
    }

    private void TrimRecordsToMax()
    {
        while (Records.Count > MaxRecords)
            Records.RemoveAt(Records.Count - 1);
    }

    /// <summary>
    /// Does nothing until LoadAsync has been given storage; load errors are caught inside
    /// LoadAsync.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (storage != null)
            await LoadAsync(storage);
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (!filtersInitialized)
            return;

        filter.Result = ResultFilterCombo.SelectedItem as string ?? RemodelRecordFilter.Any;
        // If no label matches, FirstOrDefault returns a default tuple whose Range is All, the
        // enum's first member.
        filter.DateRange = DateOptions.FirstOrDefault(option =>
            option.Label == DateFilterCombo.SelectedItem as string).Range;
        filter.EquipmentName = EquipmentNameFilterBox.Text;
        filter.CertainOnly = CertainFilterCheck.IsChecked == true;
        RecordsView.Refresh();
        if (SelectedRecord != null && !FilterRecord(SelectedRecord))
            RemodelGrid.SelectedItem = null;
        UpdateStatusCount();
    }

    private void OnClearFiltersClick(object sender, RoutedEventArgs e)
    {
        // The controls are reset with the flag off so each change does not reapply the filter; the
        // final call applies all four values together.
        filtersInitialized = false;
        ResultFilterCombo.SelectedIndex = 0;
        DateFilterCombo.SelectedIndex = 0;
        EquipmentNameFilterBox.Text = string.Empty;
        CertainFilterCheck.IsChecked = false;
        filtersInitialized = true;
        OnFilterChanged(sender, e);
    }

    private void OnRecordSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SelectedRecord = RemodelGrid.SelectedItem as RemodelRecordRowViewModel;
    }

    /// <summary>
    /// Reads the current time on each call, so the date filters follow the clock only when the view
    /// is refreshed.
    /// </summary>
    private bool FilterRecord(object item) =>
        item is RemodelRecordRowViewModel record &&
        filter.Matches(record, DateTimeOffset.Now);

    private void UpdateStatusCount(string suffix = "")
    {
        // Counts the rows that pass the filter, e.g. 40 of 120 gives 記録 40 / 全 120 件.
        var visibleCount = RecordsView.Cast<object>().Count();
        StatusText.Text = visibleCount == Records.Count
            ? $"記録 {Records.Count} 件{suffix}"
            : $"記録 {visibleCount} / 全 {Records.Count} 件{suffix}";

        if (Records.Count == 0)
        {
            EmptyStateText.Text = "改修記録がありません";
            EmptyStatePanel.Visibility = Visibility.Visible;
        }
        else if (visibleCount == 0)
        {
            EmptyStateText.Text = "条件に一致する記録がありません";
            EmptyStatePanel.Visibility = Visibility.Visible;
        }
        else
        {
            EmptyStatePanel.Visibility = Visibility.Collapsed;
        }
    }

    public sealed class RemodelRecordFilter
    {
        public const string Any = "すべて";

        public string Result { get; set; } = Any;
        public RemodelDateRange DateRange { get; set; }
        public string EquipmentName { get; set; } = string.Empty;
        public bool CertainOnly { get; set; }

        public bool Matches(RemodelRecordRowViewModel record, DateTimeOffset now)
        {
            // && binds tighter than ||, so a success filter rejects failures and a failure filter
            // rejects successes; any other Result, including Any, passes.
            if (Result == "成功" && !record.Success
                || Result == "失敗" && record.Success)
                return false;
            if (!MatchesDate(record, now))
                return false;
            if (CertainOnly && !record.Certain)
                return false;
            // Blank filter text matches every row; otherwise the trimmed text must appear in the
            // name, ignoring case.
            return string.IsNullOrWhiteSpace(EquipmentName) ||
                   record.EquipmentName.Contains(
                       EquipmentName.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Today compares local calendar dates, while the 7 and 30 day options are rolling windows
        /// from now. For example, at 10:00 the 7 day window starts at 10:00 seven days earlier.
        /// Records later than now always pass those two options.
        /// </summary>
        private bool MatchesDate(RemodelRecordRowViewModel record, DateTimeOffset now) =>
            DateRange switch
            {
                RemodelDateRange.Today =>
                    record.ObservedAt.ToLocalTime().Date == now.ToLocalTime().Date,
                RemodelDateRange.Last7Days => record.ObservedAt >= now.AddDays(-7),
                RemodelDateRange.Last30Days => record.ObservedAt >= now.AddDays(-30),
                _ => true
            };
    }

    public enum RemodelDateRange
    {
        All,
        Today,
        Last7Days,
        Last30Days
    }

    public sealed class RemodelRecordRowViewModel
    {
        public required string RecordId { get; init; }
        public required DateTimeOffset ObservedAt { get; init; }
        public required string TimeText { get; init; }
        public required string EquipmentName { get; init; }
        public required string StarText { get; init; }
        public required bool Success { get; init; }
        public required string ResultText { get; init; }
        public required bool Certain { get; init; }
        public required string CertainText { get; init; }
        public required string SecondShipName { get; init; }
        public required string ConvertedText { get; init; }
        public required string FuelText { get; init; }
        public required string AmmoText { get; init; }
        public required string SteelText { get; init; }
        public required string BauxiteText { get; init; }
        public required string DevelopmentMaterialText { get; init; }
        public required string ImprovementMaterialText { get; init; }

        public static RemodelRecordRowViewModel FromRecord(RemodelRecord record)
        {
            // Zero or negative amounts display as --, so a zero cost and a missing one look the
            // same.
            static string Material(int value) => value <= 0
                ? "--"
                : value.ToString(CultureInfo.InvariantCulture);

            return new RemodelRecordRowViewModel
            {
                RecordId = record.RecordId,
                ObservedAt = record.ObservedAt,
                TimeText = record.ObservedAt.ToLocalTime()
                    .ToString("MM/dd HH:mm:ss", JapaneseCulture),
                EquipmentName = string.IsNullOrWhiteSpace(record.EquipmentName) ? "--" : record.EquipmentName,
                StarText = $"★{record.StarBefore}→★{record.StarAfter}",
                Success = record.Success,
                ResultText = record.Success ? "成功" : "失敗",
                Certain = record.Certain,
                CertainText = record.Certain ? "確実" : "--",
                SecondShipName = string.IsNullOrWhiteSpace(record.SecondShipName) ? "--" : record.SecondShipName,
                ConvertedText = string.IsNullOrWhiteSpace(record.ConvertedToName)
                    ? "--"
                    : $"→{record.ConvertedToName}",
                FuelText = Material(record.Fuel),
                AmmoText = Material(record.Ammo),
                SteelText = Material(record.Steel),
                BauxiteText = Material(record.Bauxite),
                DevelopmentMaterialText = Material(record.DevelopmentMaterial),
                ImprovementMaterialText = Material(record.ImprovementMaterial)
            };
        }
    }
}
