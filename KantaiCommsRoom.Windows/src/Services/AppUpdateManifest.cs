namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// The update manifest (camelCase JSON): a schema version, an optional default channel and one
/// feed per runtime identifier such as "win-x64".
/// </summary>
public sealed record AppUpdateManifest
{
    /// <summary>
    /// This reads 0 when the JSON omits it, since int defaults to 0.
    /// </summary>
    public int SchemaVersion { get; init; }
    /// <summary>
    /// This is null when the manifest names no channel.
    /// </summary>
    public string? DefaultChannel { get; init; }

    /// <summary>
    /// Empty, not null, when the manifest has no platforms.
    /// </summary>
    public IReadOnlyDictionary<string, AppUpdatePlatformManifest> Platforms { get; init; } =
        new Dictionary<string, AppUpdatePlatformManifest>();
}
