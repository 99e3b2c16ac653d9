using System.IO;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Where the browser keeps its disk cache, and where the app keeps what it reads out of it: the
/// catalogs of the two image indexes, the cut icons, the master-name catalog and the map caches,
/// all under "cache" in the install root.
/// </summary>
public static class BrowserCachePaths
{
    public static string CacheRootDirectory => Path.Combine(AppRuntimePaths.InstallRoot, "cache");

    /// <summary>
    /// Cache_Data of the default profile under the WebView2 user data folder the browser is given.
    /// </summary>
    public static string GetWebView2CacheDataDirectory(string userDataDirectory) =>
        Path.Combine(userDataDirectory, "EBWebView", "Default", "Cache", "Cache_Data");

    public static string GetReceivedImageCatalogPath() => Path.Combine(CacheRootDirectory, "received-images.json");

    public static string GetSpriteAtlasCatalogPath() => Path.Combine(CacheRootDirectory, "sprite-atlas.json");

    public static string GetSpriteIconCacheDirectory() => Path.Combine(CacheRootDirectory, "icons");

    public static string GetMasterNameCatalogPath() => Path.Combine(CacheRootDirectory, "master-names.json");

    public static string GetMapResourceCacheDirectory() => Path.Combine(CacheRootDirectory, "map-resources");

    public static string GetMapRouteCacheDirectory() => Path.Combine(CacheRootDirectory, "map-routes");
}
