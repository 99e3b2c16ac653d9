using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Images the game has already received, read from the WebView2 disk cache (Cache_Data) by the
/// URL path the game requested. Nothing is fetched from the server: an image the browser has not
/// cached yet is simply missing until IndexRefreshed reports a newer index.
/// </summary>
public sealed class ReceivedImageCache : IDisposable
{

    private readonly BrowserCacheIndex index;
    private readonly Func<byte[], ImageSource?> decoder;
    private readonly string? catalogPath;
    private readonly Action<string>? debugLog;
    /// <summary>
    /// Keyed by the exact string the caller passed, so a prefix and the full path it matches are
    /// cached as separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImageSource> decoded = new(StringComparer.Ordinal);
    private readonly object refreshGate = new();
    private IDisposable? watcher;
    private DateTimeOffset lastRefreshedAt = DateTimeOffset.MinValue;
    private bool disposed;

    public ReceivedImageCache(
        string cacheDirectory,
        Func<byte[], ImageSource?>? decoder = null,
        string? catalogPath = null,
        Action<string>? debugLog = null)
    {
        index = new BrowserCacheIndex(cacheDirectory);
        this.decoder = decoder ?? DecodeFrozenBitmap;
        this.catalogPath = catalogPath;
        this.debugLog = debugLog;
        // The saved catalog is loaded before any scan, and each Refresh saves it again.
        index.TryLoadCatalog(catalogPath, debugLog, "image-cache");
    }

    /// <summary>
    /// Raised on a pool thread after each rescan of the browser cache.
    /// </summary>
    public event EventHandler? IndexRefreshed;

    /// <summary>
    /// Only game images (png/jpg under /kcs2/ or /kcs/ on a kancolle-server.com host) are cached.
    /// </summary>
    public bool CanCache(string? rawUrl) => TryGetSafeNormalizedPath(rawUrl) is not null;

    /// <summary>
    /// The lower-cased URL path without query or fragment, which is what the index is keyed by and
    /// what may leave the browser layer; null for anything the cache does not take.
    /// </summary>
    public string? TryGetSafeNormalizedPath(string? rawUrl) => BrowserCacheIndex.NormalizeGameImagePath(rawUrl);

    /// <summary>
    /// The cache file that holds the image, or null while the browser has not stored it.
    /// </summary>
    public Uri? GetCachedImageUri(string? rawUrlOrPath)
    {
        var entry = index.Find(rawUrlOrPath);
        return entry is null ? null : new Uri(Path.Combine(index.CacheDirectory, entry.FileName));
    }

    public ImageCacheStatistics GetStatistics() => new(index.Count);

    /// <summary>
    /// The decoded image for a path or a path prefix such as a banner path without its version key.
    /// </summary>
    public ImageSource? GetImageSource(string normalizedPathOrPrefix, bool includeDiskProbe = true)
    {
        // A hit never touches the disk. An entry stays until RefreshPaths removes that exact key,
        // even after a newer body is cached.
        if (decoded.TryGetValue(normalizedPathOrPrefix, out var cached))
        {
            return cached;
        }

        if (!includeDiskProbe)
        {
            return null;
        }

        var entry = index.Find(normalizedPathOrPrefix);
        var body = entry is null ? null : index.ReadBody(entry);
        if (body is null)
        {
            return null;
        }

        try
        {
            var image = decoder(body);
            if (image is not null)
            {
                // Only non-null results are kept, so a body the decoder rejected is read and
                // decoded again on the next call.
                decoded[normalizedPathOrPrefix] = image;
            }

            return image;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or IOException or ArgumentException or InvalidOperationException)
        {
            debugLog?.Invoke("image-cache decode-failed " + normalizedPathOrPrefix + " " + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The ship's full art, damaged when asked and cached, else the normal art. allowLiveFallback
    /// false keeps the damaged request to the damaged art alone; includeDiskProbe false answers only
    /// from images decoded before.
    /// </summary>
    public ImageSource? GetCachedShipFullArtSource(
        int shipId,
        bool damaged = false,
        bool allowLiveFallback = true,
        bool includeDiskProbe = true)
    {
        // Damaged art is tried first. When it is missing, the normal art is the answer unless
        // allowLiveFallback is false.
        if (damaged && GetImageSource(ShipFullArtPrefix(shipId, damaged: true), includeDiskProbe) is { } damagedArt)
        {
            return damagedArt;
        }

        return damaged && !allowLiveFallback
            ? null
            : GetImageSource(ShipFullArtPrefix(shipId, damaged: false), includeDiskProbe);
    }

    /// <summary>
    /// Only an art already decoded; never reads the disk on the caller's thread.
    /// </summary>
    public ImageSource? TryGetDecodedShipFullArtSource(int shipId, bool damaged = false) =>
        GetCachedShipFullArtSource(shipId, damaged, includeDiskProbe: false);

    public void StartWatching()
    {
        // Calling this again after the directory appears starts watching. A second call while
        // already watching does nothing.
        if (disposed || watcher is not null || !Directory.Exists(index.CacheDirectory))
        {
            return;
        }

        watcher = index.Watch(Refresh);
    }

    /// <summary>
    /// The first full scan, run in the background at start-up; it also saves the catalog.
    /// </summary>
    public void WarmUp() => Refresh();

    public void RefreshIfStale(TimeSpan minimumAge)
    {
        // lastRefreshedAt starts at MinValue, so the first call always rescans.
        if (DateTimeOffset.Now - lastRefreshedAt >= minimumAge)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Rescans for images still missing; decoded copies of those paths are dropped so the next
    /// lookup reads the new body.
    /// </summary>
    public void RefreshPaths(IEnumerable<string> normalizedPaths)
    {
        foreach (var path in normalizedPaths)
        {
            // These keys are removed before the rescan so the next lookup goes back to the index
            // instead of the old decoded copy.
            decoded.TryRemove(path, out _);
        }

        Refresh();
    }

    public void Dispose()
    {
        // Set before the watcher goes, so a Refresh that starts after this returns without
        // scanning.
        disposed = true;
        watcher?.Dispose();
        watcher = null;
    }

    private void Refresh()
    {
        if (disposed)
        {
            return;
        }

        int count;
        // Keeps the scan, the timestamp and the catalog save together, so a watcher refresh and a
        // stale refresh never write the catalog at the same time.
        lock (refreshGate)
        {
            count = index.Refresh();
            lastRefreshedAt = DateTimeOffset.Now;
            index.TrySaveCatalog(catalogPath, debugLog, "image-cache");
        }

        // Logged and raised outside the gate, so slow handlers don't hold up another refresh.
        debugLog?.Invoke("image-cache refreshed images=" + count);
        IndexRefreshed?.Invoke(this, EventArgs.Empty);
    }

    private static string ShipFullArtPrefix(int shipId, bool damaged) =>
        FormattableString.Invariant($"/kcs2/resources/ship/{(damaged ? "full_dmg" : "full")}/{shipId:D4}");

    private static ImageSource? DecodeFrozenBitmap(byte[] body)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream in EndInit, so the bitmap no longer needs the stream and
        // can be frozen.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(body);
        image.EndInit();
        // Frozen so the pool thread that decoded it can hand it to the UI thread.
        image.Freeze();
        return image;
    }
}
