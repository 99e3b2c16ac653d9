using System.IO;
using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

/// <summary>
/// The manifest is a file: URL next to a local feed folder, allowed by
/// KCR_ALLOW_FILE_UPDATE_SOURCE, which only this class sets and which it restores afterwards.
/// </summary>
public sealed class AppUpdateServiceTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-update-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor sets the variable, so this keeps the value
    /// from outside the tests for Dispose to restore.
    /// </summary>
    private readonly string? previousFileSourceSetting =
        Environment.GetEnvironmentVariable(AppUpdateSourcePolicy.AllowFileUpdateSourceEnvironmentVariable);
    private readonly string thisRid = AppUpdateService.GetCurrentRuntimeIdentifier();

    public AppUpdateServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(directory, "feeds", "this"));
        Directory.CreateDirectory(Path.Combine(directory, "feeds", "other"));
        Environment.SetEnvironmentVariable(AppUpdateSourcePolicy.AllowFileUpdateSourceEnvironmentVariable, "1");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppUpdateSourcePolicy.AllowFileUpdateSourceEnvironmentVariable, previousFileSourceSetting);
        Directory.Delete(directory, recursive: true);
    }

    private string WriteManifest(string json)
    {
        var path = Path.Combine(directory, "update-manifest.json");
        File.WriteAllText(path, json);
        return new Uri(path).AbsoluteUri;
    }

    /// <summary>
    /// This platform's key is upper-cased, so the runtime identifier lookup must ignore case and
    /// must not fall back to other-x64.
    /// </summary>
    private string WriteTwoPlatformManifest() => WriteManifest($$"""
        {
          "schemaVersion": 1,
          "defaultChannel": "stable",
          "platforms": {
            "other-x64": { "kind": "velopack", "sourceUrl": "feeds/other/" },
            "{{thisRid.ToUpperInvariant()}}": { "kind": "velopack", "sourceUrl": "feeds/this/" }
          }
        }
        """);

    [Fact]
    public async Task CheckAgainstAnUninstalledBuildReportsNotInstalled()
    {
        // Uses the real client factory on a build that is not installed; the message must name
        // this runtime identifier.
        Velopack.VelopackApp.Build().Run();
        var service = new AppUpdateService(new HttpClient());

        var result = await service.CheckAndPrepareAsync(WriteTwoPlatformManifest());

        Assert.False(result.UpdateAvailable);
        Assert.Equal(AppUpdateRestartMode.None, result.RestartMode);
        Assert.Equal($"配布版としてインストールされていないため、アプリ更新は利用できません ({thisRid})。", result.Message);
        Assert.False(service.HasPreparedDistributionUpdate);
    }

    [Fact]
    public async Task UpdateFromThisPlatformsFeedIsDownloadedThenAppliedThroughTheClient()
    {
        var client = new FakeClient { Available = new FakeHandle("1.4.0") };
        var factory = new FakeFactory(client);
        var service = new AppUpdateService(new HttpClient(), factory);
        var progress = new List<AppUpdateProgress>();

        var result = await service.CheckAndPrepareAsync(WriteTwoPlatformManifest(), new SyncProgress(progress.Add));

        // The relative sourceUrl resolves against the manifest's file: URL and keeps its trailing
        // slash.
        Assert.Equal(new Uri(Path.Combine(directory, "feeds", "this") + "/"), factory.SourceUri);
        // The manifest's defaultChannel is passed on as the explicit channel.
        Assert.Equal("stable", factory.Channel);
        Assert.Equal(new AppUpdatePrepareResult(true, true, "1.4.0", "更新 1.4.0 をダウンロードしました。再起動で反映できます。", AppUpdateRestartMode.DistributionPackage), result);
        Assert.Same(client.Available, client.Downloaded);
        // The fake reports 50, which must surface as 50 of 100.
        Assert.Contains(new AppUpdateProgress("更新パッケージをダウンロード中", 50, 100), progress);

        // Applying must use the very handle that was downloaded.
        service.ApplyPreparedUpdateAndRestart();

        Assert.Same(client.Available, client.Applied);
    }

    [Fact]
    public async Task PendingUpdateIsReusedWithoutCheckingTheFeedAgain()
    {
        // An update already waiting for a restart wins: the feed is never checked and nothing is
        // downloaded.
        var client = new FakeClient { Pending = new FakeHandle("1.3.9"), Available = new FakeHandle("1.4.0") };
        var service = new AppUpdateService(new HttpClient(), new FakeFactory(client));

        var result = await service.CheckAndPrepareAsync(WriteTwoPlatformManifest());
        service.ApplyPreparedUpdateAndRestart();

        Assert.Equal(("1.3.9", 0), (result.ReleaseId, client.Checks));
        Assert.Null(client.Downloaded);
        Assert.Same(client.Pending, client.Applied);
    }

    [Fact]
    public async Task LaterCheckWithoutAnUpdateDisarmsTheEarlierOne()
    {
        var client = new FakeClient { Available = new FakeHandle("1.4.0") };
        var service = new AppUpdateService(new HttpClient(), new FakeFactory(client));
        var manifestUrl = WriteTwoPlatformManifest();
        await service.CheckAndPrepareAsync(manifestUrl);

        // The second check finds nothing, which must drop the update prepared by the first, so
        // applying then throws.
        client.Available = null;
        var result = await service.CheckAndPrepareAsync(manifestUrl);

        Assert.Equal("利用できる更新はありません。", result.Message);
        Assert.False(service.HasPreparedDistributionUpdate);
        Assert.Throws<InvalidOperationException>(service.ApplyPreparedUpdateAndRestart);
        Assert.Null(client.Applied);
    }

    /// <summary>
    /// Cases: an unknown schema version, no entry for this platform, a kind other than velopack,
    /// and a plain http source.
    /// </summary>
    [Theory]
    [InlineData("""{ "schemaVersion": 2, "platforms": { "RID": { "sourceUrl": "feeds/this/" } } }""")]
    [InlineData("""{ "schemaVersion": 1, "platforms": { "other-x64": { "sourceUrl": "feeds/other/" } } }""")]
    [InlineData("""{ "schemaVersion": 1, "platforms": { "RID": { "kind": "squirrel", "sourceUrl": "feeds/this/" } } }""")]
    [InlineData("""{ "schemaVersion": 1, "platforms": { "RID": { "sourceUrl": "http://updates.example/feed/" } } }""")]
    public async Task UnusableManifestIsRefusedBeforeAnyClientIsMade(string json)
    {
        var factory = new FakeFactory(new FakeClient());
        var service = new AppUpdateService(new HttpClient(), factory);

        await Assert.ThrowsAsync<InvalidDataException>(
            () => service.CheckAndPrepareAsync(WriteManifest(json.Replace("RID", thisRid))));
        // No client was created, so the manifest was refused before the factory was called.
        Assert.Null(factory.SourceUri);
    }

    [Fact]
    public async Task PlainHttpManifestUrlIsRefusedWithoutARequest()
    {
        var factory = new FakeFactory(new FakeClient());
        // Any request would throw inside the handler; getting a message back shows the http URL
        // was refused before sending.
        var service = new AppUpdateService(new HttpClient(new RefusingHandler()), factory);

        var result = await service.CheckAndPrepareAsync("http://updates.example/app/update-manifest.json");

        Assert.Equal("アプリ更新 URL が不正です。", result.Message);
        Assert.Null(factory.SourceUri);
    }

    private sealed class SyncProgress(Action<AppUpdateProgress> report) : IProgress<AppUpdateProgress>
    {
        public void Report(AppUpdateProgress value) => report(value);
    }

    private sealed class RefusingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => throw new InvalidOperationException("no request expected");
    }

    private sealed record FakeHandle(string VersionText) : IDistributionUpdateHandle;

    private sealed class FakeFactory(FakeClient client) : IDistributionUpdateClientFactory
    {
        public Uri? SourceUri { get; private set; }
        public string? Channel { get; private set; }

        /// <summary>
        /// Records the arguments for the asserts and hands back the shared client.
        /// </summary>
        public IDistributionUpdateClient Create(Uri sourceUri, string? explicitChannel)
        {
            (SourceUri, Channel) = (sourceUri, explicitChannel);
            return client;
        }
    }

    private sealed class FakeClient : IDistributionUpdateClient
    {
        public IDistributionUpdateHandle? Pending { get; init; }
        public IDistributionUpdateHandle? Available { get; set; }
        public IDistributionUpdateHandle? Downloaded { get; private set; }
        public IDistributionUpdateHandle? Applied { get; private set; }
        public int Checks { get; private set; }

        public bool IsInstalled => true;
        public IDistributionUpdateHandle? UpdatePendingRestart => Pending;

        public Task<IDistributionUpdateHandle?> CheckForUpdatesAsync(CancellationToken cancellationToken)
        {
            Checks++;
            return Task.FromResult(Available);
        }

        public Task DownloadUpdatesAsync(IDistributionUpdateHandle update, Action<int> progress, CancellationToken cancellationToken)
        {
            progress(50);
            Downloaded = update;
            return Task.CompletedTask;
        }

        public void ApplyUpdatesAndRestart(IDistributionUpdateHandle update) => Applied = update;
    }
}
