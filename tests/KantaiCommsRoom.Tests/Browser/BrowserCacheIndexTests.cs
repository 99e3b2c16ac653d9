/*
 * Builds a small fake browser disk cache in a temp directory and checks that BrowserCacheIndex
 * finds game images by path and reads their bodies. The cache is an index file, data_1, with
 * 256-byte entry blocks after its first 8192 bytes, plus a separate body file and a data_2 file of
 * 1 KiB blocks. Find answers nothing until Refresh has scanned the files or LoadCatalog has
 * restored a saved catalog. The test also saves the catalog and checks that a new instance can
 * answer from it. NormalizeGameImagePath is checked separately for which URLs count as game images
 * and what path is kept.
 */
using System.Buffers.Binary;
using System.Text;
using KantaiCommsRoom.Windows.Browser;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class BrowserCacheIndexTests : IDisposable
{
    private const string GameHost = "https://w01a.kancolle-server.com";
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-cache-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Created up front because the tests write the cache files straight into it.
    /// </summary>
    public BrowserCacheIndexTests() => Directory.CreateDirectory(directory);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void ImagesTheBrowserCachedAreFoundByTheirGamePathAndReadBack()
    {
        byte[] banner = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5];
        byte[] icon = [0x89, 0x50, 0x4E, 0x47, 9, 8, 7];
        // Room for four entry blocks after the first 8192 bytes. Blocks 0, 2 and 3 get entries,
        // and block 0's long key runs on into block 1.
        var data1 = new byte[8192 + 256 * 4];
        // A partitioned key longer than one 256-byte entry block, its body in a file of its own (f_00000a).
        WriteEntry(data1, 0, "1/0/_dk_https://dmm.com https://dmm.com " + GameHost + "/kcs2/resources/ship/banner/0001_4316.png?version=" + new string('7', 120), 0x8000000Au, banner.Length);
        // A small body in the second 1 KiB block of data_2.
        WriteEntry(data1, 2, GameHost + "/kcs2/img/common/common_itemicons.png", 0x80000000u | (3u << 28) | (2u << 16) | 1u, icon.Length);
        // An image from another host is not the game's.
        WriteEntry(data1, 3, "https://www.dmm.com/img/logo.png", 0x8000000Bu, banner.Length);
        File.WriteAllBytes(Path.Combine(directory, "data_1"), data1);
        File.WriteAllBytes(Path.Combine(directory, "f_00000a"), banner);
        File.WriteAllBytes(Path.Combine(directory, "f_00000b"), banner);
        var data2 = new byte[8192 + 1024 * 2];
        icon.CopyTo(data2, 8192 + 1024);
        File.WriteAllBytes(Path.Combine(directory, "data_2"), data2);
        var catalogPath = Path.Combine(directory, "catalog", "received-images.json");
        var index = new BrowserCacheIndex(directory);

        // Before any Refresh or LoadCatalog the index is empty, so even an image that is in the
        // cache is not found.
        Assert.Null(index.Find(GameHost + "/kcs2/img/common/common_itemicons.png"));
        // Refresh returns 2, the banner and the icon; the image from the other host is not
        // counted.
        Assert.Equal(2, index.Refresh());
        index.SaveCatalog(catalogPath);

        // A later run answers from the saved catalog before its first scan.
        var restarted = new BrowserCacheIndex(directory);
        restarted.LoadCatalog(catalogPath);
        // A path without the "_4316" part, the extension or the query still finds the banner,
        // while banner 0002 is not found.
        Assert.Equal(banner, restarted.ReadBody(restarted.Find("/kcs2/resources/ship/banner/0001")!));
        // The lookup ignores letter case in the file name and ignores the query string.
        Assert.Equal(icon, restarted.ReadBody(restarted.Find(GameHost + "/kcs2/img/common/COMMON_itemicons.png?v=2")!));
        Assert.Null(restarted.Find("https://www.dmm.com/img/logo.png"));
        Assert.Null(restarted.Find("/kcs2/resources/ship/banner/0002"));
    }

    [Theory]
    [InlineData(GameHost + "/kcs2/resources/ship/full/0184_8823.png?version=12", "/kcs2/resources/ship/full/0184_8823.png")]
    [InlineData(GameHost + "/kcs2/img/common/common_itemicons.json", null)]
    [InlineData(GameHost + "/kcsapi/api_port/port", null)]
    [InlineData("https://evil-kancolle-server.com/kcs2/img/a.png", null)]
    [InlineData("file:///kcs2/img/a.png", null)]
    public void OnlyGameImagesAreIndexedAndOnlyTheirPathLeaves(string rawUrl, string? safePath)
    {
        Assert.Equal(safePath, BrowserCacheIndex.NormalizeGameImagePath(rawUrl));
    }

    /// <summary>
    /// Writes the fields the index reads at fixed offsets within the block, all little-endian: key
    /// length at 32, body length at 44, body address at 60, and the UTF-8 key from 96. The key is
    /// copied without a bound, so a long key spills into the next block.
    /// </summary>
    private static void WriteEntry(byte[] data1, int block, string key, uint bodyAddress, int bodyLength)
    {
        var entry = data1.AsSpan(8192 + block * 256);
        var keyBytes = Encoding.UTF8.GetBytes(key);
        BinaryPrimitives.WriteInt32LittleEndian(entry[32..], keyBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(entry[44..], bodyLength);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[60..], bodyAddress);
        keyBytes.CopyTo(entry[96..]);
    }
}
