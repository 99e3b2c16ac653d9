namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// The installed copy's view of one update feed.
/// </summary>
internal interface IDistributionUpdateClient
{
    /// <summary>
    /// False for a portable or development copy, which cannot update itself.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>
    /// An update an earlier run already downloaded, waiting for a restart.
    /// </summary>
    IDistributionUpdateHandle? UpdatePendingRestart { get; }

    /// <summary>
    /// A null result means the feed has no update to offer.
    /// </summary>
    Task<IDistributionUpdateHandle?> CheckForUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a handle from CheckForUpdatesAsync or UpdatePendingRestart. Progress is reported as
    /// integers.
    /// </summary>
    Task DownloadUpdatesAsync(
        IDistributionUpdateHandle update,
        Action<int> progress,
        CancellationToken cancellationToken);

    void ApplyUpdatesAndRestart(IDistributionUpdateHandle update);
}
