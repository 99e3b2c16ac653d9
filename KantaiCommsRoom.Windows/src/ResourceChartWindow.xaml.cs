/*
 * Charts resource history in a window as one line series per resource, with a time range picker,
 * legend checkboxes and live updates. The constructor builds the series, axes and legend, then
 * selects the 24-hour range, whose selection handler runs LoadAsync. LoadAsync reads history from
 * storage and swaps in fresh point collections. AppendSnapshot adds live points to those
 * collections and trims points older than a cutoff that moves forward with the clock. The values
 * and series arrays and the legend checkbox tags all share Descriptors' index order. Closing only
 * hides the window unless CloseForShutdown is used.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Humanizer;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Common;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// 資源推移グラフ。<see cref="ResourceSnapshot"/> を時系列表示する。
/// </summary>
public partial class ResourceChartWindow : FluentWindow
{
    private readonly SqliteStorage storage;
    /// <summary>
    /// One point collection per descriptor. LoadAsync replaces these elements, and AppendSnapshot
    /// adds to whichever collection is current.
    /// </summary>
    private readonly ObservableCollection<DateTimePoint>[] values = new ObservableCollection<DateTimePoint>[Descriptors.Length];
    private readonly LineSeries<DateTimePoint>[] series = new LineSeries<DateTimePoint>[Descriptors.Length];
    /// <summary>
    /// While false, OnClosing cancels the close and hides the window instead.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Event handlers ignore events until the constructor has finished building the chart and
    /// filling the range combo.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Null means the whole-period option, which turns off trimming.
    /// </summary>
    private TimeSpan? selectedRange;
    /// <summary>
    /// Oldest time kept on the chart. AppendSnapshot trims against it and moves it forward;
    /// LoadAsync resets it.
    /// </summary>
    private DateTimeOffset? cutoff;
    /// <summary>
    /// Read by the X-axis labeler every time labels are drawn.
    /// </summary>
    private string timeLabelFormat = "MM/dd HH:mm";

    public ResourceChartWindow(SqliteStorage storage)
    {
        this.storage = storage;
        this.InitializeComponent();

        TopmostToggle.Initialize(this, TopmostToggleButton);

        BuildChart();
        BuildLegend();

        foreach (var option in RangeOptions)
        {
            RangeCombo.Items.Add(option);
        }

        // initialized is set before the selection change so that OnRangeChanged does not ignore
        // index 2, the 24-hour entry, which starts the first load.
        this.initialized = true;
        RangeCombo.SelectedIndex = 2;
    }

    /// <summary>アプリ終了時に、隠すのではなく実際に閉じる。</summary>
    public void CloseForShutdown()
    {
        this.allowClose = true;
        this.Close();
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    /// <summary>新規スナップショットを末尾に追加する。</summary>
    public void AppendSnapshot(ResourceSnapshot snapshot)
    {
        // Snapshots may arrive from other threads. The call is re-run synchronously on the UI
        // thread because the collections are bound to the chart.
        if (!this.Dispatcher.CheckAccess())
        {
            this.Dispatcher.Invoke(() => this.AppendSnapshot(snapshot));
            return;
        }

        // Snapshots that arrive while the window is hidden are not plotted until a later LoadAsync
        // re-reads history.
        if (!this.IsVisible)
        {
            return;
        }

        var time = snapshot.ObservedAt.LocalDateTime;
        // The cutoff slides with the current time. With the 1-hour range at 10:30, points before
        // 09:30 are dropped.
        if (this.selectedRange.HasValue)
        {
            this.cutoff = DateTimeOffset.Now - this.selectedRange.Value;
        }

        var border = this.cutoff?.LocalDateTime;
        for (var index = 0; index < Descriptors.Length; index++)
        {
            var collection = this.values[index];
            collection.Add(new DateTimePoint(time, Descriptors[index].Selector(snapshot)));
            // Points are oldest first, so trimming stops at the first point inside the range.
            // Every series gets the same timestamps, so all collections keep equal counts.
            while (border.HasValue && collection.Count > 0 && collection[0].DateTime < border.Value)
            {
                collection.RemoveAt(0);
            }
        }

        this.StatusText.Text = $"{this.values[0].Count} 点 / 最新 {time:MM/dd HH:mm}（{Relative(snapshot.ObservedAt)}）";
    }

    /// <summary>
    /// Relative text such as "3 minutes ago", written in Japanese.
    /// </summary>
    private static string Relative(DateTimeOffset at) => at.Humanize(culture: JapaneseCulture);

    private void BuildChart()
    {
        var labelPaint = new SolidColorPaint(SkiaSharp.SKColor.Parse("#DDE2EA"));
        var separatorPaint = new SolidColorPaint(SkiaSharp.SKColor.Parse("#2A2F37")) { StrokeThickness = 1f };

        for (var index = 0; index < Descriptors.Length; index++)
        {
            var descriptor = Descriptors[index];
            this.values[index] = new ObservableCollection<DateTimePoint>();
            this.series[index] = new LineSeries<DateTimePoint>
            {
                Name = descriptor.Name,
                Values = this.values[index],
                Stroke = new SolidColorPaint(SkiaSharp.SKColor.Parse("#" + descriptor.ColorHex), 2f),
                Fill = null,
                GeometrySize = 0,
                GeometryStroke = null,
                GeometryFill = null,
                LineSmoothness = 0.2,
                ScalesYAt = descriptor.YAxisIndex,
                IsVisible = descriptor.DefaultVisible
            };
        }

        this.Chart.Series = this.series;
        this.Chart.XAxes =
        [
            new Axis
            {
                // The labeler reads the field on every draw, so UpdateTimeAxisFormat takes effect
                // without rebuilding the axis. X values and UnitWidth are DateTime ticks.
                Labeler = value => this.FormatTimeLabel(value),
                UnitWidth = TimeSpan.FromHours(1).Ticks,
                MinStep = TimeSpan.FromMinutes(1).Ticks,
                LabelsPaint = labelPaint,
                TextSize = 11,
                SeparatorsPaint = separatorPaint
            }
        ];
        this.Chart.YAxes =
        [
            new Axis
            {
                // Index 0 holds the four main resources. Index 1, on the opposite side, holds the
                // consumables, which use a separate scale.
                Name = "主資源",
                NamePaint = labelPaint,
                LabelsPaint = labelPaint,
                TextSize = 11,
                MinLimit = 0,
                SeparatorsPaint = separatorPaint
            },
            new Axis
            {
                Name = "消費材",
                Position = LiveChartsCore.Measure.AxisPosition.End,
                NamePaint = labelPaint,
                LabelsPaint = labelPaint,
                TextSize = 11,
                MinLimit = 0,
                ShowSeparatorLines = false
            }
        ];
    }

    private void BuildLegend()
    {
        for (var index = 0; index < Descriptors.Length; index++)
        {
            var descriptor = Descriptors[index];
            // Tag stores the descriptor index, which OnLegendToggle uses to find the matching
            // series.
            var checkBox = new CheckBox
            {
                Content = descriptor.Name,
                Tag = index,
                IsChecked = descriptor.DefaultVisible,
                Foreground = BrushFactory.Frozen(ToColor(descriptor.ColorHex)),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            checkBox.Checked += this.OnLegendToggle;
            checkBox.Unchecked += this.OnLegendToggle;
            this.LegendPanel.Children.Add(checkBox);
        }
    }

    private void OnLegendToggle(object sender, RoutedEventArgs e)
    {
        if (!this.initialized || sender is not CheckBox checkBox || checkBox.Tag is not int index)
        {
            return;
        }

        this.series[index].IsVisible = checkBox.IsChecked == true;
    }

    /// <summary>
    /// async void because it is an event handler. Each selection change reloads from storage for
    /// the new span.
    /// </summary>
    private async void OnRangeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!this.initialized || this.RangeCombo.SelectedItem is not RangeOption option)
        {
            return;
        }

        this.selectedRange = option.Span;
        await this.LoadAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        if (this.initialized)
        {
            await this.LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        // Null asks storage for the full history.
        var since = this.selectedRange.HasValue ? DateTimeOffset.Now - this.selectedRange.Value : (DateTimeOffset?)null;
        // AppendSnapshot moves this cutoff forward with the current time and trims against it.
        this.cutoff = since;
        this.UpdateTimeAxisFormat(this.selectedRange);

        IReadOnlyList<ResourceSnapshot> snapshots;
        try
        {
            // On failure, the status text reports the error and the previously loaded points stay
            // on the chart.
            snapshots = await this.storage.GetResourceHistoryAsync(since);
        }
        catch
        {
            this.StatusText.Text = "読み込み失敗";
            return;
        }

        for (var index = 0; index < Descriptors.Length; index++)
        {
            var descriptor = Descriptors[index];
            // New collections replace the old ones instead of being cleared. Because values is
            // updated too, later AppendSnapshot calls go to the new data.
            var collection = new ObservableCollection<DateTimePoint>(snapshots.Select(snapshot =>
                new DateTimePoint(snapshot.ObservedAt.LocalDateTime, descriptor.Selector(snapshot))));
            this.values[index] = collection;
            this.series[index].Values = collection;
        }

        // The last snapshot is treated as the most recent, which depends on storage returning them
        // in ascending order.
        this.StatusText.Text = snapshots.Count == 0
            ? "データなし"
            : $"{snapshots.Count} 点 / 最新 {snapshots[^1].ObservedAt.ToLocalTime():MM/dd HH:mm}（{Relative(snapshots[^1].ObservedAt)}）";
    }

    private void UpdateTimeAxisFormat(TimeSpan? span)
    {
        // Example: 6 hours gives "HH:mm". 7 days is 168 hours, which is over 24, and TotalDays is
        // 7, so it gives "MM/dd HH:mm". Null, the whole period, gives "MM/dd".
        this.timeLabelFormat = span is { } value
            ? value.TotalHours <= 24
                ? "HH:mm"
                : value.TotalDays <= 7
                    ? "MM/dd HH:mm"
                    : "MM/dd"
            : "MM/dd";
    }

    /// <summary>数値として渡される DateTime.Ticks を日時表記へ戻す。</summary>
    private string FormatTimeLabel(double value)
    {
        try
        {
            // Axis values outside the DateTime tick range make the constructor throw, and those
            // labels come out empty.
            return new DateTime((long)value).ToString(this.timeLabelFormat);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static System.Windows.Media.Color ToColor(string hex)
    {
        var color = SkiaSharp.SKColor.Parse("#" + hex);
        // Only red, green and blue are copied, so the legend brush is always opaque.
        return System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue);
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (this.allowClose)
        {
            return;
        }

        // Cancelling the close keeps the window object and its loaded data for reuse when it is
        // shown again.
        e.Cancel = true;
        this.Hide();
    }

    /// <summary>
    /// This order sets the index used by values, series, the legend tags and the status count,
    /// which reads index 0. YAxisIndex picks the Y axis, and the last field sets initial
    /// visibility.
    /// </summary>
    private static readonly SeriesDescriptor[] Descriptors =
    [
        new("燃料", "6FBF73", snapshot => snapshot.Fuel, 0, true),
        new("弾薬", "C8924B", snapshot => snapshot.Ammo, 0, true),
        new("鋼材", "9AA6B2", snapshot => snapshot.Steel, 0, true),
        new("ボーキ", "C7B24B", snapshot => snapshot.Bauxite, 0, true),
        new("高速建造", "56C7DA", snapshot => snapshot.InstantBuild, 1, false),
        new("バケツ", "5AA0E0", snapshot => snapshot.InstantRepair, 1, false),
        new("開発資材", "A07BD0", snapshot => snapshot.DevelopmentMaterials, 1, false),
        new("改修資材", "D06B86", snapshot => snapshot.ImprovementMaterials, 1, false)
    ];

    /// <summary>
    /// The constructor selects index 2 by default, so reordering this list changes the initial
    /// range.
    /// </summary>
    private static readonly RangeOption[] RangeOptions =
    [
        new("直近1時間", TimeSpan.FromHours(1)),
        new("直近6時間", TimeSpan.FromHours(6)),
        new("直近24時間", TimeSpan.FromHours(24)),
        new("直近7日", TimeSpan.FromDays(7)),
        new("全期間", null)
    ];

    private static readonly CultureInfo JapaneseCulture = CultureInfo.GetCultureInfo("ja-JP");

    private sealed record SeriesDescriptor(string Name, string ColorHex, Func<ResourceSnapshot, int> Selector, int YAxisIndex, bool DefaultVisible);

    /// <summary>
    /// ToString supplies the text that the combo box shows for each item.
    /// </summary>
    private sealed record RangeOption(string Label, TimeSpan? Span)
    {
        public override string ToString() => this.Label;
    }
}
