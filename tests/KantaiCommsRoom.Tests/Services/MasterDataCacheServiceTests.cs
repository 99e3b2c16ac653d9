/*
 * Tests the master-data cache against a loopback server started before each test, using a fresh
 * cache folder under the temp path that is removed afterwards. PublishSet writes four master
 * documents and a set list into the server's master folder. Each list entry carries the file's
 * version, SHA-256 and byte size, so a refresh can check every download against the list. The
 * tests drive time through the nowProvider delegate to cross the manual refresh cooldown and the
 * automatic check interval. A second service on the same cache folder, pointed at a base the
 * server does not serve, shows what a load takes from disk alone.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using KantaiCommsRoom.Tests.LocalServices;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

/// <summary>
/// The master-data cache against the master-data server stand-in on loopback, which serves the files
/// of its master folder under /master/.
/// </summary>
public sealed class MasterDataCacheServiceTests : IAsyncLifetime
{
    /// <summary>
    /// A fixed clock at offset +9 hours; the tests add cooldown or interval spans to it, so every
    /// time check is deterministic.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 21, 0, 0, TimeSpan.FromHours(9));
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own cache folder and no
    /// cached file leaks between tests.
    /// </summary>
    private readonly string cacheDirectory = Path.Combine(Path.GetTempPath(), "kcr-master-cache-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test, so the null-forgiving initializer
    /// is never observed.
    /// </summary>
    private LocalServicesHost server = null!;

    /// <summary>
    /// The trailing slash matters for Uri resolution: relative file names then resolve under
    /// master/ instead of replacing its last segment.
    /// </summary>
    private Uri BaseUri => new(server.BaseAddress, "master/");

    /// <summary>
    /// A folder the stand-in does not serve: every file there is missing.
    /// </summary>
    private Uri Nowhere => new(server.BaseAddress, "nowhere/");

    public async Task InitializeAsync() => server = await LocalServicesHost.StartAsync();

    /// <summary>
    /// The server is stopped first; the cache folder is deleted only if a test created it, since
    /// Directory.Delete throws on a missing folder.
    /// </summary>
    public async Task DisposeAsync()
    {
        await server.DisposeAsync();
        if (Directory.Exists(cacheDirectory))
        {
            Directory.Delete(cacheDirectory, recursive: true);
        }
    }

    [Fact]
    public async Task RefreshWritesTheSetToTheCacheAndTheNextServiceLoadsItWithoutTheServer()
    {
        PublishSet("2026.12.13");
        var progress = new List<MasterDataRefreshProgress>();

        // This service downloads from the server and writes what it gets into the cache folder.
        var online = new MasterDataCacheService(cacheDirectory, BaseUri, nowProvider: () => Now);
        var result = await online.RefreshAsync(new SynchronousProgress(progress.Add), CancellationToken.None);
        // Same cache folder, but every remote file is missing, so any document this service loads
        // must come from the files the first refresh wrote.
        var offline = new MasterDataCacheService(cacheDirectory, Nowhere, nowProvider: () => Now);
        var expeditions = await offline.LoadExpeditionMasterAsync();
        var akashi = await offline.LoadAkashiMasterAsync();

        Assert.True(result.RemoteChecked);
        Assert.False(result.RateLimited);
        Assert.Equal("長距離練習航海", Assert.Single(result.ExpeditionDocument!.Expeditions).Mission!.Name);
        Assert.Equal("2026.12.13", result.Info.DataVersion);
        // The last progress report must show every counted step as done.
        Assert.Equal(progress[^1].Total, progress[^1].Completed);
        Assert.Equal(37, Assert.Single(expeditions!.Expeditions).Id);
        var recipe = Assert.Single(Assert.Single(akashi!.AkashiImprovements).Recipes);
        Assert.Equal([2, 4], recipe.Conditions[0].Weekdays);
        Assert.Equal([182], recipe.Conditions[0].SecretaryShipIds);
        Assert.Equal(3, recipe.Cost!.Star6to9!.ConsumeItems[0].AtStar);
        Assert.Equal("download", online.GetLoadedFileInfo(MasterDataCacheService.ExpeditionMasterFileName)!.Source);
        // The same file is reported as downloaded by the online service and as read from the cache
        // by the offline one.
        Assert.Equal("cache", offline.GetLoadedFileInfo(MasterDataCacheService.ExpeditionMasterFileName)!.Source);
        // Sally-area names come from the set list's sallyAreaNames map, where key 1 was published.
        Assert.Equal("鎮守府海域", offline.SallyAreaNames[1]);
        // At the same instant as the refresh, the offline service is expected not to offer a
        // manual refresh.
        Assert.False(offline.GetInfo().CanManualRefresh);
    }

    [Fact]
    public async Task RefreshInsideTheCooldownIsRefusedWithoutAskingTheServer()
    {
        PublishSet("2026.12.13");
        // The lambda captures this local, so reassigning it below moves the service's clock
        // without building a new service.
        var now = Now;
        var service = new MasterDataCacheService(cacheDirectory, BaseUri, nowProvider: () => now);
        await service.RefreshAsync(new SynchronousProgress(_ => { }), CancellationToken.None);

        // Five minutes on is inside the cooldown, and a newer set is published so that a real
        // refresh would show the new version.
        now = Now.AddMinutes(5);
        PublishSet("2026.12.14");
        var refused = await service.RefreshAsync(new SynchronousProgress(_ => { }), CancellationToken.None);
        // Exactly one cooldown after the first refresh; the test expects this boundary instant to
        // be allowed.
        now = Now + MasterDataCacheService.ManualRefreshCooldown;
        var allowed = await service.RefreshAsync(new SynchronousProgress(_ => { }), CancellationToken.None);

        Assert.True(refused.RateLimited);
        // A refused refresh does not contact the server, so it reports the version already loaded.
        Assert.False(refused.RemoteChecked);
        Assert.Equal("2026.12.13", refused.Info.DataVersion);
        Assert.False(allowed.RateLimited);
        Assert.Equal("2026.12.14", allowed.Info.DataVersion);
    }

    [Fact]
    public async Task DownloadThatDoesNotMatchTheListIsRejectedAndNotCached()
    {
        PublishSet("2026.12.13");
        // One appended space changes both the size and the SHA-256 of the served file, so it no
        // longer matches its entry in the list.
        File.AppendAllText(Path.Combine(server.MasterDirectory, MasterDataCacheService.AkashiMasterFileName), " ");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new MasterDataCacheService(cacheDirectory, BaseUri, nowProvider: () => Now)
                .RefreshAsync(new SynchronousProgress(_ => { }), CancellationToken.None));

        // The rejected download must leave no file in the cache.
        Assert.False(File.Exists(Path.Combine(cacheDirectory, MasterDataCacheService.AkashiMasterFileName)));
    }

    [Fact]
    public async Task MissingFileIsFetchedOnFirstLoadAndAFailedFetchIsNotRepeatedWithinTheInterval()
    {
        // Nothing is published yet, so the first load tries the server and fails.
        var service = new MasterDataCacheService(cacheDirectory, BaseUri, nowProvider: () => Now);

        var beforePublished = await service.LoadExpeditionMasterAsync();
        PublishSet("2026.12.13");
        // The set is published now, but within the interval the failed fetch is not tried again,
        // so the load still returns null.
        var stillWithinInterval = await service.LoadExpeditionMasterAsync();
        // A service whose clock reads one automatic check interval later fetches the file and
        // reports it as downloaded.
        var later = new MasterDataCacheService(cacheDirectory, BaseUri, nowProvider: () => Now + MasterDataCacheService.AutomaticCheckInterval);
        var fetched = await later.LoadExpeditionMasterAsync();

        Assert.Null(beforePublished);
        Assert.Null(stillWithinInterval);
        Assert.Equal(37, Assert.Single(fetched!.Expeditions).Id);
        Assert.Equal("download", later.GetLoadedFileInfo(MasterDataCacheService.ExpeditionMasterFileName)!.Source);
    }

    /// <summary>
    /// Writes the four documents, stamped with the given version, and then the list that describes
    /// them.
    /// </summary>
    private void PublishSet(string version)
    {
        // The $$$$ raw literals need four braces to interpolate, so the JSON braces stay literal
        // and only the version is inserted.
        var documents = new Dictionary<string, string>
        {
            [MasterDataCacheService.QuestMasterFileName] = $$$$"""{"dataVersion":"{{{{version}}}}","generatedAt":"2026-12-13T00:00:00+09:00","quests":[]}""",
            [MasterDataCacheService.ExpeditionMasterFileName] = $$$$"""
                {"dataVersion":"{{{{version}}}}","expeditions":[{"id":37,"mission":{"mapAreaId":1,"displayNo":"37","name":"長距離練習航海","timeMinutes":165},
                "resourceRewards":{"fuel":0,"ammo":380,"steel":270,"bauxite":0},"extraRewardItems":[{"kind":"useItem","id":10,"count":1}],
                "success":{"flagshipLevel":50,"shipTypes":[{"label":"駆逐艦","shipTypeIds":[2],"count":5}],"drumCount":4},"greatSuccess":{"allShipsSparkled":true}}]}
                """,
            [MasterDataCacheService.AkashiMasterFileName] = $$$$"""
                {"dataVersion":"{{{{version}}}}","akashiImprovements":[{"equipmentId":122,"review":{"status":"verified"},"recipes":[
                {"conditions":[{"weekdays":[2,4],"secretaryShipIds":[182]}],"convertToEquipmentId":null,
                "cost":{"star0to5":{"devMat":5,"devMatCertain":6,"screw":1,"screwCertain":2},
                "star6to9":{"devMat":7,"devMatCertain":9,"screw":2,"screwCertain":3,"consumeItems":[{"useItemId":75,"count":1,"atStar":3}]}}}]}]}
                """,
            [MasterDataCacheService.KcrCommonFileName] = $$$$"""{"dataVersion":"{{{{version}}}}"}""",
        };
        var files = new List<object>();
        foreach (var (name, text) in documents)
        {
            // The hash and size are taken from exactly the bytes written, so each list entry
            // matches its served file until a test alters that file.
            var bytes = Encoding.UTF8.GetBytes(text);
            File.WriteAllBytes(Path.Combine(server.MasterDirectory, name), bytes);
            // Lowercase hex digest and a long size, one anonymous object per file in the list.
            files.Add(new { name, version, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), size = bytes.LongLength });
        }

        // The list is serialized last; System.Text.Json writes the int key of sallyAreaNames as
        // the string "1".
        File.WriteAllText(
            Path.Combine(server.MasterDirectory, MasterDataCacheService.SetListFileName),
            JsonSerializer.Serialize(new { version, generatedAt = "2026-12-13T00:00:00+09:00", files, sallyAreaNames = new Dictionary<int, string> { [1] = "鎮守府海域" } }));
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts callbacks, this reports inline, so the list is
    /// complete as soon as RefreshAsync returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<MasterDataRefreshProgress> report) : IProgress<MasterDataRefreshProgress>
    {
        public void Report(MasterDataRefreshProgress value) => report(value);
    }
}
