// Stand-in for the download hosts of the GGUF model, llama.cpp and the voice pack.
namespace KantaiCommsRoom.LocalServices;

/// <summary>
/// The download hosts: files under the --files folder at /files/{path}, with Range requests answered
/// 206 or 416.
/// </summary>
internal static class DownloadEndpoints
{
    public static void Map(WebApplication app, string filesDirectory)
    {
        app.MapGet("/files/{**path}", (string path) =>
        {
            var fullPath = Path.GetFullPath(Path.Combine(filesDirectory, path));
            if (!fullPath.StartsWith(filesDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                !File.Exists(fullPath))
            {
                return Results.NotFound();
            }

            return Results.File(fullPath, "application/octet-stream", enableRangeProcessing: true);
        });
    }
}
