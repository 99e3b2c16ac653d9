using System.IO;
using System.Windows;
using System.Windows.Threading;
using KantaiCommsRoom.Core.Browser;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Fits the game canvas to the pane, then moves the backdrop and the overlays after it. Only
    /// the first failure is logged, since a fit is retried on every resize.
    /// </summary>
    private async Task ApplyGameFitAsync()
    {
        // The controller is null until it is set up. During closing no fit is attempted.
        if (gameFitController is null || isClosing)
        {
            return;
        }

        try
        {
            await gameFitController.ApplyAsync();
            // The backdrop, overlays and cast geometry are updated after the fit because they
            // follow the resized canvas.
            gameBackdrop?.RequestUpdateForResize();
            overlays?.RepositionAll();
            mobileCastController.NotifyCaptureGeometryChanged();
        }
        catch (Exception ex)
        {
            // The flag is never reset here, so only the first failure in the window's life is
            // logged.
            if (!gameFitFailureLogged)
            {
                gameFitFailureLogged = true;
                Log.Warning(ex, "ゲーム画面の合わせ込みに失敗");
            }
        }
    }

    /// <summary>
    /// Fits again shortly after the page settles; each call restarts the wait, so a burst of
    /// layout changes fits once.
    /// </summary>
    private void ScheduleGameFit()
    {
        // Stopping before starting resets the interval, so the tick comes one full interval after
        // the last call.
        fitReapplyTimer.Stop();
        fitReapplyTimer.Start();
    }

    /// <summary>
    /// A window resize or a splitter drag moves the pane; the fit follows once it settles.
    /// </summary>
    private void OnGamePaneSizeChanged(object sender, SizeChangedEventArgs e) => ScheduleGameFit();

    /// <summary>
    /// This can be async void because ApplyGameFitAsync catches every exception, so nothing escapes
    /// the tick.
    /// </summary>
    private async void OnFitReapplyTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first so each schedule fits only once.
        fitReapplyTimer.Stop();
        await ApplyGameFitAsync();
    }

    private void OnGameVolumeTimerTick(object? sender, EventArgs e)
    {
        ApplyGameVolume();
    }

    /// <summary>
    /// Sets the game's audio sessions to the saved volume off the UI thread. A call made while one
    /// is running is remembered and run once more afterwards.
    /// </summary>
    private void ApplyGameVolume()
    {
        if (isClosing || GameWebView.CoreWebView2 is null)
        {
            return;
        }

        // The process id and volume are read on the UI thread, and the task uses these copies.
        var browserProcessId = GameWebView.CoreWebView2.BrowserProcessId;
        var volume = settings.GameVolume;
        // Exchange sets the flag and returns its old value in one step, so only one apply runs at
        // a time.
        if (Interlocked.Exchange(ref gameVolumeApplyInProgress, 1) == 1)
        {
            // Pending is a flag, not a count. Any number of calls made during a run lead to a
            // single rerun.
            Interlocked.Exchange(ref gameVolumeApplyPending, 1);
            return;
        }

        _ = Task.Run(() =>
        {
            try
            {
                var applied = GameAudioVolumeController.Apply(browserProcessId, volume);
                // Only the first apply that finds at least one session is logged.
                if (applied > 0 && !gameVolumeApplyLogged)
                {
                    gameVolumeApplyLogged = true;
                    Log.Information("ゲーム音量を適用: {Volume:P0} ({Sessions} セッション)", volume, applied);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ゲーム音量の適用に失敗");
            }
            finally
            {
                // In-progress is cleared before pending is read. A call that arrives in between
                // starts its own run.
                Interlocked.Exchange(ref gameVolumeApplyInProgress, 0);
                if (Interlocked.Exchange(ref gameVolumeApplyPending, 0) == 1)
                {
                    // The rerun goes through the dispatcher because ApplyGameVolume reads WPF
                    // objects. It then uses the current saved volume.
                    Dispatcher.BeginInvoke(ApplyGameVolume, DispatcherPriority.Background);
                }
            }
        });
    }

    /// <summary>
    /// Puts the game's sessions back to full volume before teardown, so the next start does not
    /// inherit a lowered level.
    /// </summary>
    private void TryRestoreGameAudioNeutral()
    {
        try
        {
            if (GameWebView.CoreWebView2 is { } core)
            {
                // 1 is full volume. This runs synchronously, so it finishes before teardown
                // continues.
                GameAudioVolumeController.Apply(core.BrowserProcessId, 1d);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "ゲーム音量の復元に失敗");
        }
    }

    private void ApplyMuteVisual()
    {
        GameMuteIndicator.Visibility = isMuted ? Visibility.Visible : Visibility.Collapsed;
        GameMuteIndicator.ToolTip = isMuted ? "ゲーム音声: ミュート中" : null;
    }

    /// <summary>
    /// Lets the backdrop follow the game's scene: each response route is a context key, so a
    /// change of screen redraws it.
    /// </summary>
    private void RequestGameBackdropUpdate(ResponseClassification classification)
    {
        gameBackdrop?.RequestUpdate(classification.RouteName);
    }

    /// <summary>
    /// F10: saves the game area as a PNG in the screenshot folder.
    /// </summary>
    private async Task CaptureGameScreenshotAsync()
    {
        // Without a browser core nothing is captured and no message is shown.
        if (GameWebView.CoreWebView2 is not { } core)
        {
            return;
        }

        try
        {
            var gameRect = await screenshotCapturer.MeasureGameRectAsync(core);
            if (gameRect is null)
            {
                SetStatus("スクリーンショット: ゲーム画面が見つかりません");
                return;
            }

            var png = await screenshotCapturer.CaptureAsync(core, gameRect);
            Directory.CreateDirectory(settings.ScreenshotDirectory);
            // The timestamp goes down to milliseconds, so two captures in the same second get
            // different names.
            var path = Path.Combine(settings.ScreenshotDirectory, $"kcr-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
            await File.WriteAllBytesAsync(path, png);
            SetStatus($"スクリーンショット保存: {path}");
            ShowToast("スクリーンショット", Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "スクリーンショットの保存に失敗");
            ShowToast("スクリーンショット", "保存に失敗しました");
        }
    }
}
