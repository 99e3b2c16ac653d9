using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KantaiCommsRoom.Core.Battle.Presentation;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Node maps for the sortie map: the background cut from the map's image atlas and the spots from
/// its info JSON, read from the map resource cache. Map resources still in the browser cache but not
/// yet in the resource cache are copied over first (they pass the same checks as live ones). The
/// route part of each map is also kept in the route directory, so the spots stay known when only
/// the image is left. Cell markers come from the sprite atlas.
/// </summary>
public sealed class BrowserCacheMapImageProvider
{
    private readonly BrowserCacheSpriteAtlasImageProvider? spriteAtlas;
    private readonly Action<string>? debugLog;
    private readonly string routeDirectory;
    private readonly MapResourceCache mapResourceCache;
    private readonly ConcurrentDictionary<(int Area, int Map), CachedMapRoute> routes = new();

    public BrowserCacheMapImageProvider(
        BrowserCacheSpriteAtlasImageProvider? spriteAtlas,
        Action<string>? debugLog,
        string routeDirectory,
        MapResourceCache mapResourceCache)
    {
        this.spriteAtlas = spriteAtlas;
        this.debugLog = debugLog;
        this.routeDirectory = routeDirectory;
        this.mapResourceCache = mapResourceCache;
    }

    /// <summary>
    /// Only a map built before; never reads the disk.
    /// </summary>
    public CachedMapRoute? TryGetCachedRoute(int area, int map) =>
        routes.TryGetValue((area, map), out var route) ? route : null;

    /// <summary>
    /// Builds the map from the caches; null while its image or spots are not cached. Meant for a
    /// background thread: the image is frozen.
    /// </summary>
    public CachedMapRoute? LoadRoute(int area, int map)
    {
        if (routes.TryGetValue((area, map), out var known))
        {
            return known;
        }

        try
        {
            var resources = mapResourceCache.ReadResources(area, map);
            if (!HasImage(resources) && spriteAtlas is not null)
            {
                mapResourceCache.Backfill(spriteAtlas.ReadCachedBodies(FormattableString.Invariant($"/kcs2/resources/map/{area:D3}/{map:D2}_")));
                resources = mapResourceCache.ReadResources(area, map);
            }

            var route = Build(area, map, resources);
            if (route is not null)
            {
                routes[(area, map)] = route;
                debugLog?.Invoke(FormattableString.Invariant($"map-image built area={area} map={map} spots={route.Spots.Count}"));
            }

            return route;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException or System.Text.Json.JsonException)
        {
            debugLog?.Invoke(FormattableString.Invariant($"map-image failed area={area} map={map} {exception.GetType().Name}"));
            return null;
        }
    }

    /// <summary>
    /// Forgets a built map (all maps when area is 0), so the next load reads the newer resources.
    /// </summary>
    public void Invalidate(int area = 0, int map = 0)
    {
        if (area <= 0)
        {
            routes.Clear();
            return;
        }

        routes.TryRemove((area, map), out _);
    }

    public ImageSource? GetCellMarkerSource(int colorNo) => spriteAtlas?.GetMapCellMarkerSource(colorNo);

