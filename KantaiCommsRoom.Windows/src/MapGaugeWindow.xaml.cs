/*
 * Shows map clear gauges as tabs, one tab per sea area holding one card per map. SetMapGauges
 * moves onto the UI thread and groups the snapshots by area id. An area's view model is reused
 * when its gauges match the previous update; otherwise its cards are rebuilt with BuildCard. The
 * tab collection is then reconciled and the earlier selection is looked up again by area id.
 * Closing the window only hides it unless CloseForShutdown has allowed a real close.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Common;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Window showing the clear gauges of each map, grouped by sea area.
/// </summary>
public partial class MapGaugeWindow
{
    private static readonly Brush HpBrush = CreateFrozenBrush(90, 160, 224);
    private static readonly Brush HpLowBrush = CreateFrozenBrush(226, 138, 75);

    /// <summary>
    /// Set only by CloseForShutdown; while it is false, OnClosing turns every close into a hide.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// Gauge arrays from the last update, keyed by area id and compared with SequenceEqual to
    /// decide whether an area can be reused.
    /// </summary>
    private readonly Dictionary<int, MapGaugeSnapshot[]> areaSnapshots = [];

    public ObservableCollection<MapGaugeAreaViewModel> Areas { get; } = [];

    public MapGaugeWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
        DataContext = this;
    }

    public void SetMapGauges(IReadOnlyList<MapGaugeSnapshot> gauges)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the update has run on the UI thread.
            Dispatcher.Invoke(() => SetMapGauges(gauges));
            return;
        }

        // Capture the selected area id before the tabs change so that the same area can be
        // selected again afterwards.
        var selectedAreaId = (AreaTabs.SelectedItem as MapGaugeAreaViewModel)?.AreaId;
        var groups = gauges
            .GroupBy(gauge => gauge.AreaId)
            .OrderBy(group => group.Key)
            .Select(group => (
                group.Key,
                Gauges: group.OrderBy(gauge => gauge.MapId).ToArray()))
            .ToArray();
        var existingAreas = Areas.ToDictionary(area => area.AreaId);
        var nextAreas = new List<MapGaugeAreaViewModel>(groups.Length);
        foreach (var group in groups)
        {
            // An area is reused only if it already existed and its gauges equal the previous ones;
            // any difference rebuilds all of that area's cards.
            if (existingAreas.TryGetValue(group.Key, out var existing) &&
                areaSnapshots.TryGetValue(group.Key, out var previous) &&
                previous.SequenceEqual(group.Gauges))
            {
                nextAreas.Add(existing);
                continue;
            }

            var area = new MapGaugeAreaViewModel
            {
                AreaId = group.Key,
                AreaText = FormatAreaText(
                    group.Key,
                    group.Gauges.FirstOrDefault()?.AreaName)
            };
            foreach (var gauge in group.Gauges)
            {
                area.Gauges.Add(BuildCard(gauge));
            }
            nextAreas.Add(area);
        }
        AreaTabSelection.Reconcile(Areas, nextAreas);

        // The map is rebuilt from scratch so that areas missing from this update no longer count
        // as previous.
        areaSnapshots.Clear();
        foreach (var group in groups)
        {
            areaSnapshots[group.Key] = group.Gauges;
        }

        // An empty update shows the hint and hides the tabs.
        EmptyHint.Visibility = Areas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AreaTabs.Visibility = Areas.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (Areas.Count > 0)
        {
            AreaTabs.SelectedItem = AreaTabSelection.Resolve(
                Areas,
                selectedAreaId,
                area => area.AreaId);
        }
    }

    public void CloseForShutdown()
    {
        allowClose = true;
        Close();
    }

    internal static MapGaugeCardViewModel BuildCard(MapGaugeSnapshot gauge)
    {
        var card = new MapGaugeCardViewModel
        {
            MapText = gauge.MapText,
            RankText = gauge.SelectedRankText,
            RankVisibility = string.IsNullOrEmpty(gauge.SelectedRankText)
                ? Visibility.Collapsed
                : Visibility.Visible,
            ClearedVisibility = gauge.Cleared ? Visibility.Visible : Visibility.Collapsed
        };

        // remaining stays null unless HP or a positive defeat requirement is known;
        // detailAvailable marks the HP case, which is the only case that gets a detail line.
        int? remaining = null;
        int total = 0;
        var detailAvailable = false;
        // HP figures take precedence when both are present and max HP is positive.
        if (gauge.CurrentHp is { } currentHp && gauge.MaxHp is { } maxHp && maxHp > 0)
        {
            remaining = currentHp;
            total = maxHp;
            detailAvailable = true;
            card.GaugeLabel = "HP";
        }
        else if (gauge.RequiredDefeatCount is { } required && required > 0)
        {
            var defeated = gauge.DefeatCount ?? 0;
            // A missing defeat count counts as 0, and overshoot floors at zero: required 5 with 7
            // defeated gives max(0, -2) = 0.
            remaining = Math.Max(0, required - defeated);
            total = required;
            card.GaugeLabel = gauge.GaugeType == 3 ? "輸送" : "撃破";
        }

        if (remaining is { } value && total > 0)
        {
            // Example: 30 of 120 HP gives 0.25, shown as 25% and drawn with the low brush because
            // the threshold includes 0.25; values above total clamp to 100%.
            var percent = (double)value / total;
            card.ValueText = $"残り {value} / {total}";
            card.Percent = Math.Clamp(percent * 100d, 0d, 100d);
            card.BarVisibility = Visibility.Visible;
            card.BarBrush = percent <= 0.25 ? HpLowBrush : HpBrush;
            if (detailAvailable)
            {
                card.DetailText = $"現在HP {value} / 最大HP {total}（残量 {card.Percent:0.#}%）";
                card.DetailVisibility = Visibility.Visible;
            }
        }
        else
        {
            // With no usable figures, the card falls back to the gauge type text and a waiting
            // message, and the bar is hidden.
            card.GaugeLabel = gauge.GaugeTypeText;
            card.ValueText = "情報待ち";
            card.BarVisibility = Visibility.Collapsed;
            card.BarBrush = HpBrush;
        }

        return card;
    }

    private static string FormatAreaText(int areaId, string? areaName)
    {
        if (!string.IsNullOrWhiteSpace(areaName))
        {
            return areaName;
        }

        // A snapshot name wins; without one, a non-positive id gets the bare label and a positive
        // id gets its number appended.
        return areaId <= 0 ? "海域" : $"海域 {areaId}";
    }

    private static Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the shared static brushes read-only, which lets WPF use them from any
        // thread.
        brush.Freeze();
        return brush;
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose)
        {
            return;
        }

        // Hiding instead of closing keeps the window instance and its tabs for the next time it is
        // shown.
        e.Cancel = true;
        Hide();
    }
}

/// <summary>
/// One tab: an area id, its display text, and the cards for its maps.
/// </summary>
public sealed class MapGaugeAreaViewModel
{
    public int AreaId { get; set; }

    public string AreaText { get; set; } = string.Empty;

    public ObservableCollection<MapGaugeCardViewModel> Gauges { get; } = [];
}

/// <summary>
/// Display values for one map card, filled in by BuildCard.
/// </summary>
public sealed class MapGaugeCardViewModel
{
    public double Percent { get; set; }

    public string MapText { get; set; } = string.Empty;

    public string RankText { get; set; } = string.Empty;

    public Visibility RankVisibility { get; set; } = Visibility.Collapsed;

    public Visibility ClearedVisibility { get; set; } = Visibility.Collapsed;

    public string GaugeLabel { get; set; } = string.Empty;

    public string ValueText { get; set; } = string.Empty;

    public string DetailText { get; set; } = string.Empty;

    public Visibility DetailVisibility { get; set; } = Visibility.Collapsed;

    public Visibility BarVisibility { get; set; } = Visibility.Collapsed;

    public Brush BarBrush { get; set; } = Brushes.SteelBlue;
}
