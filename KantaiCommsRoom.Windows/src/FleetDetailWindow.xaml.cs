/*
 * Shows the view models of one fleet or of a combined fleet's fleets in a window that is kept
 * alive between uses. SetFleets refills the bound collection and retitles the window. A close by
 * the user only hides the window, and CloseForShutdown is the one path that lets it really close.
 * The window is its own DataContext, so its bindings resolve against Fleets.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// 艦隊詳細ウィンドウ。1 艦隊、または連合艦隊の 2 艦隊ぶんの数値と艦を並べる。
/// 艦隊タブと同じ view model を表示するので、母港の更新がそのまま反映される。
/// </summary>
public partial class FleetDetailWindow : FluentWindow
{
    /// <summary>
    /// Set only by CloseForShutdown; while it is false, OnClosing cancels every close and hides the
    /// window instead.
    /// </summary>
    private bool allowClose;

    public FleetDetailWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
        DataContext = this;
    }

    public ObservableCollection<FleetTabViewModel> Fleets { get; } = [];

    public void SetFleets(IReadOnlyList<FleetTabViewModel> fleets)
    {
        // The collection is refilled in place because the property is get-only and bindings hold
        // this one instance.
        Fleets.Clear();
        foreach (FleetTabViewModel fleet in fleets)
        {
            Fleets.Add(fleet);
        }

        // Two fleets give e.g. "艦隊詳細 第1艦隊 + 第2艦隊", one gives "艦隊詳細 第1艦隊", and an empty list leaves
        // the bare "艦隊詳細".
        string title = fleets.Count > 1
            ? "艦隊詳細 " + string.Join(" + ", fleets.Select(fleet => FleetFormat.ToFleetHeader(fleet.FleetId)))
            : fleets.Count == 1 ? "艦隊詳細 " + FleetFormat.ToFleetHeader(fleets[0].FleetId) : "艦隊詳細";
        Title = title;
        WindowTitleBar.Title = title;
    }

    public void CloseForShutdown()
    {
        // Set before Close, because OnClosing reads the flag during that call.
        allowClose = true;
        Close();
    }

    private void OnToggleTopmostClick(object sender, RoutedEventArgs e)
    {
        TopmostToggle.Toggle(this, TopmostToggleButton);
    }

    /// <summary>
    /// Closing by the user only hides the window; CloseForShutdown lets the real close through.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (allowClose)
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }
}
