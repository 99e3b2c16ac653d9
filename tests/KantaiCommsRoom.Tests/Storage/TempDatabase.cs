using KantaiCommsRoom.Core.Storage;

namespace KantaiCommsRoom.Tests.Storage;

/// <summary>
/// A fresh database file in its own temporary folder, removed on dispose.
/// </summary>
internal sealed class TempDatabase : IDisposable
{
    /// <summary>
    /// A new GUID for each instance, so tests running in parallel never share a database file.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-tests-" + Guid.NewGuid().ToString("N"));

    public TempDatabase()
    {
        Storage = new SqliteStorage(Path.Combine(directory, "state.sqlite3"));
        // Constructors cannot await, so the schema is created by blocking here.
        Storage.EnsureCreatedAsync().GetAwaiter().GetResult();
    }

    public SqliteStorage Storage { get; }

    public void Dispose()
    {
        try
        {
            // A file still held open makes this throw; the failed cleanup is ignored so it never
            // fails the test.
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
