using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Windows のトースト通知を出す。クリックでメインウィンドウを前面に出す処理は
/// ApplicationRegistrationService が受ける。Windows 10 1809 より前と Windows 以外では表示しない。
/// </summary>
public sealed class ToastNotifier
{
    private readonly bool enabled;

    public ToastNotifier(bool enabled)
        => this.enabled = enabled;

    /// <summary>
    /// A silent toast leaves the sound to the app itself, so it can follow the app's own volume.
    /// A failure is only logged, since a missing toast must never stop the caller.
    /// </summary>
    public void Show(string title, string message, bool silent = false)
    {
        // A disabled notifier returns before building anything, so nothing is logged either.
        if (!enabled)
        {
            return;
        }

        try
        {
            var builder = new ToastContentBuilder()
                .AddArgument("action", "activate")
                .AddText(title)
                .AddText(message);
            if (silent)
            {
                builder.AddAudio(new ToastAudio { Silent = true });
            }

            ShowOnWindows(builder);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Windows 通知の表示に失敗");
        }
    }

    private static void ShowOnWindows(ToastContentBuilder builder)
    {
        // On older Windows, Show is skipped without an exception, so no warning is logged.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            builder.Show();
        }
    }
}
