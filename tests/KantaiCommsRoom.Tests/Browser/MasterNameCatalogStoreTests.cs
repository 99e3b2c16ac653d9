/*
 * Checks that master names exported from one SafeGamePipeline and written by a
 * MasterNameCatalogStore resolve in a fresh pipeline, and that a corrupt file loads as null with
 * one log line. Each test instance works in its own temporary folder, and Dispose removes that
 * folder recursively. Host, Masters and At come from SafeGamePipelineTests through the static
 * import.
 */
using KantaiCommsRoom.Core.Pipeline;
using KantaiCommsRoom.Windows.Browser;
using static KantaiCommsRoom.Tests.Core.SafeGamePipelineTests;

namespace KantaiCommsRoom.Tests.Browser;

public sealed class MasterNameCatalogStoreTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format keeps test instances from sharing a folder; nothing creates the
    /// folder here, so Dispose checks that it exists before deleting it.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-names-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void NamesSavedInOneRunResolveInTheNextBeforeTheGameSendsItsMasters()
    {
        var store = new MasterNameCatalogStore(Path.Combine(directory, "master-names.json"));
        using (var firstRun = new SafeGamePipeline())
        {
            // The masters give the pipeline names to export; the null last argument means no
            // sanitized request goes with the response.
            firstRun.ProcessObservedResponse(Host + "api_start2/getData", Masters, At, null);
            // The override for area 60 must survive the round trip alongside the names taken from
            // the masters.
            firstRun.SetCurrentEventAreaNameOverrides(new Dictionary<int, string> { [60] = "発動！新作戦" });
            store.Save(firstRun.ExportMasterNameCatalog(At));
        }

        using var nextRun = new SafeGamePipeline();
        // A second store over the same path, and no getData sent to nextRun, so every name
        // resolved below has come from disk.
        nextRun.SeedMasterNameCatalog(new MasterNameCatalogStore(Path.Combine(directory, "master-names.json")).Load());

        Assert.Equal("駆逐イ級", nextRun.ResolveEnemyShipName(1501));
        Assert.Equal("鎮守府海域", nextRun.ResolveMapAreaName(1));
        Assert.Equal("発動！新作戦", nextRun.ResolveMapAreaName(60));
        // Id 1 is not among the saved enemy names, so the lookup gives null rather than a
        // placeholder.
        Assert.Null(nextRun.ResolveEnemyShipName(1));
    }

    [Fact]
    public void UnreadableCatalogLoadsAsNothingAndIsReported()
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "master-names.json");
        // Truncated JSON, so Load meets a parse failure rather than a missing file.
        File.WriteAllText(path, "{ not json");
        var log = new List<string>();

        var catalog = new MasterNameCatalogStore(path, log.Add).Load();

        Assert.Null(catalog);
        // Exactly one message is logged, and only its load-failed prefix is pinned.
        Assert.StartsWith("master-name-catalog load-failed", Assert.Single(log));
    }
}
