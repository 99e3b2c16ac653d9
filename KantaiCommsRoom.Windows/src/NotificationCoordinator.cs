/*
 * Decides whether to show an OS toast and play a sound, reading settings fresh on every call
 * through the supplied delegate. Toasts appear only after EnableOsToasts creates the notifier;
 * before that, ShowOsToast can still play the sound. SetSoundSuppressed mutes only ShowOsToast,
 * while PlayTestNotification follows the unsaved draft alone.
 */
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows;

public sealed class NotificationCoordinator
{
    private readonly Func<AppSettings> currentSettings;
    private readonly NotificationSoundPlayer soundPlayer = new();
    private KantaiCommsRoom.Windows.Services.ToastNotifier? osToastNotifier;
    private bool soundSuppressed;

    public NotificationCoordinator(Func<AppSettings> currentSettings)
        => this.currentSettings = currentSettings;

    public void EnableOsToasts()
        => osToastNotifier = new KantaiCommsRoom.Windows.Services.ToastNotifier(true);

    public void SetSoundSuppressed(bool value)
        => soundSuppressed = value;

    public void ShowOsToast(string title, string message)
    {
        // Read on each call so that saved settings changes apply at once.
        var settings = currentSettings();
        if (!settings.EnableNotifications)
            return;

        osToastNotifier?.Show(title, message, true);
        if (settings.EnableNotificationSound && !soundSuppressed)
            soundPlayer.Play(settings.NotificationVolume);
    }

    public void PlayTestNotification(AppSettings draft)
    {
        if (!draft.EnableNotifications)
            return;

        osToastNotifier?.Show("テスト通知", "通知のテストです。", true);
        if (draft.EnableNotificationSound)
            soundPlayer.Play(draft.NotificationVolume);
    }
}
