namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// Bytes on disk so far, the total when known, and whether this download resumed a partial file.
/// </summary>
internal sealed record VerifiedDownloadProgress(long DownloadedBytes, long? TotalBytes, bool Resumed);

/// <summary>
/// AlreadyPresent: the destination already verified and nothing was fetched. Resumed: the bytes kept
/// from an earlier partial download were used.
/// </summary>
internal sealed record VerifiedDownloadResult(bool AlreadyPresent, bool Resumed);
