/*
 * Toggles an FPS overlay and runs a background frame-rate probe that feeds it readings. The toggle
 * flips the overlay flag first and then starts or stops the probe. Start keeps a cancellation
 * source and the probe task in fields, and each reading is posted to the UI dispatcher at
 * background priority. Stop takes both fields and clears them, then cancels, waits for the task
 * and disposes the source. A separate helper reads an environment variable that turns startup off
 * for tests.
 */
using KantaiCommsRoom.Core.Kancolle.Models;
using KantaiCommsRoom.Windows.Browser;
using KantaiCommsRoom.Windows.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    private async Task ToggleFpsIndicatorAsync()
    {
        // When either dependency is missing, the toggle does nothing, and no status message is
        // shown.
        if (overlays == null || v8ExecutionProfileObserver == null)
        {
            return;
        }

        var enabled = !overlays.IsFpsIndicatorEnabled;
        overlays.SetFpsIndicatorEnabled(enabled);
        if (enabled)
        {
            StartGameFrameRateProbe();
        }
        else
        {
            await StopGameFrameRateProbeAsync();
        }
        SetStatus(enabled ? "FPS表示: ON (F7で解除)" : "FPS表示: OFF");
    }

    private void StartGameFrameRateProbe()
    {
        // A running task makes this a no-op, so repeated starts never create a second probe. A
        // null observer leaves the probe stopped even if the overlay flag was just set on.
        if (gameFrameRateProbeTask != null || v8ExecutionProfileObserver == null)
        {
            return;
        }

        gameFrameRateProbeCancellation = new CancellationTokenSource();
        gameFrameRateProbeTask = GameFrameRateProbe.RunAsync(
            v8ExecutionProfileObserver,
            reading => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Readings queued before shutdown can still run once closing has begun, so they
                // are dropped here.
                if (!isClosing)
                {
                    overlays?.UpdateFpsReading(reading.Text, reading.Degraded);
                }
            })),
            gameFrameRateProbeCancellation.Token);
    }

    private async Task StopGameFrameRateProbeAsync()
    {
        var cancellation = gameFrameRateProbeCancellation;
        var task = gameFrameRateProbeTask;
        // The fields are cleared before any await, so a start that runs during the wait sees no
        // task and can begin a new probe.
        gameFrameRateProbeCancellation = null;
        gameFrameRateProbeTask = null;
        if (cancellation == null)
        {
            return;
        }

        await cancellation.CancelAsync();
        if (task != null)
        {
            try
            {
                // Waiting for the task keeps the source alive until the probe has finished.
                // Cancellation is expected and ignored, and any other exception propagates to the
                // caller.
                await task;
            }
            catch (OperationCanceledException)
            {
            }
        }
        cancellation.Dispose();
    }

    private static bool IsStartupDisabledForTests()
    {
        // Only the exact value "1" counts. An unset variable or any other text, such as "true",
        // returns false.
        return string.Equals(
            Environment.GetEnvironmentVariable("KCR_DISABLE_WEBVIEW_STARTUP"),
            "1",
            StringComparison.Ordinal);
    }
}
