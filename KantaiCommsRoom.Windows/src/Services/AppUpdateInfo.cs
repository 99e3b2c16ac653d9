namespace KantaiCommsRoom.Windows.Services;

/// <summary>
/// A newer locally installed release, if any: the release in current.txt, the executable that
/// starts it, and the release this process runs from.
/// </summary>
public sealed record AppUpdateInfo(
    bool IsAvailable,
    string? ReleaseId,
    string? ExecutablePath,
    string? RunningReleaseId);
