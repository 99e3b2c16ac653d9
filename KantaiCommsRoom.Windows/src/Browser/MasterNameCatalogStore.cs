using System.IO;
using System.Text.Json;
using KantaiCommsRoom.Core.Kancolle.Models;

namespace KantaiCommsRoom.Windows.Browser;

/// <summary>
/// Keeps the master-name catalog in one JSON file. Saves may come from several background tasks;
/// each replaces the file whole, so a reader never sees half a catalog.
/// </summary>
public sealed class MasterNameCatalogStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string path;
    private readonly Action<string>? debugLog;
    private readonly object gate = new();

    public MasterNameCatalogStore(string path, Action<string>? debugLog = null)
    {
        this.path = path;
        this.debugLog = debugLog;
    }

    /// <summary>
    /// Null when no catalog was saved yet or the file cannot be read.
    /// </summary>
    public MasterNameCatalog? Load()
    {
        // Load takes the same lock as Save, so within this instance it never reads while a save is
        // running.
        lock (gate)
        {
            try
            {
                // Malformed JSON and I/O or access errors are logged and give null. Any other
                // exception reaches the caller.
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<MasterNameCatalog>(File.ReadAllBytes(path), JsonOptions)
                    : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                debugLog?.Invoke("master-name-catalog load-failed " + exception.GetType().Name + ": " + exception.Message);
                return null;
            }
        }
    }

    public void Save(MasterNameCatalog catalog)
    {
        lock (gate)
        {
            try
            {
                // GetFullPath ensures there is a directory to create. A bare name such as
                // "catalog.json" would otherwise give an empty directory name, and CreateDirectory
                // rejects that.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                // The temporary name is fixed, so only the lock keeps two saves from this instance
                // writing it at once.
                var temporaryPath = path + ".tmp";
                File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(catalog, JsonOptions));
                // The catalog is written in full first and then moved over the target. The target
                // therefore holds either the old or the new catalog. A failed save is only logged,
                // and the old file stays in place.
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                debugLog?.Invoke("master-name-catalog save-failed " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }
}