    private CachedMapRoute? Build(int area, int map, IReadOnlyDictionary<string, byte[]> resources)
    {
        var prefix = FormattableString.Invariant($"/kcs2/resources/map/{area:D3}/{map:D2}_");
        // Event maps come in phases (info2.json, image2.png ...); the highest phase cached is the
        // one the game shows now.
        var phase = resources.Keys
            .Where(path => path.StartsWith(prefix + "image", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            .Select(path => path[(prefix.Length + "image".Length)..^".png".Length])
            .OrderByDescending(suffix => suffix.Length)
            .ThenByDescending(suffix => suffix, StringComparer.Ordinal)
            .FirstOrDefault();
        if (phase is null || !resources.TryGetValue(prefix + "image" + phase + ".png", out var atlasBody))
        {
            return null;
        }

        var routeFile = Path.Combine(routeDirectory, FormattableString.Invariant($"{area:D3}-{map:D2}{phase}.json"));
        var document = (resources.TryGetValue(prefix + "info" + phase + ".json", out var infoBody) ? MapRouteDocument.ParseInfo(infoBody) : null)
            ?? (resources.TryGetValue(prefix + "info.json", out var baseInfo) ? MapRouteDocument.ParseInfo(baseInfo) : null);
        if (document is not null)
        {
            SaveRoute(routeFile, document);
        }
        else if (File.Exists(routeFile))
        {
            document = MapRouteDocument.FromJson(File.ReadAllBytes(routeFile));
        }

        if (document is null)
        {
            return null;
        }

        var atlas = Decode(atlasBody);
        var frames = resources.TryGetValue(prefix + "image" + phase + ".json", out var framesBody)
            ? SpriteAtlasFrameList.Parse(framesBody)
            : new Dictionary<string, BattleVisualTextureFrame>();
        var image = ComposeBackground(atlas, frames, document.BackgroundFrames, out var width, out var height);
        return new CachedMapRoute(
            image,
            width,
            height,
            document.Spots.ToDictionary(pair => pair.Key, pair => new Point(pair.Value.X, pair.Value.Y)),
            document.StartPoints.Select(point => new Point(point.X, point.Y)).ToArray(),
            document.MarkerOffsets.ToDictionary(
                pair => pair.Key,
                pair => (IReadOnlyDictionary<int, Point>)pair.Value.ToDictionary(offset => offset.Key, offset => new Point(offset.Value.X, offset.Value.Y))));
    }

    /// <summary>
    /// The background frames named by the info JSON, drawn in order at the map's origin; without
    /// them the largest frame of the atlas, and without a frame list the whole image.
    /// </summary>
    private static ImageSource ComposeBackground(
        BitmapSource atlas,
        IReadOnlyDictionary<string, BattleVisualTextureFrame> frames,
        IReadOnlyList<string> backgroundFrames,
        out int width,
        out int height)
    {
        var selected = backgroundFrames
            .Select(name => frames.TryGetValue(name, out var frame) ? frame : null)
            .OfType<BattleVisualTextureFrame>()
            .Where(frame => frame.X + frame.Width <= atlas.PixelWidth && frame.Y + frame.Height <= atlas.PixelHeight)
            .ToList();
        if (selected.Count == 0 && frames.Count > 0)
        {
            var largest = frames.Values
                .Where(frame => frame.X + frame.Width <= atlas.PixelWidth && frame.Y + frame.Height <= atlas.PixelHeight)
                .MaxBy(frame => (long)frame.Width * frame.Height);
            if (largest is not null)
            {
                selected.Add(largest);
            }
        }

        if (selected.Count == 0)
        {
            width = atlas.PixelWidth;
            height = atlas.PixelHeight;
            return atlas;
        }

        width = selected.Max(frame => frame.Width);
        height = selected.Max(frame => frame.Height);
        var drawing = new DrawingGroup();
        foreach (var frame in selected)
        {
            var cropped = new CroppedBitmap(atlas, new Int32Rect(frame.X, frame.Y, frame.Width, frame.Height));
            cropped.Freeze();
            drawing.Children.Add(new ImageDrawing(cropped, new Rect(0, 0, frame.Width, frame.Height)));
        }

        drawing.Freeze();
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private void SaveRoute(string path, MapRouteDocument document)
    {
        try
        {
            Directory.CreateDirectory(routeDirectory);
            var temporaryPath = path + ".tmp";
            File.WriteAllBytes(temporaryPath, document.ToJson());
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            debugLog?.Invoke("map-route save-failed " + exception.GetType().Name);
        }
    }

    private static bool HasImage(IReadOnlyDictionary<string, byte[]> resources) =>
        resources.Keys.Any(path => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase));

    private static BitmapSource Decode(byte[] body)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(body);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
