using NAudio.CoreAudioApi;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Names this process's WASAPI sessions in the Windows volume mixer. A session appears only
/// after its stream starts, so each request retries a few times in the background; failures are
/// only logged.
/// </summary>
public static class AppAudioSessionLabeler
{
    private const string AppDisplayName = "艦隊通信部室";
    private static readonly TimeSpan[] RetryDelays =
        [TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3)];

    /// <summary>Names the output sessions that carry <see cref="AppAudioSession.SessionGuid"/>.</summary>
    public static void ScheduleLabel() =>
        Schedule(DataFlow.Render, AppDisplayName,
            session => session.GetSessionInstanceIdentifier.Contains(AppAudioSession.SessionGuidText, StringComparison.OrdinalIgnoreCase));

    /// <summary>Names this process's capture sessions.</summary>
    public static void ScheduleCaptureLabel(string displayName) =>
        Schedule(DataFlow.All, displayName, session => session.GetProcessID == (uint)Environment.ProcessId);

    private static void Schedule(DataFlow flow, string displayName, Func<AudioSessionControl, bool> isOwn)
    {
        _ = Task.Run(async () =>
        {
            foreach (var delay in RetryDelays)
            {
                await Task.Delay(delay).ConfigureAwait(false);
                try
                {
                    if (Label(flow, displayName, isOwn))
                    {
                        return;
                    }
                }
                catch (Exception exception)
                {
                    Log.Debug(exception, "音声セッション名の設定に失敗(無視)");
                    return;
                }
            }
        });
    }

    private static bool Label(DataFlow flow, string displayName, Func<AudioSessionControl, bool> isOwn)
    {
        var labeled = false;
        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                {
                    var session = sessions[index];
                    if (!isOwn(session))
                    {
                        continue;
                    }
                    if (session.DisplayName != displayName)
                    {
                        session.DisplayName = displayName;
                    }
                    labeled = true;
                }
            }
        }
        return labeled;
    }
}
