using NAudio.CoreAudioApi;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Windows の音量ミキサーに出るこのアプリの音声セッションへ表示名を付ける。
/// セッションは再生・取り込みの開始後に作られるので、少し待ってから別スレッドで付ける。
/// Windows 以外では何もしない。
/// </summary>
public static class AppAudioSessionLabeler
{
    private const string PlaybackDisplayName = "艦隊通信部室";
    /// <summary>
    /// The session exists only after playback or capture has started, so labelling waits this long
    /// first.
    /// </summary>
    private static readonly TimeSpan LabelDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Names the playback session that AppWavePlayback opens with AppAudioSession.SessionGuid.
    /// </summary>
    public static void ScheduleLabel()
        => Schedule(DataFlow.Render, appSession: true, PlaybackDisplayName);

    /// <summary>
    /// Names this process's capture session, which runs in the default session rather than the
    /// app's own.
    /// </summary>
    public static void ScheduleCaptureLabel(string displayName)
        => Schedule(DataFlow.Capture, appSession: false, displayName);

    private static void Schedule(DataFlow flow, bool appSession, string displayName)
    {
        // Core Audio sessions exist only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Fire and forget. Any failure is logged at Debug and ignored, and the session keeps its
        // default name.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(LabelDelay).ConfigureAwait(false);
                Label(flow, appSession, displayName);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "音声セッション名の設定に失敗(無視)");
            }
        });
    }

    private static void Label(DataFlow flow, bool appSession, string displayName)
    {
        // Only this process's sessions are renamed; sessions of other processes on the same device
        // are skipped.
        var processId = (uint)Environment.ProcessId;
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            // Each device and session wraps a COM object and is disposed as soon as it has been
            // checked.
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                {
                    using var session = sessions[index];
                    if (session.GetProcessID != processId)
                    {
                        continue;
                    }

                    // The session identifier ends with the grouping GUID in braced upper case, so
                    // only the app's own session carries SessionGuidText.
                    var isAppSession = session.GetSessionIdentifier?.Contains(
                        AppAudioSession.SessionGuidText,
                        StringComparison.OrdinalIgnoreCase) == true;
                    // A session of the other kind (app or default) is left alone. The write is
                    // skipped when the name already matches.
                    if (isAppSession == appSession
                        && !string.Equals(session.DisplayName, displayName, StringComparison.Ordinal))
                    {
                        session.DisplayName = displayName;
                    }
                }
            }
        }
    }
}
