/*
 * Shows progress for a master-data refresh that starts as soon as the window loads and closes
 * itself by setting DialogResult once the operation finishes, fails or is cancelled. Callers read
 * Result or Error after the dialog returns. Closing the window early cancels and disposes the
 * token source.
 */
using System.Windows;
using System.Windows.Controls;

using Wpf.Ui.Controls;

using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// マスターデータ再取得の進捗ダイアログ。
///
/// 表示と同時に再取得処理を開始し、進捗を表示する。キャンセルボタンは CancellationToken
/// 経由で中断を要求する。処理が終わると DialogResult を true にして閉じる。
/// </summary>
public partial class MasterDataRefreshProgressWindow : FluentWindow
{
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Set once the window has closed, so the finally block in OnLoaded does not set DialogResult
    /// on a window that is no longer open.
    /// </summary>
    private bool closed;
    private readonly Func<IProgress<MasterDataRefreshProgress>, CancellationToken, Task<MasterDataRefreshResult>> operation;

    /// <summary>処理完了後の結果。取得できなかった場合（例外・キャンセル）は null。</summary>
    public MasterDataRefreshResult? Result { get; private set; }

    /// <summary>処理が例外で終了したときの例外。</summary>
    public Exception? Error { get; private set; }

    public MasterDataRefreshProgressWindow(
        Func<IProgress<MasterDataRefreshProgress>, CancellationToken, Task<MasterDataRefreshResult>> operation)
    {
        InitializeComponent();
        this.operation = operation;
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            closed = true;
            cts.Cancel();
            cts.Dispose();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var progress = new Progress<MasterDataRefreshProgress>(Apply);
        try
        {
            Result = await operation(progress, cts.Token);
        }
        catch (Exception error)
        {
            Error = error;
        }
        finally
        {
            if (!closed)
            {
                DialogResult = true;
            }
        }
    }

    private void Apply(MasterDataRefreshProgress progress)
    {
        StatusText.Text = progress.Stage;
        // A Total of 0 gives Maximum 1, so with Completed 0 the bar shows empty instead of having
        // a zero range.
        ProgressBar.Maximum = Math.Max(1, progress.Total);
        ProgressBar.Value = Math.Clamp(progress.Completed, 0, ProgressBar.Maximum);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Cancelling does not close the window; the dialog closes when the operation responds to
        // the token and OnLoaded reaches its finally block.
        cts.Cancel();
        CancelButton.IsEnabled = false;
        StatusText.Text = "キャンセルしています…";
    }
}
