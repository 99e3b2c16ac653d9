/*
 * Releases the main window's resources at shutdown through small helpers. They mute and restore
 * game audio, cancel and dispose pending cancellation sources, close child windows, dispose
 * controllers, observers and log writers, and detach event handlers. Where a helper unsubscribes
 * handlers, it does so before disposing the source, so no callback reaches the window from a
 * half-disposed object. Several helpers set their field to null after disposing it, so a repeated
 * call finds null and does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using KantaiCommsRoom.Core.Kancolle.Calculations;
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Windows.RemoteAccess;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Main window. Hosts the WebView2 game browser.
/// </summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private sealed record SallyMisdeployEvaluationLogState(
        SallyMisdeployLevel Level,
        int TargetShips,
        string TaggedSallyAreas);

    private readonly record struct ObservedBodyProcessingResult(
        PipelineResult Result,
        double PipelineWaitMs,
        double PipelineWorkMs);

    internal sealed record SortieReturnSummaryLine(
        string Badge,
        string Text,
        string DamageState,
        IReadOnlyList<string> Names);

    private readonly record struct HarborVisualPreload(
        IReadOnlyList<int> ItemIconIds,
        IReadOnlyList<int> EquipmentIconTypes);

    /// <summary>
    /// Identifies the timeline that is currently active by battle, segment and session ids.
    /// </summary>
    private readonly record struct ActiveTimelineIdentity(
        string BattleId,
        string SegmentId,
        string SessionId)
    {
        /// <summary>
        /// All three ids are empty strings here, so IsEmpty is true for this value.
        /// </summary>
        public static ActiveTimelineIdentity Empty { get; } = new(string.Empty, string.Empty, string.Empty);

        /// <summary>
        /// Only SessionId is checked: an identity whose battle and segment ids are set but whose
        /// session id is null, empty or whitespace still counts as empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(SessionId);
    }

    /// <summary>
    /// Muting is skipped when CoreWebView2 is null, which means the browser core was never
    /// initialized; the neutral-audio restore and the session-watch stop still run.
    /// </summary>
    private void DisableGameAudioBeforeSessionTeardown() {
        if (GameWebView.CoreWebView2 is not null)
            GameWebView.CoreWebView2.IsMuted = true;
        TryRestoreGameAudioNeutral();
        GameAudioVolumeController.StopSessionWatch();
    }

    private void StopGameBackdropBeforeSessionTeardown() => gameBackdrop?.Stop();

    private async Task CancelTimelineSourcesAsync() {
        // Iterates over an array copy, so code that changes the collection while this method
        // awaits does not break the loop.
        foreach (var cancellationSource in timelineCancellationSources.ToArray()) {
            // Cancel comes before Dispose because cancelling a disposed source throws
            // ObjectDisposedException; awaiting CancelAsync lets registered callbacks run first.
            await cancellationSource.CancelAsync();
            cancellationSource.Dispose();
        }
    }

    private async Task CancelWindowScopedOperationsAsync() {
        // Each source is cancelled, disposed and then cleared, so a later call skips any source
        // that was already handled.
        if (delayedFleetImageRefreshCancellationSource is not null) {
            await delayedFleetImageRefreshCancellationSource.CancelAsync();
            delayedFleetImageRefreshCancellationSource.Dispose();
            delayedFleetImageRefreshCancellationSource = null;
        }

        if (imageCacheUiRefreshCancellationSource is not null) {
            await imageCacheUiRefreshCancellationSource.CancelAsync();
            imageCacheUiRefreshCancellationSource.Dispose();
            imageCacheUiRefreshCancellationSource = null;
        }

        if (harborDashboardRefreshCancellationSource is not null) {
            await harborDashboardRefreshCancellationSource.CancelAsync();
            harborDashboardRefreshCancellationSource.Dispose();
            harborDashboardRefreshCancellationSource = null;
        }
    }

    /// <summary>
    /// The null-conditional calls skip any window that was never opened.
    /// </summary>
    private void CloseSessionWindowsForShutdown() {
        receiveLogWindow?.CloseForShutdown();
        shipListWindow?.CloseForShutdown();
        equipmentListWindow?.CloseForShutdown();
        expeditionViewerWindow?.CloseForShutdown();
        resourceChartWindow?.CloseForShutdown();
        voyageJournalWindow?.CloseForShutdown();
        workshopRecordsWindow?.CloseForShutdown();
        akashiWindow?.CloseForShutdown();
        airBaseWindow?.CloseForShutdown();
        mapGaugeWindow?.CloseForShutdown();
        fleetDetailWindow?.CloseForShutdown();
        overlays?.CloseForShutdown();
    }

    private async Task CloseGameRecordingForShutdownAsync() => await gameRecorder.CloseForShutdownAsync();

    private async Task DisposeLlmSessionForShutdownAsync() => await llmController.DisposeAsync();

    private async Task DisposeBattleVoiceServiceForShutdownAsync() => await battleVoiceService.DisposeAsync();

    private async Task DisposeMobileCastForShutdownAsync() => await mobileCastController.DisposeAsync();

    /// <summary>
    /// Unsubscribing first stops new responses from reaching OnObservedResponse while the pump is
    /// being stopped.
    /// </summary>
    private async Task DetachAndStopNetworkObserverAsync() {
        if (networkObserver is not null) networkObserver.ObservedResponse -= OnObservedResponse;
        await StopObservedResponsePumpAsync();
    }

    private async Task FlushStorageBeforeShutdownAsync() => await FlushStorageWritesAsync();

    private void DisposeAnonymousStatisticsClient() => anonymousStatisticsClient?.Dispose();

    private void ResetSessionButtonStatesForShutdown() {
        SetLlamaButtonState(false, false);
        // Shows the mobile-cast button as inactive: both flags are false, no value is given for
        // the third field, and a fixed status label is used.
        SetMobileCastButtonState(new MobileCastStatus(false, false, null, "停止中"));
    }

    /// <summary>
    /// All three handlers are removed before DisposeAsync, and the field is cleared afterwards so a
    /// second call does nothing.
    /// </summary>
    private async Task DisposeV8ExecutionProfileObserverAsync() {
        if (v8ExecutionProfileObserver is not null) {
            v8ExecutionProfileObserver.DiagnosticMessage -= OnV8ExecutionProfileDiagnosticMessage;
            v8ExecutionProfileObserver.ExecutionCoverageCaptured -= OnV8ExecutionCoverageCaptured;
            v8ExecutionProfileObserver.ExecutionTraceCaptured -= OnV8ExecutionTraceCaptured;
            await v8ExecutionProfileObserver.DisposeAsync();
            v8ExecutionProfileObserver = null;
        }
    }

    /// <summary>
    /// Removes every handler this window attached to the observer before disposing it.
    /// </summary>
    private async Task DisposeNetworkObserverAsync() {
        if (networkObserver is not null) {
            networkObserver.ObservedRoute -= OnObservedRoute;
            networkObserver.ObservedResponse -= OnObservedResponse;
            networkObserver.GameClientVersionObserved -= OnGameClientVersionObserved;
            networkObserver.ResponseBodyFetchFailed -= OnResponseBodyFetchFailed;
            networkObserver.DiagnosticMessage -= OnNetworkDiagnosticMessage;
            networkObserver.ImageCached -= OnImageCached;
            await networkObserver.DisposeAsync();
        }

        // Detaching from the map resource cache does not depend on the network observer and runs
        // even when the observer is null.
        if (mapResourceCache is not null)
            mapResourceCache.MapResourceCached -= OnMapResourceCached;
    }

    /// <summary>
    /// Passes the current local time as the closing timestamp for any engagement still open;
    /// nothing happens when no writer exists.
    /// </summary>
    private void CloseActiveBattleLogForShutdown() =>
        battleLogBundleWriter?.CloseActiveEngagementForAppClose(DateTimeOffset.Now);

    private async Task DisposeTimelineFlowLogWriterAsync() {
        if (battleTimelineFlowLogWriter is not null) {
            await battleTimelineFlowLogWriter.DisposeAsync();
            battleTimelineFlowLogWriter = null;
        }
    }

    /// <summary>
    /// The bundle writer is disposed and then cleared, so CloseActiveBattleLogForShutdown becomes a
    /// no-op afterwards.
    /// </summary>
    private async Task DisposeBattleLogBundleWriterAsync() {
        if (battleLogBundleWriter is not null) {
            await battleLogBundleWriter.DisposeAsync();
            battleLogBundleWriter = null;
        }
    }

    private async Task DisposeApiLogWriterAsync() {
        if (apiLogWriter is not null) {
            await apiLogWriter.DisposeAsync();
            apiLogWriter = null;
        }
    }

    /// <summary>
    /// The handler is removed only when the browser core exists, because CoreWebView2 is null
    /// before it is initialized.
    /// </summary>
    private void DetachBrowserNavigationHandler() {
        if (GameWebView.CoreWebView2 is not null)
            GameWebView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
    }

    /// <summary>
    /// Each cache is unsubscribed before disposal, so no index-refresh or cache-change event
    /// reaches the window during teardown.
    /// </summary>
    private void BeginReceivedImageIndexShutdown() {
        if (receivedImageCache is not null) {
            receivedImageCache.IndexRefreshed -= OnReceivedImageIndexRefreshed;
            receivedImageCache.Dispose();
        }

        if (spriteAtlasImageProvider is not null) {
            spriteAtlasImageProvider.CacheChanged -= OnBrowserCacheChanged;
            spriteAtlasImageProvider.Dispose();
        }
    }

    /// <summary>
    /// Disposes the WebView2 control that hosts the game browser.
    /// </summary>
    private void DisposeWebView2Host() => GameWebView.Dispose();
}
