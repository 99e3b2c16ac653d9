// Stand-in for the master-data distribution server: serves the set list (master-set.json) and the
// .dat files of one local folder under /master/, with Range support. Point MasterDataCacheService at
// http://127.0.0.1:<port>/master/ and put the files of a set in the folder.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace KantaiCommsRoom.LocalServices;

public static class MasterDataEndpoints
{
    public static void MapMasterDataEndpoints(this WebApplication app, string folder)
    {
        var root = Path.GetFullPath(folder);
        app.MapGet("/master/{name}", (string name) =>
        {
            // Only plain file names are served, so a request cannot leave the folder.
            var path = Path.Combine(root, name);
            if (Path.GetFileName(name) != name || !File.Exists(path))
            {
                return Results.NotFound();
            }

            var contentType = name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
            return Results.File(path, contentType, enableRangeProcessing: true);
        });
    }
}
