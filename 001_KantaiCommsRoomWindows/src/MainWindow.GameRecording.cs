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
        gameRecorder.RecordingStateChanged += (_, _) => overlays?.SetRecording(gameRecorder.IsRecording);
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
                var path = await gameRecorder.StopAsync();
                if (!string.IsNullOrEmpty(path))
                {
                    SetStatus($"録画保存: {path}");
                    ShowToast("録画", $"保存しました: {Path.GetFileName(path)}");
                }

                return;
            }

            Directory.CreateDirectory(settings.RecordingDirectory);
            await gameRecorder.StartAsync(this, GamePane, settings.RecordingDirectory);
            SetStatus("録画開始");
            ShowToast("録画", "録画を開始しました (F11 で停止)");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "録画の切り替えに失敗");
            ShowToast("録画", $"録画できませんでした: {ex.Message}");
        }
    }
}
