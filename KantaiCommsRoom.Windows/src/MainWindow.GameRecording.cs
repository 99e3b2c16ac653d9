using System.IO;
using Serilog;

namespace KantaiCommsRoom.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The REC indicator over the game follows the recorder's state.
    /// </summary>
    private void WireGameRecorder()
    {
        // If overlays is null, the REC indicator is skipped.
        gameRecorder.RecordingChanged += (_, recording) => overlays?.SetRecording(recording);
        gameRecorder.RecordingSaved += (_, path) =>
        {
            SetStatus($"録画保存: {path}");
            ShowToast("録画", $"保存しました: {Path.GetFileName(path)}");
        };
        gameRecorder.RecordingFailed += (_, message) => ShowToast("録画", $"録画できませんでした: {message}");
    }

    /// <summary>
    /// F11: starts recording the game area into the recording folder, or stops and saves it.
    /// </summary>
    private async Task ToggleGameRecordingAsync()
    {
        try
        {
            if (gameRecorder.IsRecording)
            {
                // Saving is reported through RecordingSaved, not here.
                await gameRecorder.StopAsync();
                return;
            }

            // The game area in device pixels relative to the window, and the browser process whose
            // audio goes with the video.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // WPF gives this position in device-independent units. The recorder needs pixels, so
            // the DPI scale is applied. At 150%, a pane at (10, 20) of 800×480 becomes (15, 30) of
            // 1200×720.
            var topLeft = GamePane.TransformToAncestor(this).Transform(new System.Windows.Point(0, 0));
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            var area = new System.Windows.Int32Rect(
                (int)Math.Round(topLeft.X * dpi.DpiScaleX),
                (int)Math.Round(topLeft.Y * dpi.DpiScaleY),
                (int)Math.Round(GamePane.ActualWidth * dpi.DpiScaleX),
                (int)Math.Round(GamePane.ActualHeight * dpi.DpiScaleY));
            // This is 0 while the browser core is not created yet.
            var audioProcessId = GameWebView.CoreWebView2?.BrowserProcessId ?? 0;
            // The folder is created before starting, so a deleted folder does not stop a
            // recording.
            Directory.CreateDirectory(settings.RecordingDirectory);
            // A false result leaves the status and the toasts unchanged.
            if (await gameRecorder.StartAsync(handle, area, audioProcessId, settings.RecordingDirectory))
            {
                SetStatus("録画開始");
                ShowToast("録画", "録画を開始しました (F11 で停止)");
            }
        }
        catch (Exception ex)
        {
            // Failures from stopping and from starting both end up here.
            Log.Warning(ex, "録画の切り替えに失敗");
            ShowToast("録画", $"録画できませんでした: {ex.Message}");
        }
    }
}
