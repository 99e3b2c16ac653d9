/*
 * Checks MapResourceCache, which stores map info JSON and map images fetched from the game host
 * under a directory. It raises MapResourceCached for each newly stored file. A new instance over
 * the same directory reads the files back by area and map number. A second body for a path that is
 * already stored is refused. Foreign hosts, a body whose format does not match the file extension,
 * and broken JSON are also refused, and none of these creates the directory.
 */
using System.Text;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class MapResourceCacheTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-map-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void MapInfoAndImageFromTheGameServerAreKeptOnDiskOnce()
    {
        var cache = new MapResourceCache(directory);
        var cached = new List<MapResourceCachedEventArgs>();
        cache.MapResourceCached += (_, e) => cached.Add(e);
        var info = Encoding.UTF8.GetBytes("{\"spots\":[{\"no\":1}]}");
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];

        Assert.True(cache.TryCache("https://w01a.kancolle-server.com/kcs2/resources/map/007/02_info.json?version=5", info));
        Assert.True(cache.TryCache("https://w01a.kancolle-server.com/kcs2/resources/map/007/02_IMAGE3.png#frame", image));
        // The same path without its query counts as a duplicate of the first, so it returns false
        // and raises no event, and cached.Count stays at 2.
        Assert.False(cache.TryCache("https://w01a.kancolle-server.com/kcs2/resources/map/007/02_info.json", info));

        // A fresh instance shows the files were read from disk; area 7 and map 2 match the 007/02
        // parts of the paths.
        var resources = new MapResourceCache(directory).ReadResources(7, 2);
        Assert.Equal(2, resources.Count);
        Assert.Equal(info, resources["/kcs2/resources/map/007/02_info.json"]);
        // The stored key is lowercased, and the #frame fragment is dropped.
        Assert.Equal(image, resources["/kcs2/resources/map/007/02_image3.png"]);
        Assert.Equal(2, cached.Count);
        Assert.All(cached, e => Assert.Equal((7, 2), (e.Area, e.Map)));
    }

    [Fact]
    public void ForeignHostsAndBodiesOfTheWrongFormatAreRefused()
    {
        var cache = new MapResourceCache(directory);

        Assert.False(cache.TryCache("https://evil-kancolle-server.com/kcs2/resources/map/001/01_info.json", "{}"u8.ToArray()));
        Assert.False(cache.TryCache("https://w01a.kancolle-server.com/kcs2/resources/map/001/01_image.png", "{}"u8.ToArray()));
        Assert.False(cache.TryCache("https://w01a.kancolle-server.com/kcs2/resources/map/001/01_info.json", "{not json"u8.ToArray()));
        Assert.False(cache.TryCache("https://w01a.kancolle-server.com/kcs2/resources/map/001/01_info.png", [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]));

        // Since every body here was refused, the directory was never created.
        Assert.False(Directory.Exists(directory));
    }
}
