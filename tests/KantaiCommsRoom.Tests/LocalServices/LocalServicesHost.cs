using KantaiCommsRoom.LocalServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace KantaiCommsRoom.Tests.LocalServices;

/// <summary>
/// Hosts the LocalServices stand-in in this test process on a free loopback port, serving files from
/// a temporary folder that is deleted with the host.
/// </summary>
internal sealed class LocalServicesHost : IAsyncDisposable
{
    private readonly WebApplication app;

    private LocalServicesHost(WebApplication app, string filesDirectory)
    {
        this.app = app;
        FilesDirectory = filesDirectory;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseAddress = new Uri(address.TrimEnd('/') + "/");
    }

    public Uri BaseAddress { get; }

    public string FilesDirectory { get; }

    public static async Task<LocalServicesHost> StartAsync()
    {
        var filesDirectory = Directory.CreateTempSubdirectory("kcr-local-services-").FullName;
        var app = LocalServicesApp.Build(["--urls", "http://127.0.0.1:0", "--files", filesDirectory]);
        await app.StartAsync();
        return new LocalServicesHost(app, filesDirectory);
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
        Directory.Delete(FilesDirectory, recursive: true);
    }
}
