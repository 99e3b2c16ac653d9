/*
 * Finds the audio sessions on the default output device that belong to the WebView2 browser
 * process or one of its direct children, and sets each one's volume to a shared level. Apply
 * records the process id and the level, starts the session watch on first use and sets the
 * sessions that already exist. OnSessionCreated gives later sessions the same level from those
 * stored values. All shared state sits behind one lock. StopSessionWatch releases the device
 * objects, and the next Apply builds them again.
 */
using KantaiCommsRoom.Windows.RemoteAccess;
using NAudio.CoreAudioApi;
using Serilog;

namespace KantaiCommsRoom.Windows;

/// <summary>
/// Sets the game's volume through the Windows audio sessions of the WebView2 browser process and
/// its children on the default output device; sessions created later (the audio process starts
/// with the first sound) get the same level while the session watch runs.
/// </summary>
internal static class GameAudioVolumeController
{
    /// <summary>
    /// Guards every static field below, so the session-created callback never reads an id and a
    /// level from two different Apply calls.
    /// </summary>
    private static readonly object Gate = new();
    private static MMDeviceEnumerator? enumerator;
    private static MMDevice? device;
    private static AudioSessionManager? sessionManager;
    /// <summary>
    /// Stays 0 until the first Apply, and TryApply turns down every session while it is 0.
    /// </summary>
    private static uint browserProcessId;
    private static float level = 1f;

    /// <summary>
    /// Applies the level and returns how many sessions took it.
    /// </summary>
    public static int Apply(uint webViewBrowserProcessId, double volume)
    {
        lock (Gate)
        {
            browserProcessId = webViewBrowserProcessId;
            // Clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0. It is stored so that sessions
            // created later receive it too.
            level = (float)Math.Clamp(volume, 0d, 1d);
            EnsureSessionWatch();
            // Without a default output device nothing is watched and 0 is reported. The next Apply
            // tries to start the watch again.
            if (sessionManager is null)
            {
                return 0;
            }

            // Sessions are read again, so those created since the last call are counted.
            sessionManager.RefreshSessions();
            // Only direct children are looked up; the browser process itself is added on the next
            // line.
            var owned = KcrProcessTree.FindDirectChildren(browserProcessId);
            owned.Add(browserProcessId);
            var applied = 0;
            var sessions = sessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                if (TryApply(sessions[i], owned))
                {
                    applied++;
                }
            }

            return applied;
        }
    }

    public static void StopSessionWatch()
    {
        lock (Gate)
        {
            if (sessionManager is not null)
            {
                // Unhooked before Dispose, so no callback reaches a released manager.
                sessionManager.OnSessionCreated -= OnSessionCreated;
                sessionManager.Dispose();
                sessionManager = null;
            }

            device?.Dispose();
            device = null;
            enumerator?.Dispose();
            enumerator = null;
        }
    }

    private static void EnsureSessionWatch()
    {
        if (sessionManager is not null)
        {
            return;
        }

        enumerator = new MMDeviceEnumerator();
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            return;
        }

        device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        sessionManager = device.AudioSessionManager;
        sessionManager.OnSessionCreated += OnSessionCreated;
    }

    private static void OnSessionCreated(object sender, NAudio.CoreAudioApi.Interfaces.IAudioSessionControl newSession)
    {
        try
        {
            lock (Gate)
            {
                // The process tree is read again here because a child process may have started
                // after the last Apply.
                var owned = KcrProcessTree.FindDirectChildren(browserProcessId);
                owned.Add(browserProcessId);
                TryApply(new AudioSessionControl(newSession), owned);
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "新しい音声セッションへの音量設定に失敗");
        }
    }

    private static bool TryApply(AudioSessionControl session, HashSet<uint> ownedProcessIds)
    {
        if (browserProcessId == 0 || !ownedProcessIds.Contains(session.GetProcessID))
        {
            return false;
        }

        session.SimpleAudioVolume.Volume = level;
        return true;
    }
}
