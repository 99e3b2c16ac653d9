using KantaiCommsRoom.LocalServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace KantaiCommsRoom.Tests.LocalServices;

/// <summary>
/// Hosts the LocalServices stand-in in this test process on a free loopback port, with its download
/// and master-data folders, statistics events file and statistics outage file in a temporary folder
/// that is deleted with the host. Extra arguments (such as --statistics-max-body-bytes) go to the
/// stand-in as given.
/// </summary>
internal sealed class LocalServicesHost : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly string root;

    private LocalServicesHost(WebApplication app, string root)
    {
        this.app = app;
        this.root = root;
        // Port 0 lets the system pick a free port; the real address is known only after
        // StartAsync, which runs before this constructor.
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // The trailing slash makes relative paths append to the base instead of replacing its last
        // segment.
        BaseAddress = new Uri(address.TrimEnd('/') + "/");
    }

    public Uri BaseAddress { get; }

    public string FilesDirectory => Path.Combine(root, "files");

    public string MasterDirectory => Path.Combine(root, "master");

    public string StatisticsEventsPath => Path.Combine(root, "statistics-events.jsonl");

    /// <summary>
    /// While this file exists the statistics endpoint answers 503.
    /// </summary>
    public string StatisticsOutagePath => Path.Combine(root, "statistics-outage");

    public static async Task<LocalServicesHost> StartAsync(params string[] extraArgs)
    {
        // Each host gets its own temporary folder, so tests running side by side share no files.
        var root = Directory.CreateTempSubdirectory("kcr-local-services-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "files"));
        Directory.CreateDirectory(Path.Combine(root, "master"));
        var app = LocalServicesApp.Build(
        [
            "--urls", "http://127.0.0.1:0",
            "--files", Path.Combine(root, "files"),
            "--master", Path.Combine(root, "master"),
            "--statistics-events", Path.Combine(root, "statistics-events.jsonl"),
            "--statistics-outage", Path.Combine(root, "statistics-outage"),
            .. extraArgs,
        ]);
        await app.StartAsync();
        return new LocalServicesHost(app, root);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
        // The folder is deleted only after the server has stopped and been disposed.
        Directory.Delete(root, recursive: true);
    }
}
