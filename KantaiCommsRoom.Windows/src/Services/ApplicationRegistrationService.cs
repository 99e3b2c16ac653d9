using System.Windows;
using Microsoft.Toolkit.Uwp.Notifications;
using Serilog;

namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// このプロセスを Windows 通知の受け手として登録する。トーストのクリックはメインウィンドウを前面に出す。
/// AppUserModelID は App.Main で Velopack が設定済み。
/// </summary>
public static class ApplicationRegistrationService
{
    private static bool configured;

    public static void ConfigureForCurrentProcess()
    {
        // Older Windows versions skip registration. A second call never subscribes the handler
        // twice.
        if (configured || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
        {
            return;
        }

        try
        {
            ToastNotificationManagerCompat.OnActivated += OnToastActivated;
            // Set only after the subscription succeeds, so a failed attempt is retried on the next
            // call.
            configured = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "通知クリックの受け付け登録に失敗");
        }
    }

    /// <summary>
    /// Raised on a background thread, so the window is reached through the dispatcher.
    /// </summary>
    private static void OnToastActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        var application = Application.Current;
        // When no WPF application exists, the click is ignored.
        application?.Dispatcher.BeginInvoke(() =>
        {
            if (application.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ActivateFromNotification();
            }
        });
    }
}
