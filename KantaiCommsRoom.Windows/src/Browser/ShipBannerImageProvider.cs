using System.Windows.Media;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Ship banners from the received-image cache. A banner path is the game's
/// "/kcs2/resources/ship/banner/{shipId:D4}" without the per-version key the game adds to the file
/// name, so the cache matches it by prefix.
/// </summary>
public sealed class ShipBannerImageProvider(ReceivedImageCache? imageCache)
{
    /// <summary>
    /// Only a banner decoded before (by LoadBannerImageSource), so the UI thread never reads the
    /// disk; null for a missing path.
    /// </summary>
    public ImageSource? GetBannerImageSource(string? bannerPath) =>
        string.IsNullOrWhiteSpace(bannerPath) ? null : imageCache?.GetImageSource(bannerPath, includeDiskProbe: false);

    /// <summary>
    /// Reads and decodes the banner from the browser cache; meant for the background preload.
    /// </summary>
    public ImageSource? LoadBannerImageSource(string? bannerPath) =>
        string.IsNullOrWhiteSpace(bannerPath) ? null : imageCache?.GetImageSource(bannerPath);
}
