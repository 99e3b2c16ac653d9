// Stand-in for the servers outside the app: builds the one loopback server that hosts every endpoint here.
namespace KantaiCommsRoom.LocalServices;

/// <summary>
/// Builds the stand-in server. Tests host it in-process with "--urls http://127.0.0.1:0".
/// </summary>
public static class LocalServicesApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var urls = builder.Configuration["urls"] ?? DefaultUrl;
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var host = new Uri(url.Replace("*", "invalid", StringComparison.Ordinal)).Host;
            if (host is not ("127.0.0.1" or "localhost"))
            {
                throw new ArgumentException($"The stand-in listens on 127.0.0.1 only: {url}");
            }
        }

        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var filesDirectory = Path.GetFullPath(builder.Configuration["files"] ?? "files");

        app.MapGet("/health", () => Results.Json(new { status = "ok" }));
        LlmEndpoints.Map(app);
        VoiceEndpoints.Map(app);
        DownloadEndpoints.Map(app, filesDirectory);
        app.MapMasterDataEndpoints(builder.Configuration["master"] ?? "master");
        // The statistics server answers 503 while the --statistics-outage file exists.
        var outageFile = builder.Configuration["statistics-outage"];
        app.MapStatisticsEndpoints(
            Path.GetFullPath(builder.Configuration["statistics-events"] ?? "statistics-events.jsonl"),
            builder.Configuration.GetValue("statistics-max-body-bytes", 64 * 1024),
            outageFile is null ? null : () => File.Exists(outageFile));
        return app;
    }
}
