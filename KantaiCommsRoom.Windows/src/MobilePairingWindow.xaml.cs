/*
 * Displays a QR code and a copyable link for adding a mobile device, then polls once a second
 * until a new device registers or the link expires. The device IDs known at construction form the
 * baseline, and any ID outside it counts as a completed pairing. Both end states dim the QR code,
 * disable the copy button and stop the timer. Loaded checks the copy button's enabled state before
 * it starts polling.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Wpf.Ui.Controls;

using KantaiCommsRoom.Windows.RemoteAccess;

namespace KantaiCommsRoom.Windows;

public partial class MobilePairingWindow : FluentWindow
{
    private readonly MobilePairingLink link;
    private readonly Func<IReadOnlyList<RegisteredMobileDevice>> getDevices;
    private readonly HashSet<string> initialDeviceIds;
    private readonly DispatcherTimer timer;

    internal double QrCodeActualWidth => QrCodeImage.ActualWidth;
    internal FrameworkElement PairingContent => PairingContentRoot;

    public MobilePairingWindow(MobilePairingLink link, Func<IReadOnlyList<RegisteredMobileDevice>> getDevices)
    {
        InitializeComponent();
        this.link = link;
        this.getDevices = getDevices;
        // Ordinal comparison, so IDs that differ only in case count as different devices.
        initialDeviceIds = getDevices().Select(device => device.DeviceId).ToHashSet(StringComparer.Ordinal);
        QrCodeImage.Source = CreateImage(MobilePairingQrCode.CreatePng(link.Url));

        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += OnTimerTick;
        UpdateStatus();
        Loaded += (_, _) =>
        {
            UpdateStatus();
            if (CopyLinkButton.IsEnabled)
            {
                timer.Start();
            }
        };
        Closed += (_, _) => timer.Stop();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Only IDs absent from the baseline count, so devices registered before the window opened
        // never end the wait.
        bool paired = getDevices().Any(device => !initialDeviceIds.Contains(device.DeviceId));
        if (paired)
        {
            PairingStatusText.Text = "登録が完了しました";
            QrCodeImage.Opacity = 0.35;
            CopyLinkButton.IsEnabled = false;
            timer.Stop();
            return;
        }

        var remaining = link.ExpiresAt - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            PairingStatusText.Text = "有効期限が切れました。閉じてやり直してください。";
            QrCodeImage.Opacity = 0.35;
            CopyLinkButton.IsEnabled = false;
            timer.Stop();
            return;
        }

        // Whole minutes come from TotalMinutes, so 65 minutes 7 seconds shows as 残り 65:07 instead
        // of wrapping at the hour.
        PairingStatusText.Text = $"残り {(int)remaining.TotalMinutes}:{remaining.Seconds:00}";
    }

    private void OnCopyLinkClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(link.Url);
            PairingStatusText.Text = "端末追加用URLをコピーしました";
        }
        catch (Exception ex)
        {
            PairingStatusText.Text = $"コピーできませんでした: {ex.Message}";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private static BitmapImage CreateImage(byte[] png)
    {
        using var stream = new MemoryStream(png, false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole PNG during EndInit, which lets the using block dispose the
        // stream; Freeze then makes the bitmap read-only.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
