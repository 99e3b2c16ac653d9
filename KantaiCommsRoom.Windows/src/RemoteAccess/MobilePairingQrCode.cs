/*
 * Renders an absolute HTTPS URL as a PNG QR code, rejecting any other input with
 * ArgumentException.
 */
using QRCoder;

namespace KantaiCommsRoom.Windows.RemoteAccess;

internal static class MobilePairingQrCode
{
    public static byte[] CreatePng(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("QRコードにはHTTPSの端末追加URLが必要です。", nameof(url));
        }
        // ECC level Q lets a partly obscured code still scan. Version -1 lets the library pick the
        // smallest size that fits.
        using var data = QRCodeGenerator.GenerateQrCode(
            url,
            QRCodeGenerator.ECCLevel.Q,
            forceUtf8: false,
            utf8BOM: false,
            eciMode: QRCodeGenerator.EciMode.Default,
            requestedVersion: -1);
        using var qrCode = new PngByteQRCode(data);
        // 8 pixels per module, with the surrounding quiet zone included.
        return qrCode.GetGraphic(pixelsPerModule: 8, drawQuietZones: true);
    }
}
