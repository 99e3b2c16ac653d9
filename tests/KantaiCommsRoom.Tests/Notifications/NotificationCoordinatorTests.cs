using KantaiCommsRoom.Windows;
using KantaiCommsRoom.Windows.Services;
using Microsoft.Toolkit.Uwp.Notifications;

namespace KantaiCommsRoom.Tests.Notifications;

public sealed class NotificationCoordinatorTests
{
    private readonly List<ToastContent> toasts = [];
    private readonly List<(byte[] Wav, double Volume)> sounds = [];

    private NotificationCoordinator Create(AppSettings settings)
    {
        var coordinator = new NotificationCoordinator(
            () => settings,
            new NotificationSoundPlayer((wav, volume) => sounds.Add((wav, volume))),
            () => new ToastNotifier(true, builder => toasts.Add(builder.GetToastContent())));
        coordinator.EnableOsToasts();
        return coordinator;
    }

    [Fact]
    public void NoToastAndNoSoundWhenNotificationsAreOff()
    {
        var coordinator = Create(AppSettings.Default with { EnableNotifications = false });

        coordinator.ShowOsToast("遠征", "まもなく帰投: 第2艦隊");

        Assert.Empty(toasts);
        Assert.Empty(sounds);
    }

    [Fact]
    public void ToastIsSilentAndTheAppSoundPlaysAtTheSetVolume()
    {
        var coordinator = Create(AppSettings.Default with { NotificationVolume = 0.3 });

        coordinator.ShowOsToast("入渠", "まもなく完了: 第1ドック");

        var toastXml = Assert.Single(toasts).GetContent();
        Assert.Contains("<text>入渠</text><text>まもなく完了: 第1ドック</text>", toastXml);
        Assert.Contains("<audio silent=\"true\" />", toastXml);
        var sound = Assert.Single(sounds);
        Assert.Equal(0.3, sound.Volume);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(sound.Wav, 0, 4));
    }

    [Fact]
    public void SuppressedSoundStaysSilentButTheTestNotificationPlaysTheDraft()
    {
        var coordinator = Create(AppSettings.Default with { NotificationVolume = 0.3 });
        coordinator.SetSoundSuppressed(true);

        coordinator.ShowOsToast("建造", "まもなく完了");
        Assert.Single(toasts);
        Assert.Empty(sounds);

        coordinator.PlayTestNotification(AppSettings.Default with { NotificationVolume = 0.8 });
        Assert.Equal(2, toasts.Count);
        Assert.Equal(0.8, Assert.Single(sounds).Volume);
    }
}
