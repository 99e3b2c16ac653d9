using System.Windows;
using KantaiCommsRoom.Windows.Services;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Closes the app: marks the window as closing, saves the layout, then runs every shutdown
    /// step (each one's failure is only logged) before the window closes and the app ends.
    /// </summary>
    private async Task ExitApplicationAsync()
    {
        // A second call, for example a repeated close request while the awaits below are pending,
        // returns here so that no shutdown step runs twice.
        if (isClosing)
        {
            return;
        }

        // This is set before the first await, so a call that re-enters while a step is awaited
        // already sees it.
        isClosing = true;
        Log.Information("終了処理を開始: 更新再起動={RestartIntoUpdate}", restartIntoUpdateRequested);
        // Window settings are saved first, before any step tears state down.
        RunShutdownStep("window-settings", PersistWindowSettings);
        // Game audio and the backdrop are stopped here, ahead of the session-windows step, as
        // their step names require.
        RunShutdownStep("game-audio", DisableGameAudioBeforeSessionTeardown);
        RunShutdownStep("game-backdrop", StopGameBackdropBeforeSessionTeardown);
        await RunShutdownStepAsync("timeline-releases", CancelTimelineSourcesAsync);
        await RunShutdownStepAsync("window-operations", CancelWindowScopedOperationsAsync);
        RunShutdownStep("session-windows", CloseSessionWindowsForShutdown);
        await RunShutdownStepAsync("game-recording", CloseGameRecordingForShutdownAsync);
        RunShutdownStep("owned-processes", DisconnectOwnedProcesses);
        await RunShutdownStepAsync("llm", DisposeLlmSessionForShutdownAsync);
        await RunShutdownStepAsync("battle-voice", DisposeBattleVoiceServiceForShutdownAsync);
        await RunShutdownStepAsync("mobile-cast", DisposeMobileCastForShutdownAsync);
        await RunShutdownStepAsync("response-pump", DetachAndStopNetworkObserverAsync);
        await RunShutdownStepAsync("storage", FlushStorageBeforeShutdownAsync);
        RunShutdownStep("statistics", DisposeAnonymousStatisticsClient);
        RunShutdownStep("session-buttons", ResetSessionButtonStatesForShutdown);
        await RunShutdownStepAsync("fps-probe", StopGameFrameRateProbeAsync);
        RunShutdownStep("pixi-probe", () => pixiProbeCancellation?.Cancel());
        // A null queued task is replaced by a completed one, so this step then awaits nothing.
        await RunShutdownStepAsync("v8-queued-completion", () => queuedV8CompletionTask ?? Task.CompletedTask);
        await RunShutdownStepAsync("v8-profile", DisposeV8ExecutionProfileObserverAsync);
        await RunShutdownStepAsync("network-observer", DisposeNetworkObserverAsync);
        RunShutdownStep("battle-log", CloseActiveBattleLogForShutdown);
        await RunShutdownStepAsync("timeline-flow-log", DisposeTimelineFlowLogWriterAsync);
        await RunShutdownStepAsync("battle-log-bundle", DisposeBattleLogBundleWriterAsync);
        await RunShutdownStepAsync("api-log", DisposeApiLogWriterAsync);
        RunShutdownStep("navigation-handler", DetachBrowserNavigationHandler);
        RunShutdownStep("image-index", BeginReceivedImageIndexShutdown);
        RunShutdownStep("webview2", DisposeWebView2Host);
        // Close is not allowed while the Closing event that started this is still running, so the
        // close waits for the dispatcher; isClosing is set, so the handler then lets it go ahead.
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
        Close();
        // This step runs only after Close returns. Shutdown is skipped when no Application
        // instance exists.
        RunShutdownStep("timers", DisposeOwnedStateAfterMessageLoop);
        Application.Current?.Shutdown();
    }

    /// <summary>
    /// Starts or stops the mobile cast host as the setting says. A start that fails is reported;
    /// with rethrowOnFailure the failure goes back to the caller, which rolls the setting back.
    /// reloadIfNeeded re-sends the capture geometry to a host that is already running.
    /// </summary>
    private async Task ApplyMobileCastSettingAsync(bool reloadIfNeeded = false, bool rethrowOnFailure = false)
    {
        // With rethrowOnFailure, the catch filter below is false, so the exception goes back to
        // the caller. The finally block still refreshes the button either way.
        try
        {
            if (settings.EnableMobileRemoteAccess)
            {
                // This is read before StartAsync, so the geometry is re-sent only to a host that
                // was already running, not to one this call has just started.
                var wasRunning = mobileCastController.GetStatus().Running;
                await mobileCastController.StartAsync();
                if (wasRunning && reloadIfNeeded)
                {
                    mobileCastController.NotifyCaptureGeometryChanged();
                }
            }
            else
            {
                await mobileCastController.StopAsync();
            }
        }
        catch (Exception ex) when (!rethrowOnFailure)
        {
            Log.Warning(ex, "臨時出張所の起動に失敗");
            AppendFleetCommunication($"[臨時出張所] 起動に失敗しました: {ex.Message}");
        }
        finally
        {
            RefreshMobileCastButtonState();
        }
    }

    /// <summary>
    /// Checks the distribution feed once at start-up; a prepared update is announced and applied
    /// on restart if the admiral agrees.
    /// </summary>
    private async Task CheckForDistributionUpdateOnStartupAsync()
    {
        try
        {
            var result = await appUpdateService.CheckAndPrepareAsync(settings.AppUpdateManifestUrl);
            // Nothing is shown if closing began while the check was pending, or when the update
            // needs no restart.
            if (isClosing || !result.UpdateAvailable || !result.RestartRequired)
            {
                return;
            }

            AppendFleetCommunication($"[更新] {result.Message}");
            ShowToast("更新", $"新しい版 {result.ReleaseId} を準備しました");
            var answer = ThemedDialog.Show(
                this,
                $"新しい版 {result.ReleaseId} を準備しました。\n\n今すぐ再起動して更新しますか?",
                "更新",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question);
            // Any other answer ends here with no restart.
            if (answer == MessageBoxResult.OK)
            {
                await ApplyPreparedDistributionUpdateAndRestartAsync();
            }
        }
        catch (Exception ex)
        {
            // Every failure, including one from the restart path, is only logged, so start-up goes
            // on.
            Log.Warning(ex, "起動時の更新確認に失敗");
        }
    }

    /// <summary>
    /// Refreshes the master data from the server (the settings window's button, and the automatic
    /// retry when the battle timeline loses sync), then applies each refreshed document.
    /// </summary>
    private async Task<MasterDataRefreshResult> RefreshMasterDataFromSettingsAsync(
        IProgress<MasterDataRefreshProgress> progress,
        CancellationToken cancellationToken)
    {
        var result = await masterDataCacheService.RefreshAsync(progress, cancellationToken);
        // Passing an async lambda makes InvokeAsync yield a task of a task. Unwrap makes the await
        // cover the whole lambda, not just its first await.
        await Dispatcher.InvokeAsync(async () =>
        {
            ApplyQuestProgressSnapshotUpdate(
                await questProgressCoordinator.ApplyMasterRefreshAsync(result.Document, latestHarborSnapshot));
            // A null document leaves the current master and its window untouched.
            if (result.ExpeditionDocument is not null)
            {
                expeditionMasterDocument = result.ExpeditionDocument;
                expeditionViewerWindow?.SetMaster(expeditionMasterDocument);
                RefreshExpeditionSideMissions();
            }

            if (result.AkashiDocument is not null)
            {
                akashiMasterDocument = result.AkashiDocument;
                akashiWindow?.SetMaster(akashiMasterDocument);
            }

            if (result.KcrCommonDocument is not null)
            {
                ApplyKcrCommonBattlePresentationMaster(result.KcrCommonDocument);
            }

            AppendReceiveDiagnostic($"[マスタ] {result.Message}");
        }).Task.Unwrap();
        return result;
    }
}
