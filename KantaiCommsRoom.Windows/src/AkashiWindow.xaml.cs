/*
 * Hosts the Akashi schedule and remodel history views in a window that hides instead of closing,
 * until shutdown closes it for real. The setters only forward master data, name maps and the image
 * resolver to ScheduleView.
 */
using System.Windows;
using System.Windows.Controls;
using KantaiCommsRoom.Core.Akashi;
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Core.Storage;
using KantaiCommsRoom.Windows.Browser;
using Wpf.Ui.Controls;

namespace KantaiCommsRoom.Windows;

public partial class AkashiWindow : FluentWindow
{
    private bool allowClose;
    private bool historyLoaded;

    public AkashiWindow()
    {
        InitializeComponent();
        TopmostToggle.Initialize(this, TopmostToggleButton);
    }

    public void SetMaster(AkashiMasterDocument document)
    {
        ScheduleView.SetMaster(document);
    }

    public void SetNameMaps(AkashiNameMaps maps)
    {
        ScheduleView.SetNameMaps(maps);
    }

    public void SetImageResolver(GameImageResolver resolver)
    {
        ScheduleView.SetImageResolver(resolver);
    }

    /// <summary>
    /// Favorites reload on every call, but history loads only on the first call.
    /// </summary>
    public async Task EnsureHistoryLoadedAsync(SqliteStorage storage)
    {
        await ScheduleView.LoadFavoritesAsync(storage);

        if (historyLoaded)
        {
            return;
        }

        // The flag is set before awaiting, so a call made while this load is still in progress
        // returns without loading history again.
        historyLoaded = true;
        await HistoryView.LoadAsync(storage);
    }

    public void UpsertRemodel(RemodelRecord record)
    {
        HistoryView.UpsertRecord(record);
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
    /// A user close is cancelled and the window is hidden so it can be shown again; only
    /// CloseForShutdown sets allowClose and lets it close.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose)
        {
            return;
        }

        e.Cancel = true;
        Hide();
    }
}
