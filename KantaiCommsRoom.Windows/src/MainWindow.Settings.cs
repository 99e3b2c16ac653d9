using System.Windows;
using System.Windows.Automation;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Opens the settings window with the services it reports on and drives; its Apply and Save
    /// take effect at once through OnSettingsSaved.
    /// </summary>
    private void OnOpenSettingsClick(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(
            settings,
            settingsStore,
            masterDataCacheService.GetInfo,
            RefreshMasterDataFromSettingsAsync,
            (progress, cancellationToken) => appUpdateService.CheckAndPrepareAsync(settings.AppUpdateManifestUrl, progress, cancellationToken),
            RunLlmConnectionTestAsync,
            SpeakBattleVoiceTestAsync,
            mobileCastController.GetStatus,
            mobileCastController.CreatePairingLink,
            mobileCastController.ListPairedDevices,
            mobileCastController.RevokeAllPairedDevices)
        {
            Owner = this
        };
        window.SettingsSaved += OnSettingsSaved;
        window.LayoutResetRequested += (_, _) => ResetPanelLayout();
        window.WindowPlacementResetRequested += (_, _) => ResetWindowPlacement();
        window.TestNotificationRequested += (_, draft) => notifications?.PlayTestNotification(draft);
        window.AppUpdatePrepared += OnSettingsAppUpdatePrepared;
        window.ShowDialog();
    }

    private void OnShowVoyageJournalClick(object sender, RoutedEventArgs e) => ShowVoyageJournalAsync();

    /// <summary>
    /// Zoom and always-on-top are taken from the save only when the save changed them, so a zoom
    /// or pin set from the title bar since the window opened is kept. Items that need a restart
    /// are listed in the communications log.
    /// </summary>
    private async void OnSettingsSaved(object? sender, SettingsSavedEventArgs e)
    {
        // The old settings are kept so the pin and zoom checks below can tell what this save
        // changed.
        var previous = settings;
        settings = e.Settings;
        ApplyTitleBarSettings();
        ApplyCombinedFleetDebugSetting();
        FontScaleService.Apply(settings.FontScale);
        if (settings.AlwaysOnTop != previous.AlwaysOnTop)
        {
            Topmost = settings.AlwaysOnTop;
            // The tooltip and the accessible name switch together with Topmost and always hold the
            // same text.
            AlwaysOnTopButton.ToolTip = Topmost ? "最前面解除" : "最前面";
            AutomationProperties.SetName(AlwaysOnTopButton, Topmost ? "最前面解除" : "最前面");
        }

        // Mute is always taken from the save, unlike pin and zoom, so a mute toggled elsewhere
        // since the dialog opened is overwritten.
        isMuted = settings.GameMuted;
        // CoreWebView2 stays null until the control finishes initialising; isMuted is still set
        // for the visual and volume steps.
        if (GameWebView.CoreWebView2 is not null)
        {
            GameWebView.CoreWebView2.IsMuted = isMuted;
        }

        ApplyMuteVisual();
        ApplyGameVolume();
        if (settings.ZoomFactor != previous.ZoomFactor && gameFitController is not null)
        {
            gameFitController.SetManualScale(settings.ZoomFactor);
            await ApplyGameFitAsync();
        }

        // A statistics failure is only logged, so mobile cast, the restart notice and the status
        // still run.
        try
        {
            if (anonymousStatistics is not null)
            {
                await anonymousStatistics.ApplySettingsAsync();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "匿名統計の設定反映に失敗");
        }

        await ApplyMobileCastSettingAsync(reloadIfNeeded: true);
        // An empty list adds no log line.
        if (e.RestartRequired.Count > 0)
        {
            AppendFleetCommunication($"[設定] 再起動後に反映されます: {string.Join(", ", e.RestartRequired)}");
        }

        SetStatus("設定を保存しました");
    }

    private async void OnSettingsAppUpdatePrepared(object? sender, EventArgs e)
    {
        // This is an async void handler, so an exception not caught here would be raised on the
        // dispatcher and could end the app.
        try
        {
            await ApplyPreparedDistributionUpdateAndRestartAsync();
        }
        catch (Exception ex)
        {
            restartIntoUpdateRequested = false;
            Log.Error(ex, "準備済みの更新の適用に失敗");
            AppendFleetCommunication($"[更新] 適用に失敗しました: {ex.Message}");
        }
    }

    private void ResetPanelLayout()
    {
        BottomPanelRow.Height = new GridLength(PanelLayoutMetrics.DefaultBottomPanelHeight);
        RightPanelColumn.Width = new GridLength(PanelLayoutMetrics.DefaultRightPanelWidth);
        HomeQuestRow.Height = new GridLength(PanelLayoutMetrics.DefaultHomeQuestPanelHeight);
    }

    /// <summary>
    /// Puts the window back at the default place and size on the current screen.
    /// </summary>
    private void ResetWindowPlacement()
    {
        // A fresh AppSettings supplies only the defaults; the live settings object is left as it
        // is.
        var defaults = new AppSettings();
        // The window leaves the maximized or minimized state first, so the position and size set
        // next apply to the window that is shown.
        WindowState = WindowState.Normal;
        Left = defaults.Left;
        Top = defaults.Top;
        Width = defaults.Width;
        Height = defaults.Height;
        WindowPlacementRescue.EnsureVisible(this);
    }
}
