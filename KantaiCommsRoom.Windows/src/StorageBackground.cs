namespace KantaiCommsRoom.Windows;

/// <summary>
/// Runs a storage call on the thread pool, so SQLite work never blocks the UI thread.
/// </summary>
internal static class StorageBackground
{
    /// <summary>
    /// Task.Run unwraps the inner task, so awaiting waits for the whole operation.
    /// </summary>
    public static Task RunAsync(Func<Task> operation) => Task.Run(operation);

    public static Task<T> RunAsync<T>(Func<Task<T>> operation) => Task.Run(operation);
}
