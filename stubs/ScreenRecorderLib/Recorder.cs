// Stand-in for ScreenRecorderLib's Recorder: screen capture and H.264 encoding are a Windows device
// service, so Record reports the Idle status and then raises OnRecordingFailed.
namespace ScreenRecorderLib;

public sealed class Recorder : IDisposable
{
    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;

    public event EventHandler<RecordingStatusEventArgs>? OnStatusChanged;

    /// <summary>
    /// The options are ignored here, unlike ScreenRecorderLib, where CreateRecorder applies them to
    /// the recorder.
    /// </summary>
    public static Recorder CreateRecorder(RecorderOptions options) => new();

    public void Record(Stream stream)
    {
        OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs(RecorderStatus.Idle));
        OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs("Screen capture is not available in this build."));
    }

    public void Pause()
    {
    }

    public void Resume()
    {
    }

    /// <summary>
    /// Does nothing here, so OnRecordingComplete never fires; the library's Stop ends the recording
    /// and then raises it.
    /// </summary>
    public void Stop()
    {
    }

    public void Dispose()
    {
    }
}

public enum RecorderStatus
{
    Idle,
}

public sealed class RecordingFailedEventArgs(string error) : EventArgs
{
    public string Error { get; } = error;
}

public sealed class RecordingCompleteEventArgs : EventArgs
{
}

public sealed class RecordingStatusEventArgs(RecorderStatus status) : EventArgs
{
    public RecorderStatus Status { get; } = status;
}
